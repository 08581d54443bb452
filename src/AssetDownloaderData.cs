/*
 * A serializable holder for one timestamp; AssetDownloader persists two, the last server check and
 * the last local-bundle copy.
 */
using System;

namespace ParseModule
{

    [Serializable]
    public class AssetDownloaderData
    {
        public DateTime lastUpdate;

        public AssetDownloaderData()
        {
            
        }

        public AssetDownloaderData(DateTime newlastUpdate)
        {
            lastUpdate = newlastUpdate;
        }
    }
}
