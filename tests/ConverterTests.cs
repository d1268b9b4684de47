/*
 * Runs whole conversions and checks the treatment that results. The cases are a loose order folder
 * with two restoration blocks, a .3oxz archive unpacked to the temporary folder, and a model
 * order. The expected tooth lists give each tooth's number, work type, material and connector
 * flag. The lists also include the antagonist teeth that are added for the opposing jaw.
 */
using System.IO.Compression;
using SylaNex.Import.Common;
using SylaNex.Trios.Model.Trios;
using Xunit;
using static SylaNex.Trios.Tests.Orders;

namespace SylaNex.Trios.Tests
{
    public class ConverterTests
    {
        [Fact]
        public void Convert_LooseOrder_GivesTheTreatment()
        {
            using var host = new Host();
            // The first block is one crown. The second is a crown–pontic–crown bridge in
            // GlassCeramic whose links are Connectors.
            string project = host.WriteOrder("watch/case1/order1.3ox", Xml(
                Block(Tooth("AnatomicCrown", 3), "Zirconia", PrepAndAntagonistScans)
                + Block(Tooth("AnatomicCrown", 6) + Tooth("AnatomicPontic", 7, "Pontic") + Tooth("AnatomicCrown", 8), "GlassCeramic", PrepAndAntagonistScans, "<LinkTypeClass>Connector</LinkTypeClass>")),
                "prep.stl", "antagonist.stl");

            var treatment = host.Convert(project, out var status, out var warnings);

            Assert.Equal(ImportStatus.Success, status);
            // A clean conversion reports Success with an empty warning string.
            Assert.Equal("", warnings);
            // 16: the one mapped material; 12: the one glass ceramic of Pontic; 13, 11: the dialog's first of two
            Assert.Equal(new[]
            {
                "16 Crown Zirconia False", "13 Crown LithiumDisilicate True", "12 Pontic LithiumDisilicate True", "11 Crown LithiumDisilicate False",
                "46 Antagonist Healthy False", "43 Antagonist Healthy False", "42 Antagonist Healthy False", "41 Antagonist Healthy False",
            }, treatment.ToothList.Select(tw => $"{tw.ToothId} {tw.WorkTypeString} {tw.MaterialString} {tw.MesialConnector}"));
            // No practice existed, so the converter adds one. It is flagged for data completion
            // and tagged with the order's import id.
            Assert.Same(treatment.Practice, Assert.Single(host.LabModel.Practices));
            Assert.Equal("Smile Dental", treatment.Practice.PracticeName);
            Assert.True(treatment.Practice.IsDataCompletionRequired);
            Assert.Equal(new[] { "Trios_c-77" }, treatment.Practice.AllowedImportedIds);
            Assert.Equal(("Jane", "Doe"), (treatment.Patient.FirstName, treatment.Patient.LastName));
            Assert.Equal(new DateTime(2026, 12, 20), treatment.DueDate);
            Assert.Contains("check the shade", treatment.Notes);
            // The order id is stored with a Trios_ prefix.
            Assert.Equal("Trios_ord-1", treatment.ImportedOrderId);
            // The antagonist scans in both blocks lead to DigitalImpressionScan as the
            // AntagonistType parameter.
            Assert.Contains(treatment.TreatmentParameterList, p => p.ShortName == "AntagonistType" && p.ValueString == "DigitalImpressionScan");
        }

        [Fact]
        public void Convert_DirectArchive_ReadsTheExtractedOrderWithTheDirectSchema()
        {
            using var host = new Host();
            string orderDir = Path.GetDirectoryName(host.WriteOrder("order/order2.3ox", Xml(Block(Tooth("AnatomicCrown", 3), "Zirconia")), "prep.dcm"));
            string archive = Path.Combine(host.Root, "order2.3oxz");
            ZipFile.CreateFromDirectory(orderDir, archive);
            // The archive holds only a .dcm scan. Unlike the loose-folder schema test, this test
            // does not turn on ScanImport03Fallback2dcm, yet it expects the Direct schema.
            var converter = host.Converter(archive);

            var treatment = host.Convert(converter, out var status, out _);
            // The schema is read before CleanUp, which deletes the extracted files that the
            // detection looks at.
            var schema = converter.TriosProject.InnerOrder.RestorationOrder.DetectScanDataStorageSchema();
            converter.CleanUp();

            Assert.Equal(ImportStatus.Success, status);
            Assert.Equal("16 Crown Zirconia", string.Join(",", treatment.ToothList.Select(tw => $"{tw.ToothId} {tw.WorkTypeString} {tw.MaterialString}")));
            Assert.True(converter.IsDirectImport);
            // The project id is the archive's file name without its extension.
            Assert.Equal("order2", converter.TriosProjectId);
            // The project is read from a copy extracted under the temporary path, not from the
            // folder the archive was built from.
            Assert.StartsWith(Path.GetTempPath(), converter.TriosProjectFileName);
            Assert.NotEqual(orderDir, converter.TriosProjectDir);
            Assert.Equal(ScanDataStorageSchema.Direct, schema);
        }

        [Fact]
        public void Convert_ModelOrder_Gives16HealthyTeethForEachScannedJaw()
        {
            using var host = new Host();
            // The block has no tooth and no material, only an upper-jaw scan, and the StudyOrder
            // flag marks it as a model order.
            string project = host.WriteOrder("watch/case3/study3.3ox", Xml(
                Block("", "", "<ScanFile fileType=\"UpperJaw\" path=\"upper.dcm\" />"),
                additionalInfo: "<AdditionalInfoItem key=\"StudyOrder\" value=\"true\" />"), "upper.stl");

            var treatment = host.Convert(project, out var status, out _);

            Assert.Equal(ImportStatus.Success, status);
            // Range(11, 8) and Range(21, 8) give 11–18 and 21–28, the 16 upper teeth, each as
            // HealthyTooth in Healthy. There are no lower teeth because only the upper jaw was
            // scanned.
            Assert.Equal(Enumerable.Range(11, 8).Concat(Enumerable.Range(21, 8)).Select(n => n + " HealthyTooth Healthy"),
                treatment.ToothList.Select(tw => $"{tw.ToothId} {tw.WorkTypeString} {tw.MaterialString}"));
            Assert.Contains("ScanImport03.ModelOrderWarning", treatment.Notes);
        }
    }
}
