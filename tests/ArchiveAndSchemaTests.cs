/*
 * Checks how a Trios order's scan files are found and how .3oxz archives are unpacked. The first
 * test builds one order folder and adds files one by one, expecting the detected storage schema
 * and the source-to-target file mapping to change with each file. The other three tests pass
 * archives to the converter. They expect a null treatment and a named warning when the archive is
 * not a zip, holds more than one project file, or keeps its project in a subfolder, and a
 * treatment once the matching setting allows the last two cases.
 */
using System.IO.Compression;
using DentalConfig;
using SylaNex.Import.Common;
using SylaNex.Trios.Model.Trios;
using Xunit;
using static SylaNex.Trios.Tests.Orders;

namespace SylaNex.Trios.Tests
{
    public class ArchiveAndSchemaTests
    {
        [Fact]
        public void ScanFiles_TheFirstSchemaWhoseFilesAllExistGivesTheTargetNames()
        {
            using var host = new Host();
            // The order folder holds only prep.dcm, so the schema checks below begin with no file
            // that any schema other than the .dcm fallback could use.
            string project = host.WriteOrder("watch/case1/order1.3ox", Xml(Block(Tooth("AnatomicCrown", 3), "Zirconia")), "prep.dcm");
            var message = OrderExchangeMessage.Load(project);
            // The schema and mapping calls below run on the validated order after Setup has been
            // given the project path.
            var order = message.Validate().Order;
            message.Setup(order, project);
            var restorationOrder = order.InnerOrder.RestorationOrder;
            string dir = Path.GetDirectoryName(project);

            // With only a .dcm file and the fallback setting off, no schema applies and the
            // mapping for dental project dp1 comes back empty.
            Assert.Equal(ScanDataStorageSchema.Unknown, restorationOrder.DetectScanDataStorageSchema());
            Assert.Empty(restorationOrder.GetTriosScanFiles2DentalProjectMapping("dp1"));
            // With the .dcm fallback on, the same folder matches Direct, and prep.dcm maps to the
            // dental project's upper-jaw name, dp1-upperjaw.dcm.
            Config.ApplicationSettings.ScanImport03Fallback2dcm = true;
            Assert.Equal(ScanDataStorageSchema.Direct, restorationOrder.DetectScanDataStorageSchema());
            Assert.Equal("dp1-upperjaw.dcm", restorationOrder.GetTriosScanFiles2DentalProjectMapping("dp1")[Path.Combine(dir, "prep.dcm")]);
            // Once the raw preparation scan sits beside the order, Ag is detected even though the
            // Direct files are still there.
            File.WriteAllText(Path.Combine(dir, "Raw preparation scan.stl"), "");
            Assert.Equal(ScanDataStorageSchema.Ag, restorationOrder.DetectScanDataStorageSchema());
            // The mapping keys are lower case: the file written as "Raw preparation scan.stl" is
            // looked up as "raw preparation scan.stl", and the target becomes an .stl.
            Assert.Equal("dp1-upperjaw.stl", restorationOrder.GetTriosScanFiles2DentalProjectMapping("dp1")[Path.Combine(dir, "raw preparation scan.stl")]);
            // A copy under Scans\Misc makes DentalManager win over Ag, and prep.stl then wins over
            // all of them. Across the test the schemas are therefore preferred in the order
            // ChangedExtension, DentalManager, Ag, Direct.
            File.WriteAllText(Path.Combine(dir, "Scans\\Misc\\Raw preparation scan.stl"), "");
            Assert.Equal(ScanDataStorageSchema.DentalManager, restorationOrder.DetectScanDataStorageSchema());
            Assert.Equal("dp1-upperjaw.stl", restorationOrder.GetTriosScanFiles2DentalProjectMapping("dp1")[Path.Combine(dir, "scans\\misc\\raw preparation scan.stl")]);
            File.WriteAllText(Path.Combine(dir, "prep.stl"), "");
            Assert.Equal(ScanDataStorageSchema.ChangedExtension, restorationOrder.DetectScanDataStorageSchema());
            Assert.Equal("dp1-upperjaw.stl", restorationOrder.GetTriosScanFiles2DentalProjectMapping("dp1")[Path.Combine(dir, "prep.stl")]);
        }

