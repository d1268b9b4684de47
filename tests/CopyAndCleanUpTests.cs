/*
 * Checks what the converter copies into a dental project folder after a conversion, and what
 * CleanUp removes. The first two tests convert an order and copy it into projects/dp1. They expect
 * scans and images renamed after the dental project, margin-line data under MarginImages, an
 * import log and the order file. A margin image that points outside the order folder must appear
 * in the error text and not be copied. The last test checks that CleanUp deletes an archive's
 * extracted folder but leaves the loose order, the archive and the archive's copy in place.
 */
using System.IO.Compression;
using DentalConfig;
using Xunit;
using static SylaNex.Trios.Tests.Orders;

namespace SylaNex.Trios.Tests
{
    public class CopyAndCleanUpTests
    {
        /// <summary>
        /// Points the order at a margin-line file that each test writes beside the order.
        /// </summary>
        const string MarginLines = "<AdditionalInfoItem key=\"AmplitudeImageData\" value=\"marginlines.xml\" />";
        /// <summary>
        /// An image attachment that the copy is expected to rename to the upper-jaw name with a
        /// .png extension.
        /// </summary>
        const string UpperJawImage = "<Attachment><Name>upperjawscan.png</Name><Path>upperjawscan.png</Path><FileType>image/png</FileType></Attachment>";

        [Fact]
        public void CopyTriosProjectFilesToDentalProject_CopiesTheOrdersFilesUnderTheDentalProjectsNames()
        {
            using var host = new Host();
            // The expected file list includes dp1.txt, and this test also sets the transformation
            // matrix setting.
            Config.ApplicationSettings.ScanImport03ScanDataTransformationMatrix = "ScanImport03-matrix.txt";
            // Each extra file is written with its own name as content. The assertions further down
            // use that content to tell which source became which target.
            string project = host.WriteOrder("watch/case1/order1.3ox", Xml(Block(Tooth("AnatomicCrown", 3), "Zirconia", PrepAndAntagonistScans), additionalInfo: MarginLines, attachments: UpperJawImage),
                "prep.stl", "antagonist.stl", "upperjawscan.png", "margin16.png");
            File.WriteAllText(Path.Combine(host.Root, "watch/case1/marginlines.xml"), "<MarginLineData><MarginLineInfo imageFile=\"margin16.png\" /></MarginLineData>");
            var converter = host.Converter(project);
            host.Convert(converter, out _, out _);
            string dentalProjectDir = Path.Combine(host.Root, "projects", "dp1");
            Directory.CreateDirectory(dentalProjectDir);

            converter.CopyTriosProjectFilesToDentalProject(Path.Combine(dentalProjectDir, "dp1.dentalproject"), out string error, out var files);

            Assert.Equal("", error);
            // The names are sorted ordinally, so upper-case "MarginImages" comes before the
            // lower-case names. The margin-line file is copied as marginLineImageData.xml, and the
            // order file keeps its own name.
            Assert.Equal(new[] { "MarginImages/margin16.png", "MarginImages/marginLineImageData.xml", "dp1-lowerjaw.stl", "dp1-upperjaw.png", "dp1-upperjaw.stl", "dp1.txt", "import.log", "order1.3ox" },
                Directory.GetFiles(dentalProjectDir, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(dentalProjectDir, f)).Order(StringComparer.Ordinal));
            // prep.stl becomes the upper-jaw scan and antagonist.stl becomes the lower-jaw scan.
            Assert.Equal("prep.stl", File.ReadAllText(Path.Combine(dentalProjectDir, "dp1-upperjaw.stl")));
            Assert.Equal("antagonist.stl", File.ReadAllText(Path.Combine(dentalProjectDir, "dp1-lowerjaw.stl")));
            Assert.Contains("Copying finished.", File.ReadAllText(Path.Combine(dentalProjectDir, "import.log")));
        }

        [Fact]
        public void CopyTriosProjectFilesToDentalProject_ReportsAMarginImageOutsideTheProjectFolderAsAFailedCopy()
        {
            using var host = new Host();
            string project = host.WriteOrder("watch/case1/order1.3ox", Xml(Block(Tooth("AnatomicCrown", 3), "Zirconia"), additionalInfo: MarginLines), "prep.stl", "margin16.png");
            host.WriteOrder("watch/outside.png", "outside");
            // The second entry climbs one folder up, out of the order folder.
            File.WriteAllText(Path.Combine(host.Root, "watch/case1/marginlines.xml"),
                "<MarginLineData><MarginLineInfo imageFile=\"margin16.png\" /><MarginLineInfo imageFile=\"../outside.png\" /></MarginLineData>");
            var converter = host.Converter(project);
            host.Convert(converter, out _, out _);
            string dentalProjectDir = Path.Combine(host.Root, "projects", "dp1");
            Directory.CreateDirectory(dentalProjectDir);

            converter.CopyTriosProjectFilesToDentalProject(Path.Combine(dentalProjectDir, "dp1.dentalproject"), out string error, out _);

            // The outside image is named in the error, while the image inside the order folder is
            // still copied.
            Assert.Contains("ScanImport03.MarginImageCopyFailed", error);
            Assert.Contains("outside.png", error);
            Assert.True(File.Exists(Path.Combine(dentalProjectDir, "MarginImages", "margin16.png")));
            Assert.False(File.Exists(Path.Combine(dentalProjectDir, "MarginImages", "outside.png")));
        }

        [Fact]
        public void CleanUp_DeletesTheExtractedCopyOfAnArchiveButNeverALooseProjectFolder()
        {
            using var host = new Host();
            string looseProject = host.WriteOrder("watch/case1/order1.3ox", Xml(Block(Tooth("AnatomicCrown", 3), "Zirconia")), "prep.stl", "prep.dcm");
            string archive = Path.Combine(host.Root, "order1.3oxz");
            // The archive is zipped from the same folder as the loose order, so both converters
            // read the same content.
            ZipFile.CreateFromDirectory(Path.GetDirectoryName(looseProject), archive);
            var archiveConverter = host.Converter(archive);
            // This flag asks for the archive itself to be copied into the dental project folder.
            // The final assertion expects it there.
            archiveConverter.ScanImport03CopyTriosProjectArchiveToDentalprojectDirectory = true;
            var looseConverter = host.Converter(looseProject);
            host.Convert(archiveConverter, out _, out _);
            host.Convert(looseConverter, out _, out _);
            string dentalProjectDir = Path.Combine(host.Root, "projects", "dp1");
            Directory.CreateDirectory(dentalProjectDir);
            archiveConverter.CopyTriosProjectFilesToDentalProject(Path.Combine(dentalProjectDir, "dp1.dentalproject"), out _, out _);
            // Copying alone leaves the extracted folder in place, and only CleanUp removes it.
            Assert.True(Directory.Exists(archiveConverter.TriosProjectDir));

            archiveConverter.CleanUp();
            looseConverter.CleanUp();

            Assert.False(Directory.Exists(archiveConverter.TriosProjectDir));
            // CleanUp on the loose converter leaves its order file in place, and the source
            // archive stays as well.
            Assert.True(File.Exists(looseProject));
            Assert.True(File.Exists(archive));
            Assert.True(File.Exists(Path.Combine(dentalProjectDir, "order1.3oxz")));
        }
    }
}
