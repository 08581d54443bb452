/*
 * Keeps the asset bundles on disk, and the catalogue that maps asset names to bundle names, up to
 * date. Initialize first copies the bundles shipped in Resources to disk when the build's version
 * time is newer than the last copy. If the server is reachable, it then asks for assets changed
 * since the last check, merges them with a persisted queue of pending bundle names, and downloads
 * them in a coroutine on the scene's AssetDownloader component. The catalogue, check date, queue
 * and cache date are lazy static properties read from disk on first use and written back when
 * assigned.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Parse;
using ParseModule.ServerData;
using System.Linq;
using System;

namespace ParseModule
{

    public class AssetDownloader : MonoBehaviour
    {

        //Inspector References
        public bool skipDownload;

        //Downloaded References
        private static Dictionary<string, string> _assetBundleCatalogue;
        /// <summary>
        /// Bundle name to the asset names it holds, read from a text asset in Resources rather than
        /// from disk.
        /// </summary>
        private static Dictionary<string, List<string>> _localBundleCatalogue;
        /// <summary>
        /// Time of the last successful server check, sent as the lower bound of the next one.
        /// </summary>
        private static AssetDownloaderData _lastDownloadCheck;
        /// <summary>
        /// Bundle names still to be downloaded, persisted so a failed or interrupted download is
        /// retried on a later run.
        /// </summary>
        private static List<string> _assetDownloadQueue;
        /// <summary>
        /// Time local bundles were last copied to disk, compared with the build's version time.
        /// </summary>
        private static AssetDownloaderData _resourceBundlesCached;

        //Public Static Fields
        public static bool isDownloading;
        /// <summary>
        /// Fraction from 0 to 1 across every bundle of the current Download run, updated each frame
        /// while a request is in flight.
        /// </summary>
        public static float progress;

        //Private Static Fields
        private static bool _isBuild;

        /// <summary>
        /// Found lazily in the scene; it runs the download coroutine and supplies skipDownload, so
        /// an AssetDownloader must exist when either is needed.
        /// </summary>
        private static AssetDownloader _instance = null;
        private static AssetDownloader Instance
        {
            get
            {
                return _instance ?? (_instance = FindObjectOfType<AssetDownloader>());
            }
        }

        private bool SkipDownload
        {
            get
            {
				return skipDownload;
            }
        }

        public static Dictionary<string, string> AssetBundleCatalogue
        {
            get
            {
                // The getter hands out the one cached dictionary, so changes made to it stay in
                // memory only; the setter must be called with it to save them to disk.
                return _assetBundleCatalogue ?? (_assetBundleCatalogue = FileIO.FileExists("AssetBundleCatalogue", string.Empty) ? FileIO.Deserialize<Dictionary<string, string>>(FileIO.ReadFromDisk<string>("AssetBundleCatalogue", string.Empty)) : new Dictionary<string, string>());
            }
            set
            {
                _assetBundleCatalogue = value;
                FileIO.WriteToDisk(FileIO.Serialize(_assetBundleCatalogue), "AssetBundleCatalogue", string.Empty);
            }
        }

        public static Dictionary<string, List<string>> LocalBundleCatalogue
        {
            get
            {
                // The text asset is loaded on every get, but only the first result is used,
                // because the field keeps the first deserialized dictionary.
                TextAsset text = Resources.Load("AssetBundles/LocalBundleCatalogue") as TextAsset;
                return _localBundleCatalogue ?? (_localBundleCatalogue = text ? FileIO.Deserialize<Dictionary<string, List<string>>>(text.bytes, false) : new Dictionary<string, List<string>>());
            }
        }

        public static AssetDownloaderData LastDownloadCheck
        {
            get
            {
                // With no saved file, DateTime.MinValue is used, so the first server check asks
                // from the earliest possible date.
                return _lastDownloadCheck ?? (_lastDownloadCheck = FileIO.FileExists("AssetDownloaderData", string.Empty) ? FileIO.Deserialize<AssetDownloaderData>(FileIO.ReadFromDisk<string>("AssetDownloaderData", string.Empty)) : new AssetDownloaderData { lastUpdate = DateTime.MinValue });
            }
            set
            {
                _lastDownloadCheck = value;
                FileIO.WriteToDisk(FileIO.Serialize(_lastDownloadCheck), "AssetDownloaderData", string.Empty);
            }
        }

        private static List<string> AssetDownloadQueue
        {
            get
            {
                return _assetDownloadQueue ?? (_assetDownloadQueue = FileIO.FileExists("AssetDownloadQueue", string.Empty) ? FileIO.Deserialize<List<string>>(FileIO.ReadFromDisk<string>("AssetDownloadQueue", string.Empty)) : new List<string>());
            }
            set
            {
                _assetDownloadQueue = value;
                FileIO.WriteToDisk(FileIO.Serialize(_assetDownloadQueue), "AssetDownloadQueue", string.Empty);
            }
        }

        private static AssetDownloaderData ResourceBundlesCached
        {
            get
            {
                // Defaulting to DateTime.MinValue makes Initialize's comparison true on a first
                // run, so shipped bundles are copied before anything else.
                return _resourceBundlesCached ?? (_resourceBundlesCached = FileIO.FileExists("ResourceBundlesCached", string.Empty) ? FileIO.Deserialize<AssetDownloaderData>(FileIO.ReadFromDisk<string>("ResourceBundlesCached", string.Empty)) : new AssetDownloaderData { lastUpdate = DateTime.MinValue });
            }
            set
            {
                _resourceBundlesCached = value;
                FileIO.WriteToDisk(FileIO.Serialize(_resourceBundlesCached), "ResourceBundlesCached", string.Empty);
            }
        }

        /// <summary>
        /// Takes one of three branches: recopy local bundles, then check the server if reachable;
        /// check the server when reachable and not skipped; or finish at once. The callback runs
        /// when the chosen branch completes.
        /// </summary>
        public static void Initialize(System.Action callback)
        {
            if (Log.Validate(Log.Type.Server, Log.Verbosity.Entry))
                Debug.Log("AssetDownloader - Initialize");

            // Set before CacheLocalBundles runs, so GetBundleFolder picks the "Android" folder
            // under Resources/AssetBundles.
            _isBuild = true;
            DateTime bundleTime = Convert.ToDateTime(Version.GetVersionInfo().versionTime);

            // Both sides are in UTC, because CacheLocalBundles stores DateTime.UtcNow. A build
            // stamped after the last copy therefore recopies every shipped bundle.
            if (bundleTime.ToUniversalTime() > ResourceBundlesCached.lastUpdate)
            {
                CacheLocalBundles(() =>
                {
                    if (Reachability.IsServerReachable)
                        CheckForUpdates(callback);
                    else
                        callback();
                });
            }
            else if (Reachability.IsServerReachable && !Instance.SkipDownload)
            {
                CheckForUpdates(callback);
            }
            else
            {
                callback();
            }
        }

        /// <summary>
        /// For each bundle in the local catalogue, it writes the bundle's bytes to disk as
        /// &lt;name&gt;.unity3d and adds its assets to AssetBundleCatalogue. Then it stamps the
        /// copy time and calls back synchronously.
        /// </summary>
        private static void CacheLocalBundles(Action callback)
        {
            if (Log.Validate(Log.Type.Server, Log.Verbosity.Entry))
                Debug.Log("AssetDownloader - CacheLocalBundles");

            //Localize our local bundle catalogue into a list for easier access rather than repeated calls to the dictionary
            List<string> localCatalogueKeys = new List<string>(LocalBundleCatalogue.Keys);

            for (int indexLoc = 0; indexLoc < localCatalogueKeys.Count; indexLoc++)
            {
                Debug.Log(localCatalogueKeys[indexLoc]);
                //Extract the value on our local catalogue for the key
                TextAsset bundle = Resources.Load("AssetBundles/" + GetBundleFolder(_isBuild) + "/" + localCatalogueKeys[indexLoc]) as TextAsset;

                //Save the ASSET DATA to disk with the unique identifier for the asset bundle
                FileIO.WriteToDisk(bundle.bytes, localCatalogueKeys[indexLoc] + ".unity3d", string.Empty);

                //Retrieve referenced assets to their corresponding bundle
                List<string> assets;
                LocalBundleCatalogue.TryGetValue(localCatalogueKeys[indexLoc], out assets);

                Dictionary<string, string> catalogue = AssetBundleCatalogue;
                if (assets != null)
                {
                    for (int index = 0; index < assets.Count; index++)
                    {
                        // An asset already catalogued keeps its existing bundle, so the first
                        // mapping recorded for a name wins.
                        if (!catalogue.ContainsKey(assets[index]))
                        {
                            catalogue.Add(assets[index], localCatalogueKeys[indexLoc]);
                        }
                    }
                }
                // Saved after every bundle, so the catalogue on disk grows one bundle at a time.
                AssetBundleCatalogue = catalogue;
            }
            ResourceBundlesCached = new AssetDownloaderData(DateTime.UtcNow);
            callback();
        }

        private static void CheckForUpdates(Action callback)
        {

            if (Log.Validate(Log.Type.Server, Log.Verbosity.Entry))
                Debug.Log("AssetDownloader - CheckForUpdates");

            // DateTime carries the last successful check's UTC time, so the server reports only
            // assets changed since then.
            IDictionary<string, object> processParams = new Dictionary<string, object>
            {
                {"Class", "AssetLibrary"},
                {"DateTime", LastDownloadCheck.lastUpdate},
            };
            Server.CloudCall<ServerAsset>("CheckAssetLibrary", processParams, result =>
            {
                List<ServerAsset> assetsToUpdate = new List<ServerAsset>(result.payload);

                // Saved before the download starts, so a failed download is picked up through the
                // queue and not by the date. A failed check keeps the old date, so its changes are
                // asked for again.
                if (result.isSuccessful)
                    LastDownloadCheck = new AssetDownloaderData(DateTime.UtcNow);

                // Queued names must be merged before downloading, so bundles that failed on
                // earlier runs are included.
                ConsolidateDownloadQueue(assetsToUpdate, (assetsToFetch =>
                {
                    // Bundles queued by earlier runs are fetched again by name and downloaded ahead
                    // of the newly reported ones.
                    if (assetsToFetch.Count > 0)
                    {
                        FetchForDownload(assetsToFetch, (fetchedAssets =>
                        {

                            // Fetched queue entries come first, so older pending bundles download
                            // before newly reported ones.
                            List<ServerAsset> allAssets = new List<ServerAsset>(assetsToUpdate.Count + fetchedAssets.Count);
                            allAssets.AddRange(fetchedAssets);
                            allAssets.AddRange(assetsToUpdate);
                            Instance.StartCoroutine(Download(allAssets, callback));
                        }));
                    }
                    else if (assetsToUpdate.Count > 0)
                        Instance.StartCoroutine(Download(assetsToUpdate, callback));
                    else
                        callback();

                }));
            });
        }

        /// <summary>
        /// Adds new bundle names to the persisted queue. Names queued by earlier runs that the
        /// server did not report this time are returned as the fetch list.
        /// </summary>
        private static void ConsolidateDownloadQueue(List<ServerAsset> assetsToUpdate, Action<List<string>> callback)
        {
            if (Log.Validate(Log.Type.Server, Log.Verbosity.Entry))
                Debug.Log("AssetDownloader - ConsolidateDownloadQueue");

            List<string> assetDownloadQueue = AssetDownloadQueue;
            // Example: queue [a, b] and report [b, c] give a fetch list of [a], and the queue
            // becomes [a, b, c] after the loop.
            List<string> assetsToFetch = assetDownloadQueue.Where(name => !assetsToUpdate.Exists(asset => asset.Name == name)).ToList();

            //If the asset isn't in the asset download queue, add it!
            for (int index = 0; index < assetsToUpdate.Count; index++)
            {
                // The getter returns the same cached list held in assetDownloadQueue, so names
                // added earlier in this loop are seen, and a duplicate in the report is queued
                // only once.
                if (!AssetDownloadQueue.Contains(assetsToUpdate[index].Name))
                {
                    assetDownloadQueue.Add(assetsToUpdate[index].Name);
                }
            }

            // Saved before any download starts, so every reported bundle stays pending until
            // Download removes it.
            AssetDownloadQueue = assetDownloadQueue;
            callback(assetsToFetch);
        }

        /// <summary>
        /// Asks the server for AssetLibrary records whose name field matches a queued name. On
        /// failure it returns an empty list, so only the new report is downloaded.
        /// </summary>
        private static void FetchForDownload(List<string> assetsToFetch, Action<List<ServerAsset>> callback)
        {
            if (Log.Validate(Log.Type.Server, Log.Verbosity.Entry))
                Debug.Log("AssetDownloader - FetchForDownload");

            IDictionary<string, object> processParams = new Dictionary<string, object>
            {
                {"Class", "AssetLibrary"},
                {"Field", "name"},
                {"Values", assetsToFetch}
            };
            Server.CloudCall<ServerAsset>("fetchObjects", processParams, result => callback(result.isSuccessful ? new List<ServerAsset>(result.payload) : new List<ServerAsset>()));

        }

        /// <summary>
        /// Downloads each asset's bundle in order, records its asset names in the catalogue,
        /// removes it from the queue and saves the bytes to disk. An error stops the loop, but the
        /// callback still runs.
        /// </summary>
        private static IEnumerator Download(List<ServerAsset> serverAssets, Action callback)
        {
            if (Log.Validate(Log.Type.Server, Log.Verbosity.Entry))
                Debug.Log("AssetDownloader - Download");

            isDownloading = true;
            progress = 0f;
            float  previousProgress = 0f;
            int bundleCount = serverAssets.Count;

            for (int index = 0; index < serverAssets.Count; index++)
            {
                // A bundle with no URL is skipped without leaving the queue. It also adds nothing
                // to previousProgress, so progress then ends below 1.
                if (string.IsNullOrEmpty(GetBundleUrl(serverAssets[index])))
                {
                    continue;
                }
                WWW request = new WWW(GetBundleUrl(serverAssets[index]));
                while (!request.isDone)
                {
                    // Example with 4 bundles, the second half done: previousProgress is 25, so
                    // (0.5 × 100 / 4 + 25) / 100 = 0.375.
                    progress = ((request.progress * 100f / bundleCount) + previousProgress) / 100f;
                    yield return null;
                }
                previousProgress += 100f / bundleCount;
                if (request.error != null)
                {
                    Debug.LogError("Bundle Download Exception : Error loading asset bundle: " + serverAssets[index].Name + " - Error: " + request.error);
                    request.Dispose();
                    // Bundles after a failure are not attempted this run; they and the failed one
                    // stay queued and are fetched by name next time.
                    break;
                }
                Debug.Log("AssetDownloader - Save : Asset bundle = " + serverAssets[index].Name);
                
                // Asset names are read from the loaded bundle before Unload(true) frees it and its
                // loaded objects; only the raw bytes are kept.
                RecordAssets(serverAssets[index].Name, request.assetBundle.GetAllAssetNames());
                request.assetBundle.Unload(true);
                List<string> assetDownloadQueue = AssetDownloadQueue;
                // A bundle leaves the persisted queue only after it downloads without error.
                assetDownloadQueue.Remove(serverAssets[index].Name);
                AssetDownloadQueue = assetDownloadQueue;

                // Saved as <name>.unity3d, the file name AssetLibrary looks for.
                FileIO.WriteToDisk(request.bytes, serverAssets[index].Name + ".unity3d", string.Empty);
                request.Dispose();
            }
            isDownloading = false;
            callback();
        }

        private static string GetBundleUrl(ServerAsset serverAsset)
        {
            // The Android bundle URL is used whatever platform is running.
            return serverAsset.AndroidBundle;
        }

        public static string GetBundleFolder(bool isBuild)
        {
            // Only Initialize sets _isBuild, and it sets it to true, so CacheLocalBundles reads
            // from the Android folder.
            if (isBuild)
                return "Android";
            return "Standalone";
        }

        /// <summary>
        /// Keys are file names stripped of folder and extension: "assets/ui/icon.png" gives "icon".
        /// File names without a dot are not handled by this arithmetic.
        /// </summary>
        private static void RecordAssets(string bundleName, string[] assetNames)
        {
            if (Log.Validate(Log.Type.Server, Log.Verbosity.Entry))
                Debug.Log("AssetDownloader - RecordAssets");

            var catalogue = AssetBundleCatalogue;
            for (int index = 0; index < assetNames.Length; ++index)
            {
                // Trace for "assets/ui/icon.png": the last slash is at 9, so the start is 10. The
                // dot after it is at 14, so the length is 14 − 1 − 9 = 4, giving "icon". With no
                // slash, the start is 0.
                string assetName = assetNames[index].Substring(assetNames[index].LastIndexOf("/") + 1, assetNames[index].IndexOf(".", assetNames[index].LastIndexOf("/") + 1) - 1 - assetNames[index].LastIndexOf("/"));
                // A name already in the catalogue keeps its earlier bundle, so a later bundle with
                // the same short name does not replace it.
                if (!catalogue.ContainsKey(assetName))
                {
                    catalogue.Add(assetName, bundleName);
                }
            }
            // Writes the whole catalogue back so the new entries are saved to disk.
            AssetBundleCatalogue = catalogue;
        }
    }
}