        [Fact]
        public void Convert_ArchiveThatIsNotAZip_GivesNullAndError()
        {
            using var host = new Host();
            string archive = host.WriteOrder("order1.3oxz", "not a zip");

            // Bytes that are not a zip make the conversion give null with status Error and a
            // BadArchive warning.
            Assert.Null(host.Convert(archive, out var status, out var warnings));
            Assert.Equal(ImportStatus.Error, status);
            Assert.Contains("BadArchive", warnings);
        }

        [Fact]
        public void Convert_ArchiveWithSeveralProjects_TakesTheFirstOnlyWhenAllowed()
        {
            using var host = new Host();
            string orderXml = Xml(Block(Tooth("AnatomicCrown", 3), "Zirconia"));
            // b.3ox is written first, yet the accepted run below expects a.3ox. "First" is
            // therefore not the order in which the files were written.
            host.WriteOrder("order/b.3ox", orderXml);
            string orderDir = Path.GetDirectoryName(host.WriteOrder("order/a.3ox", orderXml, "prep.dcm"));
            string archive = Path.Combine(host.Root, "order1.3oxz");
            // Both .3ox files sit in the zip's root, so the archive's project file is not unique.
            ZipFile.CreateFromDirectory(orderDir, archive);

            var refused = host.Converter(archive);
            Assert.Null(host.Convert(refused, out _, out var warnings));
            // CleanUp after a refused import removes the extracted folder but leaves the source
            // archive in place.
            refused.CleanUp();
            Assert.Contains("ScanImport03.NonUniqueProjectFile", warnings);
            Assert.False(Directory.Exists(refused.TriosProjectDir));
            Assert.True(File.Exists(archive));

            // With this setting on, the same archive converts and the chosen project file is
            // a.3ox.
            Config.ApplicationSettings.ScanImport03For3OXZAcceptFirst3OX = true;
            var accepted = host.Converter(archive);
            Assert.NotNull(host.Convert(accepted, out _, out _));
            accepted.CleanUp();
            Assert.Equal("a.3ox", Path.GetFileName(accepted.TriosProjectFileName));
        }

        [Fact]
        public void Convert_ArchiveWithTheProjectInASubfolder_SearchesThereOnlyWhenAllowed()
        {
            using var host = new Host();
            // The project file and its scan sit one folder down, so the zip made from "order"
            // holds them under sub/.
            host.WriteOrder("order/sub/inner.3ox", Xml(Block(Tooth("AnatomicCrown", 3), "Zirconia")), "prep.dcm");
            string archive = Path.Combine(host.Root, "order1.3oxz");
            ZipFile.CreateFromDirectory(Path.Combine(host.Root, "order"), archive);

            var refused = host.Converter(archive);
            // Without the subfolder setting, the root of the extracted archive has no .3ox and the
            // warning is 3OXFileNotFound.
            Assert.Null(host.Convert(refused, out _, out var warnings));
            refused.CleanUp();
            Assert.Contains("ScanImport03.3OXFileNotFound", warnings);
            Assert.True(File.Exists(archive));

            Config.ApplicationSettings.ScanImport03For3OXZSearch3OXInsideSubfolders = true;
            var searched = host.Converter(archive);
            var treatment = host.Convert(searched, out _, out _);
            // TriosProjectDir still reads after CleanUp. It names the subfolder where the project
            // file was found.
            searched.CleanUp();
            Assert.Equal("16", Assert.Single(treatment.ToothList).ToothId);
            Assert.Equal("sub", Path.GetFileName(searched.TriosProjectDir));
        }
    }
}
