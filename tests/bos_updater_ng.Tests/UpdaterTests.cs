/*
 * Each test builds a fresh temp tree with bin/game, data and updates folders and makes bin/game
 * the current directory, so the relative paths ../../data and ../../updates point into that tree.
 * The native library is copied from the test output folder into the game folder when a test needs
 * it. Dispose restores the previous current directory and leaves the temp tree in place. The
 * update tests poll the Updater's stage and download flag for up to five seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace bos_updater_ng.Tests
{
    /// <summary>
    /// Runs Updater over the stand-in library in a game folder laid out as the launcher expects,
    /// with bin/game as the current directory. One class, since the tests change that directory.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor changes the directory, so this
        /// captures the directory Dispose must restore.
        /// </summary>
        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rofuplib64.dll");

        public UpdaterTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "bin", "game"));
            Directory.CreateDirectory(Path.Combine(root, "data"));
            Directory.CreateDirectory(Path.Combine(root, "updates"));
            Directory.SetCurrentDirectory(Path.Combine(root, "bin", "game"));
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousDirectory);
        }

        private Updater StartBackend()
        {
            // File.Copy throws if the destination exists, so a test calling this must not create
            // rofuplib64.dll first.
            File.Copy(stub, "rofuplib64.dll");
            var updater = new Updater();
            Assert.True(updater.Init());
            return updater;
        }

        private static void WaitForStage(Updater updater, UpdateStage stage)
        {
            var watch = Stopwatch.StartNew();
            // The loop polls every 10 ms until the stage matches and no download is running, or
            // until 5000 ms pass. The asserts after it report the stage reached if the wait times
            // out.
            while ((updater.GetUpdateStage() != stage || updater.IsDownloading()) && watch.ElapsedMilliseconds < 5000)
                Thread.Sleep(10);

            Assert.Equal(stage, updater.GetUpdateStage());
            Assert.False(updater.IsDownloading());
        }

        [Fact]
        public void InitSwapsPendingLibraryAndLoadsIt()
        {
            // A marker file in the updates folder and a .update copy are expected to make Init
            // install the new library, keep the old file as .backup and delete the marker.
            File.WriteAllText("../../updates/launcher.update", "");
            File.Copy(stub, "rofuplib64.dll.update");
            File.WriteAllText("rofuplib64.dll", "old");

            Assert.True(new Updater().Init());

            Assert.Equal(File.ReadAllBytes(stub), File.ReadAllBytes("rofuplib64.dll"));
            Assert.Equal("old", File.ReadAllText("rofuplib64.dll.backup"));
            Assert.False(File.Exists("../../updates/launcher.update"));
        }

        [Fact]
        public void InitKeepsOldLibraryWhenSwapFails()
        {
            File.WriteAllText("../../data/launcher.update", "");
            File.Copy(stub, "rofuplib64.dll");
            File.WriteAllText("rofuplib64.dll.update", "new");

            // The pending file is held open with FileShare.None, so the swap cannot succeed, yet
            // Init is expected to load the library already in place.
            using (File.Open("rofuplib64.dll.update", FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.True(new Updater().Init());

            Assert.Equal(File.ReadAllBytes(stub), File.ReadAllBytes("rofuplib64.dll"));
        }

        [Fact]
        public void InitFailsWithoutLibrary()
        {
            // The game folder holds no library file here.
            Assert.False(new Updater().Init());
        }

        [Fact]
        public void ReadsAndWritesGameConfig()
        {
            // With this file, a missing integer reads as 0 unless a default is passed, and a
            // missing string returns the given default, including null.
            File.WriteAllText("../../data/startup.cfg", "[graphics]\nfullscreen = 1\nwin_width = 1280\n[updater]\nlanguage = rus\n");
            Updater updater = StartBackend();

            Assert.Equal(1280, updater.GetGameIntOption("graphics", "win_width"));
            Assert.Equal(0, updater.GetGameIntOption("graphics", "win_height"));
            Assert.Equal(1, updater.GetGameIntOption("graphics", "fullscreen", 0));
            Assert.Equal(7, updater.GetGameIntOption("graphics", "or_enable", 7));
            Assert.Equal("rus", updater.GetGameStringOption_Safe("updater", "language", "eng"));
            Assert.Null(updater.GetGameStringOption_Safe("interface", "language", null));

            updater.SetGameIntOption("graphics", "win_width", 1920);
            updater.SetGameStringOption("interface", "language", "eng");
            updater.SaveGameConfig();
            Assert.Contains("win_width = 1920", File.ReadAllText("../../data/startup.cfg"));

            // This in-memory change is expected to be dropped when LoadGameConfig rereads the
            // saved file.
            updater.SetGameIntOption("graphics", "win_width", 640);
            updater.LoadGameConfig();
            Assert.Equal(1920, updater.GetGameIntOption("graphics", "win_width"));
            Assert.Equal("eng", updater.GetGameStringOption_Safe("interface", "language", null));
            Assert.Equal("rus", updater.GetGameStringOption_Safe("updater", "language", null));
        }

        [Fact]
        public void UpdateRunsToOk()
        {
            Updater updater = StartBackend();

            updater.StartUpdate();
            WaitForStage(updater, UpdateStage.IL2_UPDATE_OK);

            Assert.Equal(100, updater.GetProgress());
            Assert.NotEqual(0UL, updater.GetEstimatedSize());
            Assert.Equal(updater.GetEstimatedSize(), updater.GetDownloadedSize());
        }

        [Fact]
        public void RequestAbortStopsUpdate()
        {
            Updater updater = StartBackend();

            updater.StartUpdate();
            // The abort request sits between two StartUpdate calls, and the second start is still
            // expected to end in the aborted stage.
            updater.RequestAbort();
            updater.StartUpdate();
            WaitForStage(updater, UpdateStage.IL2_UPDATE_ABORT);
        }
    }
}
