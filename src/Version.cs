using UnityEngine;

namespace ParseModule
{
    /// <summary>
    /// The build's version info, read from the Resources text asset VersionInfo (JSON).
    /// </summary>
    public static class Version
    {
        public static VersionInfo GetVersionInfo()
        {
            TextAsset text = Resources.Load("VersionInfo") as TextAsset;
            return FileIO.Deserialize<VersionInfo>(text.bytes, false);
        }
    }

    public class VersionInfo
    {
        public string versionTime;
    }
}
