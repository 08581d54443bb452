using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using ParseModule.LocalData;
using UnityEngine;
using Xunit;

namespace ParseModule.Tests
{
    /// <summary>
    /// Each start is its own process of the example, as the game keeps ParseModule's static state
    /// until it is restarted. Each test has its own copy of the sample game and server folders.
    /// </summary>
    public class StartTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own temporary folder.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly string _game;
        private readonly string _data;
        private readonly string _save;
        /// <summary>
        /// Set only by StartServer, so it stays null in tests without a server.
        /// </summary>
        private Process _server;

        public StartTests()
        {
            string example = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(example, "example", "Example.csproj")))
                example = Path.GetDirectoryName(example);
            _game = Copy(Path.Combine(example, "example", "Game"));
            _data = Copy(Path.Combine(example, "example", "ServerData"));
            // Not created here; the example creates it with Directory.CreateDirectory.
            _save = Path.Combine(_folder, "Save");
        }

        public void Dispose()
        {
            // ParseServer loops forever, so it has to be killed.
            _server?.Kill();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void ShippedBundlesAreCopiedOncePerBuild()
        {
            string copy = Path.Combine(_save, "shipped.unity3d");
            Start(NoServer());
            // The first start copies the shipped bundle into the save folder and maps its asset
            // "hello" to it in the catalogue.
            Assert.True(File.Exists(copy));
            Assert.Equal("{\"hello\":\"shipped\"}", Saved("AssetBundleCatalogue"));

            File.Delete(copy);
            Start(NoServer());
            // The same build does not copy again, even though the copy is gone.
            Assert.False(File.Exists(copy));

            // A newer build copies again, and an asset already mapped keeps its bundle.
            File.WriteAllText(Path.Combine(_save, "AssetBundleCatalogue"), "{\"hello\":\"extra\"}");
            // Rewrites the VersionInfo asset that Version.GetVersionInfo reads, with a time one
            // day after now, so this start counts as a newer build.
            File.WriteAllText(Path.Combine(_game, "Resources", "VersionInfo.json"), "{ \"versionTime\": \"" + DateTime.Now.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss") + "\" }");
            Start(NoServer());
            Assert.True(File.Exists(copy));
            Assert.Equal("{\"hello\":\"extra\"}", Saved("AssetBundleCatalogue"));
        }

        [Fact]
        public void WithNoServerTheShippedAssetsAndBundlesLoad()
        {
            (int exitCode, string output) = Start(NoServer(), "Hello", "shipped");

            Assert.Equal(0, exitCode);
            // The Initialize callback ran exactly once.
            Assert.Single(Regex.Matches(output, "AssetDownloader initialized"));
            // "Hello" is no bundle, so it is looked up as an asset and found inside the shipped
            // bundle.
            Assert.Contains("Load Hello: Hello from the shipped bundle", output);
            Assert.Contains("LoadAsync Hello: Hello from the shipped bundle", output);
            Assert.Contains("Load shipped: hello", output);
            Assert.Contains("LoadAsync shipped: hello", output);
        }

        [Fact]
        public void AMissingBundleOrAssetLoadsNothing()
        {
            // The first start makes the copy; deleting it leaves the catalogue pointing at a
            // missing bundle.
            Start(NoServer());
            string bundle = Path.Combine(_save, "shipped.unity3d");
            File.Delete(bundle);

            (int exitCode, string output) = Start(NoServer(), "hello", "shipped", "nothing");

            Assert.Equal(0, exitCode);
            foreach (string load in new[] { "Load hello", "LoadAsync hello", "Load shipped", "LoadAsync shipped", "Load nothing", "LoadAsync nothing" })
                Assert.Contains(load + ": " + Environment.NewLine, output);
            Assert.Contains("no bundle found with the name: shipped", output);
            Assert.Contains("no bundle found containing: nothing", output);

            // A file that is not a bundle loads nothing either, and is not kept as loaded.
            File.WriteAllText(bundle, "not a bundle");
            // Exit code 0 means every callback still came back within the 10 seconds.
            Assert.Equal(0, Start(NoServer(), "shipped").exitCode);
        }

        [Fact]
        public void RecordsAreSavedAndReadBackThroughFileIO()
        {
            Application.persistentDataPath = _folder;
            FileIO.WriteToDisk(FileIO.Serialize(new FiatProduct("gems", 100, "banner", 2)), "FiatProduct", string.Empty);
            FiatProduct product = FileIO.Deserialize<FiatProduct>(FileIO.ReadFromDisk<string>("FiatProduct", _folder));
            Assert.Equal(("gems", 100, "banner", 2), (product.ProductId, product.Amount, product.DisplayType, product.Order));

            DateTime now = DateTime.UtcNow;
            FileIO.WriteToDisk(FileIO.Serialize(new AssetDownloaderData(now)), "AssetDownloaderData", string.Empty);
            // Compared exactly, so the JSON round trip must keep the DateTime's full tick
            // precision.
            Assert.Equal(now, FileIO.Deserialize<AssetDownloaderData>(FileIO.ReadFromDisk<string>("AssetDownloaderData", string.Empty)).lastUpdate);
        }

        [Fact]
        public void UpdatesAreDownloadedOnceAndSkipDownloadAsksForNone()
        {
            string server = StartServer();
            (int exitCode, string output) = Start(server, "news");
            Assert.Equal(0, exitCode);
            Assert.Single(Regex.Matches(output, "AssetDownloader initialized"));
            Assert.Contains("Save : Asset bundle = shipped", output);
            Assert.Contains("LoadAsync news: News from the server", output);
            // After the download, the catalogue maps the server's asset "news" to the bundle
            // "extra".
            Assert.Equal("{\"hello\":\"shipped\",\"news\":\"extra\"}", Saved("AssetBundleCatalogue"));

            File.Copy(Path.Combine(_data, "extra.unity3d"), Path.Combine(_data, "later.unity3d"));
            string file = Path.Combine(_data, "AssetLibrary.json");
            JArray records = JArray.Parse(File.ReadAllText(file));
            // The updatedAt of now is later than the date of the last check, so CheckAssetLibrary
            // returns this record; ParseServer turns androidBundle into a /files/ URL.
            records.Add(new JObject { ["name"] = "later", ["updatedAt"] = DateTime.UtcNow, ["androidBundle"] = "later.unity3d" });
            File.WriteAllText(file, records.ToString());

            output = Start(server, "--skipDownload").output;
            Assert.Contains("AssetDownloader initialized", output);
            // With --skipDownload nothing is saved, although the server has a new record.
            Assert.DoesNotContain("Save :", output);

            output = Start(server).output;
            Assert.Equal("Save : Asset bundle = later", Regex.Match(output, "Save : .*").Value);
            // Only the new record is downloaded; "extra" is not fetched again.
            Assert.Single(Regex.Matches(output, "Save :"));
        }

        [Fact]
        public void AFailedCloudCallStillCallsBack()
        {
            string file = Path.Combine(_data, "AssetLibrary.json");
            // Without AssetLibrary.json, ParseServer throws and answers 400, so the CloudCall task
            // faults and WaitForCall calls back with isSuccessful false.
            File.Move(file, file + ".later");
            string server = StartServer();

            (int exitCode, string output) = Start(server, "hello");

            Assert.Equal(0, exitCode);
            Assert.Contains("Server - CloudCall Error : CheckAssetLibrary", output);
            Assert.Contains("LoadAsync hello: Hello from the shipped bundle", output);

            // The failed check did not move the date on, so the next start gets the changes.
            File.Move(file + ".later", file);
            Assert.Contains("LoadAsync news: News from the server", Start(server, "news").output);
        }

        [Fact]
        public void AFailedDownloadIsFetchedByNameOnTheNextStart()
        {
            string bundle = Path.Combine(_data, "extra.unity3d");
            // With the file gone, /files/extra.unity3d answers 404, so the download of "extra"
            // fails.
            File.Move(bundle, bundle + ".later");
            string server = StartServer();
            string output = Start(server).output;
            Assert.Contains("Error loading asset bundle: extra", output);
            Assert.Equal("[\"extra\"]", Saved("AssetDownloadQueue"));

            File.Move(bundle + ".later", bundle);
            output = Start(server, "news").output;
            // The next start fetches the queued name, saves only "extra", and leaves the queue
            // empty.
            Assert.Equal("Save : Asset bundle = extra", Regex.Match(output, "Save : .*").Value);
            Assert.Single(Regex.Matches(output, "Save :"));
            Assert.Contains("LoadAsync news: News from the server", output);
            Assert.Equal("[]", Saved("AssetDownloadQueue"));
        }

        private string Copy(string from)
        {
            string to = Path.Combine(_folder, Path.GetFileName(from));
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // Keeps each file's path relative to the source folder, so Resources/ stays under
                // Game.
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return to;
        }

        private string Saved(string fileName)
        {
            return File.ReadAllText(Path.Combine(_save, fileName));
        }

        private static string NoServer()
        {
            // Port 0 makes the system pick a free port. The listener is stopped at once, so
            // nothing listens there unless StartServer then starts ParseServer on that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            return url;
        }

        private string StartServer()
        {
            string url = NoServer();
            _server = Run("ParseServer.dll", new Uri(url).Port.ToString(), _data);
            // Waits for ParseServer's "listening" line, so its listener is running before the
            // example starts.
            _server.StandardOutput.ReadLine();
            return url;
        }

        private (int exitCode, string output) Start(string url, params string[] names)
        {
            Process start = Run("Example.dll", new[] { _game, _save, url }.Concat(names).ToArray());
            // Standard error is read in the background while standard output is read to the end,
            // so neither pipe can fill up and block the child; the error text is appended after
            // all of the output.
            var errors = start.StandardError.ReadToEndAsync();
            string output = start.StandardOutput.ReadToEnd() + errors.Result;
            start.WaitForExit();
            return (start.ExitCode, output);
        }

        private static Process Run(string program, params string[] args)
        {
            // Runs each program's dll, which sits beside the test binaries, through the dotnet
            // host, with both output streams redirected.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            return Process.Start(info);
        }
    }
}
