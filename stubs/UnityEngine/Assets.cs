// Stand-in for Unity's WWW and asset bundles (not rebuilt). A bundle here is a zip archive: each
// entry is one asset, a TextAsset named by its file name without extension.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>
    /// Fetches an http or file:// URL in the background; a coroutine that yields it resumes once
    /// it is done.
    /// </summary>
    public class WWW : IDisposable
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly Task _fetch;
        private long _received;
        private long _length;
        private AssetBundle _assetBundle;

        public WWW(string url)
        {
            _fetch = Task.Run(() => Fetch(new Uri(url)));
        }

        public bool isDone
        {
            get { return _fetch.IsCompleted; }
        }

        public float progress
        {
            get { return isDone ? 1f : _length > 0 ? (float)_received / _length : 0f; }
        }

        public string error { get; private set; }

        public byte[] bytes { get; private set; }

        public AssetBundle assetBundle
        {
            get { return _assetBundle ?? (_assetBundle = error == null ? AssetBundle.CreateFromMemoryImmediate(bytes) : null); }
        }

        public void Dispose()
        {
            bytes = null;
            _assetBundle = null;
        }

        private async Task Fetch(Uri url)
        {
            try
            {
                Stream stream;
                if (url.IsFile)
                {
                    stream = File.OpenRead(url.LocalPath);
                    _length = stream.Length;
                }
                else
                {
                    HttpResponseMessage response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                    if (!response.IsSuccessStatusCode)
                    {
                        error = (int)response.StatusCode + " " + response.ReasonPhrase;
                        return;
                    }
                    _length = response.Content.Headers.ContentLength ?? 0;
                    stream = await response.Content.ReadAsStreamAsync();
                }
                using (stream)
                {
                    MemoryStream received = new MemoryStream();
                    byte[] buffer = new byte[8192];
                    int count;
                    while ((count = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        received.Write(buffer, 0, count);
                        _received += count;
                    }
                    bytes = received.ToArray();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
        }
    }

    public class AssetBundle : Object
    {
        private readonly Dictionary<string, byte[]> _assets = new Dictionary<string, byte[]>();

        /// <summary>
        /// Null when the data is not a bundle.
        /// </summary>
        public static AssetBundle CreateFromMemoryImmediate(byte[] binary)
        {
            AssetBundle bundle = new AssetBundle();
            ZipArchive archive;
            try
            {
                archive = new ZipArchive(new MemoryStream(binary));
            }
            catch (InvalidDataException)
            {
                return null;
            }
            using (archive)
            {
                foreach (ZipArchiveEntry entry in archive.Entries.Where(entry => entry.Name.Length > 0))
                {
                    MemoryStream asset = new MemoryStream();
                    using (Stream stream = entry.Open())
                        stream.CopyTo(asset);
                    bundle._assets.Add(entry.FullName.ToLower(), asset.ToArray());
                }
            }
            return bundle;
        }

        public string[] GetAllAssetNames()
        {
            return _assets.Keys.ToArray();
        }

        /// <summary>
        /// Finds the asset by its path or its short name, ignoring case; null when there is none.
        /// </summary>
        public T LoadAsset<T>(string assetName) where T : Object
        {
            string path = _assets.Keys.FirstOrDefault(key => string.Equals(key, assetName, StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileNameWithoutExtension(key), assetName, StringComparison.OrdinalIgnoreCase));
            return path == null ? null : Create(path) as T;
        }

        public Object[] LoadAllAssets()
        {
            return _assets.Keys.Select(Create).ToArray();
        }

        public AssetBundleRequest LoadAssetAsync<T>(string assetName) where T : Object
        {
            return new AssetBundleRequest { asset = LoadAsset<T>(assetName) };
        }

        public AssetBundleRequest LoadAllAssetsAsync()
        {
            return new AssetBundleRequest { allAssets = LoadAllAssets() };
        }

        /// <summary>
        /// Frees the bundle's data; assets already loaded stay usable.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            _assets.Clear();
        }

        private Object Create(string path)
        {
            return new TextAsset { name = Path.GetFileNameWithoutExtension(path), bytes = _assets[path] };
        }
    }

    /// <summary>
    /// Loads from a bundle in memory are done at once; a coroutine that yields one resumes on the
    /// next frame.
    /// </summary>
    public class AssetBundleRequest
    {
        public Object asset;
        public Object[] allAssets;
    }
}
