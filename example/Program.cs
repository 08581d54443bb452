using UnityEngine;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Parse;
using ParseModule;

namespace Example
{
    /// <summary>
    /// The host's part of the game: Example &lt;game folder&gt; &lt;save folder&gt; &lt;Parse server URL&gt;
    /// [--skipDownload] [asset or bundle names]. Exits 1 when its work is not done within 10 seconds.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Application.dataPath = args[0];
            Application.persistentDataPath = args[1];
            Directory.CreateDirectory(args[1]);
            ParseClient.Initialize(new ParseClient.Configuration { ApplicationId = "ParseModule", Server = args[2] });

            GameObject host = new GameObject();
            host.AddComponent<Server>();
            // AddComponent has already run the component's Awake when skipDownload is assigned, so
            // Awake sees the field's default value.
            host.AddComponent<AssetDownloader>().skipDownload = args.Contains("--skipDownload");
            host.AddComponent<AssetLibrary>();

            // Everything after the three fixed arguments except the flag, wherever it appears: "G
            // S U --skipDownload news" gives ["news"].
            string[] names = args.Skip(3).Where(arg => arg != "--skipDownload").ToArray();
            // The 1 stands for the Initialize callback; starting at 0 would end the wait loop
            // before initialization had run.
            int pending = 1;
            AssetDownloader.Initialize(() =>
            {
                Console.WriteLine("AssetDownloader initialized");
                foreach (string name in names)
                {
                    // Counted before the load starts, so the load cannot finish while it is still
                    // uncounted.
                    pending++;
                    // A bundle name prints the names of all its assets; any other name is looked
                    // up as a single TextAsset.
                    if (AssetLibrary.BundleExists(name))
                        AssetLibrary.LoadAsync(name, assets =>
                        {
                            Console.WriteLine("LoadAsync " + name + ": " + string.Join(", ", assets.Select(asset => asset.name)));
                            pending--;
                        });
                    else
                        AssetLibrary.LoadAsync<TextAsset>(name, asset =>
                        {
                            // A missing asset prints nothing after the colon; the tests check for
                            // that empty value.
                            Console.WriteLine("LoadAsync " + name + ": " + asset?.text);
                            pending--;
                        });
                }
                // The async loads start first, so the sync loads come while they are still reading.
                foreach (string name in names)
                {
                    if (AssetLibrary.BundleExists(name))
                        Console.WriteLine("Load " + name + ": " + string.Join(", ", AssetLibrary.Load(name).Select(asset => asset.name)));
                    else
                        Console.WriteLine("Load " + name + ": " + AssetLibrary.Load<TextAsset>(name)?.text);
                }
                // The Initialize count is released only after every async load has started; with
                // two names pending goes 1, 2, 3, then 2 here, and it reaches 0 only after both
                // load callbacks.
                pending--;
            });

            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (pending > 0 && DateTime.Now < deadline)
            {
                // RunFrame resumes coroutines on this thread, such as Server's WaitForCall; the
                // sleep keeps the loop from spinning.
                MonoBehaviour.RunFrame();
                Thread.Sleep(10);
            }
            return pending == 0 ? 0 : 1;
        }
    }
}
