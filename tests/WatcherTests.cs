using DentalConfig;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SylaNex.Trios.Tests
{
    public class TriosSystemWatcherFactoryTests
    {
        [Fact]
        public void GetTriosSystemWatcher_RejectsRelativeFoldersAndModesThatAreNotOneKnownFlag_CreatesTheFolder_CachesPerModeAndFolder()
        {
            var factory = TriosSystemWatcherFactory.Instance;
            string root = Path.Combine(Path.GetTempPath(), "scanimport03-tests", Guid.NewGuid().ToString("N"));
            string dir = Path.Combine(root, "watch");
            try
            {
                Assert.Throws<ArgumentException>(() => factory.GetTriosSystemWatcher("watch", ScanImport03ImportMode.ImportDocumentationFiles));
                Assert.Throws<ArgumentException>(() => factory.GetTriosSystemWatcher(dir, ScanImport03ImportMode.ImportDocumentationFiles | ScanImport03ImportMode.ImportDocumentationFilesInChunks));
                Assert.Throws<ArgumentException>(() => factory.GetTriosSystemWatcher(dir, (ScanImport03ImportMode)0));
                Assert.Throws<ArgumentException>(() => factory.GetTriosSystemWatcher(dir, (ScanImport03ImportMode)4));

                var direct = factory.GetTriosSystemWatcher(dir, ScanImport03ImportMode.ImportDocumentationFiles);
                Assert.True(Directory.Exists(dir));
                Assert.IsType<TriosDirectSystemWatcher>(direct);
                Assert.Same(direct, factory.GetTriosSystemWatcher(Path.Combine(root, "WATCH"), ScanImport03ImportMode.ImportDocumentationFiles));
                Assert.IsType<TriosSystemWatcher>(factory.GetTriosSystemWatcher(dir, ScanImport03ImportMode.ImportDocumentationFilesInChunks));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
