/*
 * Client check through ClientUpdater.RunAsync against an in-memory update server and a temporary
 * game folder, and the self-update's version test and failed download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VelnoLin.Update;
using Xunit;

namespace VelnoLin.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty temporary game
    /// folder. Dispose deletes that folder with everything in it.
    /// </summary>
    public sealed class ClientUpdaterTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "velnolin-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// These are the files the fake server offers, keyed by manifest path. The path with spaces
        /// is matched only after Answer unescapes the request path. config.ini is the one file
        /// listed as download-once.
        /// </summary>
        private readonly Dictionary<string, byte[]> served = new Dictionary<string, byte[]>
        {
            ["otc/ObdeviaOnline.exe"] = Encoding.UTF8.GetBytes("client"),
            ["data/new maps/first map.dat"] = Encoding.UTF8.GetBytes("map data"),
            ["config.ini"] = Encoding.UTF8.GetBytes("volume=5")
        };
        /// <summary>
        /// When set, this text is served as manifest.json in place of the manifest built from
        /// served.
        /// </summary>
        private string manifestOverride;

        public ClientUpdaterTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// BitConverter gives dash-separated uppercase pairs, and stripping the dashes leaves 64
        /// hex characters.
        /// </summary>
        private static string Hash(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty);
        }

        /// <summary>
        /// The manifest is rebuilt from served on every request, so a change to served or
        /// manifestOverride takes effect on the next run. A file is found by the path after
        /// /updates/files/. Any other path gets 404.
        /// </summary>
        private HttpResponseMessage Answer(HttpRequestMessage request)
        {
            var path = Uri.UnescapeDataString(request.RequestUri.AbsolutePath);
            if (path == "/updates/manifest.json")
            {
                // Sizes are the byte counts of the served bodies, and only config.ini carries
                // "downloadOnce":true.
                var entries = served.Select(f => "{\"path\":\"" + f.Key + "\",\"size\":" + f.Value.Length + ",\"sha256\":\"" + Hash(f.Value) + "\""
                                                 + (f.Key == "config.ini" ? ",\"downloadOnce\":true}" : "}"));
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(manifestOverride ?? "{\"version\":\"7.1\",\"files\":[" + string.Join(",", entries) + "]}")
                };
            }
            const string prefix = "/updates/files/";
            if (path.StartsWith(prefix) && served.TryGetValue(path.Substring(prefix.Length), out var body))
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        /// <summary>
        /// Each call builds a new ClientUpdater and client. The progress reports go to a Progress
        /// with no handler.
        /// </summary>
        private Task<UpdateResult> Run(bool fullCheck = false)
        {
            return new ClientUpdater(FakeHandler.Client(Answer)).RunAsync(root, fullCheck, new Progress<UpdateProgress>(), CancellationToken.None);
        }

        /// <summary>
        /// Maps a manifest path onto the disk, for example "otc/ObdeviaOnline.exe" to
        /// root\otc\ObdeviaOnline.exe on Windows.
        /// </summary>
        private string Local(string path)
        {
            return Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));
        }

        [Fact]
        public async Task FirstInstallFillsEmptyFolderAndSecondRunUpdatesNothing()
        {
            var first = await Run();
            Assert.Equal("7.1", first.Version);
            // On a first install all three files are missing, config.ini included, so all three
            // are counted.
            Assert.Equal(3, first.FilesUpdated);
            foreach (var file in served)
                Assert.Equal(file.Value, File.ReadAllBytes(Local(file.Key)));

            // Nothing changed on disk, so the second run fetches nothing.
            Assert.Equal(0, (await Run()).FilesUpdated);
        }

        [Fact]
        public async Task ChangedFileIsDownloadedAgainButDownloadOnceFileIsKept()
        {
            await Run();
            // The longer text changes the file's length, so the cached length no longer matches
            // even without a full check.
            File.WriteAllText(Local("otc/ObdeviaOnline.exe"), "a longer changed client");
            File.WriteAllText(Local("config.ini"), "volume=9, changed by the player");

            // Only the client is fetched again. The edited config.ini is download-once and
            // present, so it keeps the player's text.
            Assert.Equal(1, (await Run()).FilesUpdated);
            Assert.Equal(served["otc/ObdeviaOnline.exe"], File.ReadAllBytes(Local("otc/ObdeviaOnline.exe")));
            Assert.Equal("volume=9, changed by the player", File.ReadAllText(Local("config.ini")));
        }

        [Fact]
        public async Task FullCheckFindsSameSizeChangeThatCacheHid()
        {
            await Run();
            // A whole-second stamp survives every file system's time precision.
            var map = Local("data/new maps/first map.dat");
            var stamp = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(map, stamp);
            // This run sees the changed last-write time, so the file's entry is recorded again
            // with the fixed stamp.
            await Run();
            // The new text has the same eight bytes of length, and the stamp is set back. Length
            // and time then both match the cached entry.
            File.WriteAllText(map, "map DATA");
            File.SetLastWriteTimeUtc(map, stamp);

            // A normal run trusts the matching entry and misses the change. Only the full check
            // rereads the file and restores the served bytes.
            Assert.Equal(0, (await Run()).FilesUpdated);
            Assert.Equal(1, (await Run(fullCheck: true)).FilesUpdated);
            Assert.Equal("map data", File.ReadAllText(map));
        }

        [Fact]
        public async Task BodyNotMatchingItsHashFailsAndLeavesNoPartFile()
        {
            await Run();
            File.Delete(Local("config.ini"));
            served["config.ini"] = Encoding.UTF8.GetBytes("volume=6");
            // The manifest lists an eight-byte config.ini under a made-up hash, so the served body
            // fails its check.
            manifestOverride = "{\"version\":\"7.2\",\"files\":[{\"path\":\"config.ini\",\"size\":8,\"sha256\":\"" + new string('a', 64) + "\"}]}";

            await Assert.ThrowsAsync<UpdateException>(() => Run());
            // The failed download must leave no partial file behind and must not put a config.ini
            // in place.
            Assert.Empty(Directory.GetFiles(root, "*.obdevia-part", SearchOption.AllDirectories));
            Assert.False(File.Exists(Local("config.ini")));
        }

        [Theory]
        [InlineData("{\"version\":\"1\",\"files\":[{\"path\":\"../outside.dat\",\"size\":0,\"sha256\":\"e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855\"}]}")]
        [InlineData("{\"version\":\"1\",\"files\":[]}")]
        public async Task EscapingPathAndEmptyListAreRefused(string manifest)
        {
            // The first manifest lists a path that climbs out of the game root, and the second
            // lists no files. Both must throw UpdateException.
            manifestOverride = manifest;
            await Assert.ThrowsAsync<UpdateException>(() => Run());
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(root), "outside.dat")));
        }
    }

    public sealed class SelfUpdaterTests
    {
        /// <summary>
        /// Size 4 equals the four bytes served in the download test, so that run gets past the size
        /// checks and is decided by the hash comparison.
        /// </summary>
        private static LauncherUpdateInfo Entry(string version)
        {
            return new LauncherUpdateInfo { Version = version, Url = "https://game-portal.example/updates/VelnoLin.exe", Size = 4, Sha256 = new string('0', 64) };
        }

        [Fact]
        public void UpdateIsAvailableOnlyForHigherVersion()
        {
            var running = typeof(SelfUpdater).Assembly.GetName().Version;
            // Keeping Major and adding one to Minor gives a two-part version, such as 1.3 for a
            // running 1.2.0.0. Minor is compared before the missing parts, so 1.3 is higher. An
            // equal version fails because the test is > rather than >=.
            Assert.True(SelfUpdater.IsUpdateAvailable(Entry(new Version(running.Major, running.Minor + 1).ToString())));
            Assert.False(SelfUpdater.IsUpdateAvailable(Entry(running.ToString())));
            Assert.False(SelfUpdater.IsUpdateAvailable(null));
        }

        [Fact]
        public async Task DownloadNotMatchingItsHashLeavesLauncherInPlace()
        {
            var http = FakeHandler.Client(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[] { 1, 2, 3, 4 }) });
            var exe = typeof(SelfUpdater).Assembly.Location;

            // The failure comes after the body is written to .new and before any File.Move. The
            // catch deletes .new, and moved is still false, so the executable is never renamed and
            // no .old appears.
            Assert.False(await SelfUpdater.TryUpdateAsync(http, Entry("99.0"), CancellationToken.None));
            Assert.True(File.Exists(exe));
            Assert.False(File.Exists(exe + ".new"));
            Assert.False(File.Exists(exe + ".old"));
        }

        [Fact]
        public async Task DownloadTimeoutFailsTheSelfUpdateInsteadOfCancellingIt()
        {
            // The exception HttpClient throws when a request runs past its Timeout.
            var http = FakeHandler.Client(_ => throw new TaskCanceledException());

            // TaskCanceledException is an OperationCanceledException. The token is not cancelled,
            // so the first catch takes it as a failed download and returns false instead of
            // rethrowing.
            Assert.False(await SelfUpdater.TryUpdateAsync(http, Entry("99.0"), CancellationToken.None));
            Assert.True(File.Exists(typeof(SelfUpdater).Assembly.Location));
        }
    }
}
