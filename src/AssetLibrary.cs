/*
 * Loads assets from bundle files that AssetDownloader saves to disk, and finds an asset's bundle
 * through AssetDownloader.AssetBundleCatalogue. Opened bundles are shared through _loadedBundles
 * and counted per bundle in _loadQueue. Each load raises the count before opening the bundle and
 * lowers it through UnloadBundle once the asset is taken, and the bundle is unloaded when the
 * count drops below one. _loadingBundles marks bundles being opened, so a concurrent async load
 * waits rather than opening the file again. Awake must run before any static method, since it
 * creates these dictionaries.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

namespace ParseModule
{
    public class AssetLibrary : MonoBehaviour
    {

        private static AssetLibrary _instance;
        /// <summary>
        /// Bundles currently open, keyed by lowercase bundle name; a bundle is added here only if
        /// it loaded without returning null.
        /// </summary>
        private static Dictionary<string, AssetBundle> _loadedBundles;
        /// <summary>
        /// Bundles being opened. The value is the async request, or null while a synchronous load
        /// runs.
        /// </summary>
        private static Dictionary<string, WWW> _loadingBundles;
        /// <summary>
        /// Number of loads holding each bundle open; the bundle is released when this reaches zero.
        /// </summary>
        private static Dictionary<string, int> _loadQueue;

        private static AssetLibrary Instance
        {
            get { return _instance ?? (_instance = FindObjectOfType<AssetLibrary>()); }
        }

        public void Awake()
        {
            // Replaces all three dictionaries, so a later Awake on another AssetLibrary would
            // forget bundles still open.
            _loadedBundles = new Dictionary<string, AssetBundle>();
            _loadingBundles = new Dictionary<string, WWW>();
            _loadQueue = new Dictionary<string, int>();
        }

        public static void LoadAsync<T>(string searchAssetName, Action<T> callback) where T : UnityEngine.Object
        {
            // Names are lowercased because catalogue keys come from bundle asset names, which
            // RecordAssets takes from GetAllAssetNames.
            string assetName = searchAssetName.ToLower();
            string bundleName = GetBundleName(assetName);
            // An uncatalogued asset gets a null callback at once, and the count is not touched, so
            // there is nothing to release.
            if (bundleName == null)
            {
                if (callback != null)
                    callback(null);
                return;
            }

            if (_loadQueue.ContainsKey(bundleName))
                _loadQueue[bundleName]++;
            else 
                _loadQueue.Add(bundleName, 1);

            // Runs in order: open the bundle, load the asset asynchronously, release the count,
            // then call back. Release uses Unload(false), so the returned object stays valid after
            // the bundle closes.
            Instance.StartCoroutine(LoadAssetBundle(bundleName, (bundle => Instance.StartCoroutine(AsyncLoadAsset(bundle != null ? bundle.LoadAssetAsync<T>(assetName) : null, ((T result) =>
            {
                UnloadBundle(bundleName, false);
                if (callback != null)
                    callback(result);
                else
                {
                    if (Log.Validate(Log.Type.Server, Log.Verbosity.Error))
                        Debug.LogError("AssetLibrary : Callback is null.");
                }
            }))))));
        }

        /// <summary>
        /// Takes a bundle name directly, with no catalogue check. A missing file yields a null
        /// bundle and an empty array, and the count is still raised and then released.
        /// </summary>
        public static void LoadAsync(string searchBundleName, Action<UnityEngine.Object[]> callback)
        {
            string bundleName = searchBundleName.ToLower();

            if (_loadQueue.ContainsKey(bundleName))
                _loadQueue[bundleName]++;
            else
                _loadQueue.Add(bundleName, 1);

            Instance.StartCoroutine(LoadAssetBundle(bundleName, (bundle => Instance.StartCoroutine(AsyncLoadAssets(bundle != null ? bundle.LoadAllAssetsAsync() : null, ((UnityEngine.Object[] result) =>
            {
                UnloadBundle(bundleName, false);
                if (callback != null)
                    callback(result);
                else
                {
                    if (Log.Validate(Log.Type.Server, Log.Verbosity.Error))
                        Debug.LogError("AssetLibrary : Callback is null.");
                }
            }))))));
        }

        /// <summary>
        /// Synchronous twin of LoadAsync&lt;T&gt;; it returns null for an uncatalogued asset or a
        /// bundle that fails to open.
        /// </summary>
        public static T Load<T>(string searchAssetName) where T : UnityEngine.Object
        {
            string assetName = searchAssetName.ToLower();
            string bundleName = GetBundleName(assetName);
            if (bundleName == null)
                return null;
  
            if (_loadQueue.ContainsKey(bundleName))
                _loadQueue[bundleName]++;
            else
                _loadQueue.Add(bundleName, 1);

            // Reuses a bundle opened by an earlier or pending load when it is in _loadedBundles.
            AssetBundle bundle = LoadAssetBundleSync(bundleName);
            T result = bundle != null ? bundle.LoadAsset<T>(assetName) : null;
            // Released before returning, so the bundle closes here unless another load still holds
            // it.
            UnloadBundle(bundleName, false);

            return result;
        }

        public static UnityEngine.Object[] Load(string searchBundleName)
        {
            string bundleName = searchBundleName.ToLower();

            if (_loadQueue.ContainsKey(bundleName))
                _loadQueue[bundleName]++;
            else
                _loadQueue.Add(bundleName, 1);

            AssetBundle bundle = LoadAssetBundleSync(bundleName);
            UnityEngine.Object[] result = new UnityEngine.Object[0];
            // On a missing bundle an empty array is returned.
            if (bundle == null)
            {
                if (Log.Validate(Log.Type.Server, Log.Verbosity.Error))
                    Debug.LogError("Bundle Load Error : Error loading asset bundle, no bundle found with the name: " + bundleName);
            }
            else
            {
                result = bundle.LoadAllAssets();
            }
            UnloadBundle(bundleName, false);

            return result;
        }

        public static bool BundleExists(string bundleName)
        {
            // Checks catalogue values with the name exactly as given, so unlike the loaders it
            // does not lowercase; a bundle counts as existing only if some asset is catalogued
            // against it.
            if (AssetDownloader.AssetBundleCatalogue.ContainsValue(bundleName))
            {
                return true;
            }
            return false;
        }

        private static string GetBundleName(string assetName)
        {
            string bundleName;
            if (!AssetDownloader.AssetBundleCatalogue.TryGetValue(assetName, out bundleName))
            {
                if (Log.Validate(Log.Type.Server, Log.Verbosity.Error))
                    Debug.LogError("Bundle Load Error : Error loading asset bundle, no bundle found containing: " + assetName);
            }
            // Null when the asset is not catalogued; callers then load nothing.
            return bundleName;
        }

        private static IEnumerator LoadAssetBundle(string bundleToLoad, Action<AssetBundle> callback)
        {
            if (Log.Validate(Log.Type.Server, Log.Verbosity.Entry))
                Debug.Log("LoadAssetBundle : BundleName = " + bundleToLoad);
            //If a bundle was already loaded, return with it
            AssetBundle bundle;
            if (_loadedBundles.TryGetValue(bundleToLoad, out bundle))
            {
                callback(bundle);
                yield break;
            }

            //Otherwise we haven't loaded that bundle, we need to either load it, or wait for the load and then return
            WWW request;
            bool isLoading = _loadingBundles.TryGetValue(bundleToLoad, out request);

            if (isLoading)
            {
                // The first caller disposes the request, so the waiting caller takes the bundle
                // from _loadedBundles once the load is no longer in progress.
                while (_loadingBundles.ContainsKey(bundleToLoad))
                    yield return null;
                // Null here when the first load failed, since failed bundles are never added to
                // _loadedBundles.
                _loadedBundles.TryGetValue(bundleToLoad, out bundle);
            }
            else
            {
                string fileName = bundleToLoad + ".unity3d";
                if (FileIO.FileExists(fileName, string.Empty))
                {
                    request = new WWW("file://" + FileIO.GetSaveLocationPrefix() + fileName);
                    _loadingBundles.Add(bundleToLoad, request);
                    yield return request;
                    if (request.error != null)
                    {
                        if (Log.Validate(Log.Type.Server, Log.Verbosity.Error))
                            Debug.LogError("Bundle Load Exception : Error loading asset bundle " + fileName + ". " + request.error);
                    }
                    // A synchronous load may have loaded the bundle meanwhile. A failed bundle is
                    // not kept, so a later load tries again.
                    if (!_loadedBundles.TryGetValue(bundleToLoad, out bundle))
                    {
                        bundle = request.assetBundle;
                        if (bundle != null)
                            _loadedBundles.Add(bundleToLoad, bundle);
                    }
                    // Removing the entry ends any other coroutine's wait loop, so it must come
                    // after the bundle is stored in _loadedBundles.
                    _loadingBundles.Remove(bundleToLoad);
                    request.Dispose();
                }
                else
                {
                    if (Log.Validate(Log.Type.Server, Log.Verbosity.Error))
                        Debug.LogError("Bundle Load Exception : Error loading asset bundle " + bundleToLoad + " does not exist! Please download asset bundles before attempting to access them.");
                }
            }
            callback(bundle);
        }

        /// <summary>
        /// Reads the file and builds the bundle in the same call, blocking until done; returns null
        /// when the file is missing or cannot be read as a bundle.
        /// </summary>
        private static AssetBundle LoadAssetBundleSync(string bundleToLoad)
        {
            if (Log.Validate(Log.Type.Server, Log.Verbosity.Entry))
                Debug.Log("LoadAssetBundle : BundleName = " + bundleToLoad);
            //If a bundle was already loaded, return with it
            AssetBundle bundle;
            if (!_loadedBundles.TryGetValue(bundleToLoad, out bundle))
            {
                string fileName = bundleToLoad + ".unity3d";
                if (FileIO.FileExists(fileName, string.Empty))
                {
                    // A null placeholder marks the bundle as loading while the synchronous read
                    // runs; it takes the place of an asynchronous load's request, which then uses
                    // this bundle.
                    _loadingBundles[bundleToLoad] = null;
                    byte[] bytes = FileIO.ReadFromDisk<byte[]>(fileName, FileIO.GetSaveLocationPrefix());
                    // Builds the bundle from bytes already in memory, without a request, so no
                    // frame passes before it is stored.
                    bundle = AssetBundle.CreateFromMemoryImmediate(bytes);
                    if (bundle != null)
                        _loadedBundles.Add(bundleToLoad, bundle);
                    _loadingBundles.Remove(bundleToLoad);
                }
                else
                {
                    if (Log.Validate(Log.Type.Server, Log.Verbosity.Error))
                        Debug.LogError("Bundle Load Exception : Error loading asset bundle " + fileName + " does not exist! Please download asset bundles before attempting to access them.");
                }
            }

            return bundle;
        }

        private static IEnumerator AsyncLoadAsset<T>(AssetBundleRequest bundleReq, Action<T> callback) where T : UnityEngine.Object
        {
            // A null request yields for one frame, then falls through to a null asset.
            yield return bundleReq;

            UnityEngine.Object asset = bundleReq != null ? bundleReq.asset : null;

            callback((T)asset);
        }

        private static IEnumerator AsyncLoadAssets(AssetBundleRequest bundleReq, Action<UnityEngine.Object[]> callback)
        {
            yield return bundleReq;

            // An empty array rather than null is returned when there was no bundle.
            UnityEngine.Object[] assets = bundleReq != null ? bundleReq.allAssets : new UnityEngine.Object[0];

            callback(assets);
        }
        
        /// <summary>
        /// Lowers the bundle's count and, when it falls below one, unloads and forgets the bundle.
        /// Example: two loads of "ui" give a count of 2; the first release leaves it open, and the
        /// second unloads it. Names not counted are ignored.
        /// </summary>
        private static void UnloadBundle(string bundleName, bool allAssets)
        {
            if (_loadQueue.ContainsKey(bundleName))
            {
                _loadQueue[bundleName]--;
                if (_loadQueue[bundleName] < 1)
                {
                    _loadQueue.Remove(bundleName);
                    AssetBundle bundle;
                    if (_loadedBundles.TryGetValue(bundleName, out bundle))
                    {
                        bundle.Unload(allAssets);
                        _loadedBundles.Remove(bundleName);
                    }
                }
            }
        }
    }
}
