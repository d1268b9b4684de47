/*
 * Checks how the watcher factory validates folder and mode and how it caches watchers. Also checks
 * which files each watch mode reports. The Watch helper subscribes to ProjectArrived, starts the
 * watcher, waits for the expected file plus an extra interval, then stops. Parallel execution is
 * disabled because Host replaces shared static state and the factory is a single shared instance.
 */
using System.IO.Compression;
using DentalConfig;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SylaNex.Trios.Tests
{
    public class WatcherTests
    {
        [Fact]
        public void GetTriosSystemWatcher_RejectsRelativeFoldersAndModesThatAreNotOneKnownFlag_CreatesTheFolder_CachesPerModeAndFolder()
        {
            // The factory instance and its cache outlive the test, so a fresh GUID folder keeps
            // earlier entries from matching.
            var factory = TriosSystemWatcherFactory.Instance;
            string root = Path.Combine(Path.GetTempPath(), "scanimport03-tests", Guid.NewGuid().ToString("N"));
            string dir = Path.Combine(root, "watch");
            try
            {
                // A relative folder is rejected even with a valid mode.
                Assert.Throws<ArgumentException>(() => factory.GetTriosSystemWatcher("watch", ScanImport03ImportMode.ImportDocumentationFiles));
                // A combination of two flags is rejected, as are the two cast values below, which
                // are not one defined flag.
                Assert.Throws<ArgumentException>(() => factory.GetTriosSystemWatcher(dir, ScanImport03ImportMode.ImportDocumentationFiles | ScanImport03ImportMode.ImportDocumentationFilesInChunks));
                Assert.Throws<ArgumentException>(() => factory.GetTriosSystemWatcher(dir, (ScanImport03ImportMode)0));
                Assert.Throws<ArgumentException>(() => factory.GetTriosSystemWatcher(dir, (ScanImport03ImportMode)4));

                var direct = factory.GetTriosSystemWatcher(dir, ScanImport03ImportMode.ImportDocumentationFiles);
                // A valid call creates the folder when it is missing.
                Assert.True(Directory.Exists(dir));
                Assert.IsType<TriosDirectSystemWatcher>(direct);
                // The same instance comes back for a path that differs only in letter case, so the
                // cache compares folders case-insensitively.
                Assert.Same(direct, factory.GetTriosSystemWatcher(Path.Combine(root, "WATCH"), ScanImport03ImportMode.ImportDocumentationFiles));
                // Another mode on the same folder yields a different watcher type, so the mode is
                // part of the cache key.
                Assert.IsType<TriosSystemWatcher>(factory.GetTriosSystemWatcher(dir, ScanImport03ImportMode.ImportDocumentationFilesInChunks));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void ChunksMode_ReportsEachLooseProjectInASubfolderOnce()
        {
            using var host = new Host();
            // The order sits in a subfolder with one companion file; the reported name is the .3ox
            // file itself.
            string project = host.WriteOrder("watch/case1/order1.3ox", "<order />", "prep.stl");

            var arrived = Watch(Path.Combine(host.Root, "watch"), ScanImport03ImportMode.ImportDocumentationFilesInChunks, project);

            // A single entry shows the project was not reported again during the extra wait.
            Assert.Equal(new[] { project }, arrived);
        }

        [Fact]
        public void DirectMode_ReportsOnlyCompleteArchivesInTheTopFolder()
        {
            using var host = new Host();
            string watchDir = Path.Combine(host.Root, "watch");
            string orderDir = Path.GetDirectoryName(host.WriteOrder("order/order2.3ox", "<order />"));
            string archive = Path.Combine(watchDir, "order2.3oxz");
            Directory.CreateDirectory(Path.Combine(watchDir, "sub"));
            ZipFile.CreateFromDirectory(orderDir, archive);
            // A valid archive in a subfolder and a .3oxz that is not a zip must both be ignored.
            ZipFile.CreateFromDirectory(orderDir, Path.Combine(watchDir, "sub", "nested.3oxz"));
            host.WriteOrder("watch/broken.3oxz", "not a zip");

            var arrived = Watch(watchDir, ScanImport03ImportMode.ImportDocumentationFiles, archive);

            Assert.Equal(new[] { archive }, arrived);
        }

        /// <summary>
        /// Starts the plug-in's watcher for the folder, waits for the expected file and one more
        /// pulse, and gives every file reported.
        /// </summary>
        static List<string> Watch(string watchDir, ScanImport03ImportMode mode, string expected)
        {
            // Locked in the handler because events may be raised on another thread.
            var arrived = new List<string>();
            using var expectedArrived = new ManualResetEventSlim();
            var watcher = TriosSystemWatcherFactory.Instance.GetTriosSystemWatcher(watchDir, mode);
            watcher.ProjectArrived += (sender, e) =>
            {
                lock (arrived)
                {
                    arrived.Add(e.ProjectFileName);
                }
                if (e.ProjectFileName == expected)
                {
                    expectedArrived.Set();
                }
            };
            watcher.Start();
            // Fails the test if the expected file is not reported within ten seconds.
            Assert.True(expectedArrived.Wait(TimeSpan.FromSeconds(10)));
            // Leaves time for one more pulse, so that duplicate or unwanted reports end up in the
            // list.
            Thread.Sleep(1500);
            watcher.Stop();
            return arrived;
        }
    }
}
