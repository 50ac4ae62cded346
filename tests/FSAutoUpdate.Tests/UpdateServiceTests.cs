/*
 * Runs UpdateService end to end, in the same order as the launcher uses it, against an in-process
 * UpdateServer that serves a fresh temporary folder at version "2". The constructor puts three
 * files under gamedata in that folder and clears the local game folder and version file in the
 * application base directory. It then starts the server on a free loopback port and writes the
 * server's address to the URL override file. Each test calls CheckVersionAsync, VerifyClientFiles,
 * DownloadUpdatesAsync and ApplyUpdates in that order and then inspects the base directory, which
 * every test shares, so Dispose removes whatever the tests wrote there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using FSAutoUpdate.Core;
using FSAutoUpdate.Stubs;
using Xunit;

namespace FSAutoUpdate.Tests
{
    /// <summary>
    /// Gọi UpdateService như MainWindow gọi, với máy chủ thay thế ở phiên bản "2".
    /// </summary>
    public class UpdateServiceTests : IDisposable
    {
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string LauncherPath = Path.Combine(BaseDir, AppDomain.CurrentDomain.FriendlyName);
        /// <summary>
        /// A new Guid per test instance gives each test its own server folder.
        /// </summary>
        private readonly string _serverDir = Path.Combine(Path.GetTempPath(), "fsautoupdate-" + Guid.NewGuid().ToString("N"));
        private readonly UpdateServer _server;
        private readonly UpdateService _service;

        public UpdateServiceTests()
        {
            WriteFile(_serverDir, "gamedata/same.txt", "cùng nội dung");
            WriteFile(_serverDir, "gamedata/new.txt", "tệp mới");
            WriteFile(_serverDir, "gamedata/sub/changed.txt", "bản mới");
            // Clears any game folder and version file left by an earlier test, so each test starts
            // with no local files and no version.
            DeleteGameFolder();
            File.Delete(Path.Combine(BaseDir, AppConfig.VersionConfigFile));

            _server = new UpdateServer(_serverDir, "2", FreePort());
            _server.Start();
            File.WriteAllText(Path.Combine(BaseDir, AppConfig.UrlOverrideFile), _server.BaseUrl);

            _service = new UpdateService();
            // Removes temporary downloads and any .old launcher from earlier runs before the test
            // begins.
            _service.CleanUpTempFiles();
        }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_serverDir, true);
            File.Delete(Path.Combine(BaseDir, AppConfig.UrlOverrideFile));
            // Removes the file that RunningLauncherIsMovedAsideAndReplaced writes under the
            // running assembly's name.
            File.Delete(LauncherPath);
            DeleteGameFolder();
        }

        [Fact]
        public async Task OutdatedFolderIsBroughtToServerVersion()
        {
            FileUtils.WriteVersion(AppConfig.VersionConfigFile, "1");
            WriteFile(BaseDir, "gamedata/same.txt", "cùng nội dung");
            WriteFile(BaseDir, "gamedata/sub/changed.txt", "bản cũ");
            string version = FileUtils.ReadVersion(AppConfig.VersionConfigFile, AppConfig.DefaultVersion);

            CheckVersionResponse check = await _service.CheckVersionAsync(version);
            Assert.True(check.Success);
            Assert.False(check.UpToDate);
            // UpToDate is false here, so it is passed as quickCheck = false and every file gets
            // the MD5 check: same.txt matches, new.txt is missing and changed.txt differs, which
            // leaves two pending files.
            List<FileUpdateInfo> pending = _service.VerifyClientFiles(check.CheckList, (msg, percent) => { }, check.UpToDate);
            Assert.Equal(new[] { "gamedata/new.txt", "gamedata/sub/changed.txt" }, pending.Select(f => f.Name).OrderBy(n => n));

            var progress = new LastProgress();
            Assert.True(await _service.DownloadUpdatesAsync(pending, progress, CancellationToken.None));
            // The last report carries the running totals, so after the final chunk the bytes
            // received equal the summed server sizes.
            Assert.Equal(pending.Sum(f => f.Size), progress.Last.TotalBytes);
            Assert.Equal(progress.Last.TotalBytes, progress.Last.BytesReceived);
            Assert.True(_service.ApplyUpdates(pending, check.Version));

            foreach (string name in new[] { "gamedata/same.txt", "gamedata/new.txt", "gamedata/sub/changed.txt" })
            {
                Assert.Equal(File.ReadAllText(Path.Combine(_serverDir, name)), File.ReadAllText(Path.Combine(BaseDir, name)));
            }
            // The version file is written only because every move succeeded.
            Assert.Equal("2", FileUtils.ReadVersion(AppConfig.VersionConfigFile, AppConfig.DefaultVersion));
        }

        [Fact]
        public async Task NoServerGivesNoSuccess()
        {
            // Points the override at a port with no listener, so the request fails inside
            // CheckVersionAsync and it returns a default response with Success false.
            File.WriteAllText(Path.Combine(BaseDir, AppConfig.UrlOverrideFile), $"http://127.0.0.1:{FreePort()}");

            CheckVersionResponse check = await _service.CheckVersionAsync("1");

            Assert.False(check.Success);
        }

        [Fact]
        public async Task ChangedFileOfSameSizePassesOnlyQuickCheck()
        {
            WriteFile(BaseDir, "gamedata/same.txt", "cùng nội dung");
            WriteFile(BaseDir, "gamedata/new.txt", "tệp mới");
            // "bản cũ!!" and "bản mới" are both 11 bytes in UTF-8, so the sizes match while the
            // contents differ.
            WriteFile(BaseDir, "gamedata/sub/changed.txt", "bản cũ!!");

            CheckVersionResponse check = await _service.CheckVersionAsync("2");
            Assert.True(check.UpToDate);

            // The quick check compares only sizes, so nothing is pending; the full MD5 check then
            // flags the changed file alone.
            Assert.Empty(_service.VerifyClientFiles(check.CheckList, (msg, percent) => { }, true));
            Assert.Equal("gamedata/sub/changed.txt", Assert.Single(_service.VerifyClientFiles(check.CheckList, (msg, percent) => { }, false)).Name);
        }

        [Fact]
        public async Task FailedDownloadIsSkippedOnlyWhenAllowed()
        {
            CheckVersionResponse check = await _service.CheckVersionAsync("1");
            List<FileUpdateInfo> pending = _service.VerifyClientFiles(check.CheckList, (msg, percent) => { }, false);
            FileUpdateInfo broken = pending.Single(f => f.Name == "gamedata/new.txt");
            // The added suffix makes the server answer 404, so EnsureSuccessStatusCode throws.
            // With CanSkip set, the download carries on and deletes the temporary file.
            // ApplyUpdates then skips the file because no temporary copy exists.
            broken.DownloadLink += ".missing";
            broken.CanSkip = true;

            Assert.True(await _service.DownloadUpdatesAsync(pending, null, CancellationToken.None));
            Assert.True(_service.ApplyUpdates(pending, check.Version));
            Assert.False(File.Exists(Path.Combine(BaseDir, "gamedata/new.txt")));
            Assert.True(File.Exists(Path.Combine(BaseDir, "gamedata/sub/changed.txt")));

            broken.CanSkip = false;
            // With CanSkip false, the same failure is rethrown as a plain Exception, the exact
            // type ThrowsAsync requires.
            await Assert.ThrowsAsync<Exception>(() => _service.DownloadUpdatesAsync(pending, null, CancellationToken.None));
        }

        [Fact]
        public async Task CancelledDownloadReturnsFalse()
        {
            CheckVersionResponse check = await _service.CheckVersionAsync("1");

            // An already-cancelled token makes the first request throw. The per-file filter lets
            // cancellation pass through, and the outer catch turns it into false.
            Assert.False(await _service.DownloadUpdatesAsync(check.CheckList, null, new CancellationToken(true)));
        }

        [Fact]
        public async Task RunningLauncherIsMovedAsideAndReplaced()
        {
            // A server file with the launcher's name shows up in the check list, so ApplyUpdates
            // takes the branch that renames the running launcher to .old first.
            WriteFile(_serverDir, AppDomain.CurrentDomain.FriendlyName, "trình khởi chạy mới");
            WriteFile(BaseDir, AppDomain.CurrentDomain.FriendlyName, "trình khởi chạy cũ");
            CheckVersionResponse check = await _service.CheckVersionAsync("1");
            List<FileUpdateInfo> pending = _service.VerifyClientFiles(check.CheckList, (msg, percent) => { }, false);

            Assert.True(await _service.DownloadUpdatesAsync(pending, null, CancellationToken.None));
            Assert.True(_service.ApplyUpdates(pending, check.Version));
            Assert.Equal("trình khởi chạy mới", File.ReadAllText(LauncherPath));
            Assert.Equal("trình khởi chạy cũ", File.ReadAllText(LauncherPath + ".old"));

            _service.CleanUpTempFiles();
            Assert.False(File.Exists(LauncherPath + ".old"));
        }

        private static void WriteFile(string root, string name, string content)
        {
            string path = Path.Combine(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        private static void DeleteGameFolder()
        {
            string gameDir = Path.Combine(BaseDir, "gamedata");
            if (Directory.Exists(gameDir))
            {
                Directory.Delete(gameDir, true);
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Keeps only the latest report. DownloadUpdatesAsync calls Report directly, so Last is
        /// already set when the awaited call returns, unlike Progress&lt;T&gt;, which can post its
        /// callback later.
        /// </summary>
        private class LastProgress : IProgress<UpdateProgressEventArgs>
        {
            public UpdateProgressEventArgs Last { get; private set; }

            public void Report(UpdateProgressEventArgs value)
            {
                Last = value;
            }
        }
    }
}
