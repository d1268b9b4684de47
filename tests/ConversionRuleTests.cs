/*
 * Checks the rules the converter applies while turning a Trios order into a treatment. Missing XML
 * links or a missing or corrupt mapping database give null with status Error. Materials come from
 * a saved preference, a fallback or the dialog, and the dialog case throws during auto-import.
 * Unresolved teeth are skipped or given defaults, with status Warning. Practice, patient and
 * delivery date are matched or kept in the notes. Each test writes an order through Host, converts
 * it, and reads the status and the warning text.
 */
using System.Text.RegularExpressions;
using SylaNex.DataAccess.Model;
using SylaNex.Import.Common;
using SylaNex.Import.Common.Model.Preferences;
using SylaNex.Trios.MaterialResolution;
using Xunit;
using static SylaNex.Trios.Tests.Orders;

namespace SylaNex.Trios.Tests
{
    public class ConversionRuleTests
    {
        /// <summary>
        /// A valid one-crown Zirconia block, shared by the tests that need only a convertible
        /// order.
        /// </summary>
        static readonly string Crown16 = Block(Tooth("AnatomicCrown", 3), "Zirconia");

        /// <summary>
        /// Each row cuts one element out of the order XML with a regex. The warning must then name
        /// that element, preceded by a quote. The AddOrderRequest row expects the text
        /// "AddOrderRequest or UpdateOrderRequest", so the message names both request kinds.
        /// </summary>
        [Theory]
        [InlineData("<Command>.*</Command>", "Command")]
        [InlineData("<AddOrderRequest>.*</AddOrderRequest>", "AddOrderRequest or UpdateOrderRequest")]
        [InlineData("<Order>.*</Order>", "Order")]
        [InlineData("<InnerOrder>.*</InnerOrder>", "InnerOrder")]
        [InlineData("<RestorationOrder>.*</RestorationOrder>", "RestorationOrder")]
        [InlineData("<OrderInfo>.*</OrderInfo>", "OrderInfo")]
        public void Convert_OrderMissingALink_GivesNullAndError(string missing, string link)
        {
            using var host = new Host();
            string project = host.WriteOrder("watch/case1/order1.3ox", Regex.Replace(Xml(Crown16), missing, ""), "prep.stl");

            var treatment = host.Convert(project, out var status, out var warnings);

            Assert.Null(treatment);
            Assert.Equal(ImportStatus.Error, status);
            Assert.Contains("ScanImport03.TriosProjectValidationError", warnings);
            Assert.Contains($"'{link}", warnings);
        }

        [Fact]
        public void Convert_WithAMissingOrCorruptMappingDatabase_GivesNullAndError()
        {
            using var host = new Host();
            string project = host.WriteOrder("watch/case1/order1.3ox", Xml(Crown16), "prep.stl");
            // An unclosed root element, so the mapping file exists but cannot be parsed.
            string corrupt = host.WriteOrder("mapping.xml", "<ScanImport03Mapping><RecoTypeMappings>");

            // Converter's second argument is the mapping database path. A path with no file gives
            // TriosMappingDBFileNotFound, while the unparsable file below gives
            // TriosMappingDBFileCorrupt.
            Assert.Null(host.Convert(host.Converter(project, Path.Combine(host.Root, "missing.xml")), out var status, out var warnings));
            Assert.Equal(ImportStatus.Error, status);
            Assert.Contains("ScanImport03.TriosMappingDBFileNotFound", warnings);

            Assert.Null(host.Convert(host.Converter(project, corrupt), out status, out warnings));
            Assert.Equal(ImportStatus.Error, status);
            Assert.Contains("ScanImport03.TriosMappingDBFileCorrupt", warnings);
        }

        [Fact]
        public void Convert_UsesASavedMaterialPreferenceOverTheDialog()
        {
            using var host = new Host();
            // an unmapped scanner material: every material of Crown is a candidate, the dialog would keep Zirconia
            MaterialPreferenceCacheManager.For<TriosImportSettings>.Instance.GetForWorkParamsInfo(null)
                .AddOrUpdateMaterialPreference("PressCeramic", "Press ceramic", null, "Leucite", "Leucite", null, null);
            // The scanner material PressCeramic matches the preference saved above, which names
            // Leucite.
            string project = host.WriteOrder("watch/case1/order1.3ox", Xml(Block(Tooth("AnatomicCrown", 3), "PressCeramic")), "prep.stl");

            var treatment = host.Convert(project, out _, out _);

            Assert.Equal("Leucite", Assert.Single(treatment.ToothList).MaterialString);
        }

        [Fact]
        public void Convert_AutoImportThatNeedsTheMaterialDialog_Throws()
        {
            using var host = new Host();
            // GlassCeramic on a crown has more than one candidate material, so resolving it needs
            // the material dialog.
            string project = host.WriteOrder("watch/case1/order1.3ox", Xml(Block(Tooth("AnatomicCrown", 3), "GlassCeramic")), "prep.stl");
            var converter = host.Converter(project);
            // In auto-import the dialog cannot be shown, so the conversion throws instead of
            // returning a status.
            converter.IsAutoImport = true;

            Assert.Throws<TriosImportNonUniqueMaterialException>(() => host.Convert(converter, out _, out _));
        }

        [Fact]
        public void Convert_UnresolvedTeeth_SkipOrFallBackWithWarnings()
        {
            using var host = new Host();
            // The first block's Inlay type has no mapping, so that tooth (26) is skipped. The
            // second block has an empty material, so each of its teeth needs a fallback.
            string project = host.WriteOrder("watch/case1/order1.3ox", Xml(
                Block(Tooth("Inlay", 14, "Inlay"), "Zirconia")
                + Block(Tooth("AnatomicPontic", 7, "Pontic") + Tooth("AnatomicCrown", 8), "")), "prep.stl");

            var treatment = host.Convert(project, out var status, out var warnings);

            // Skipped and defaulted teeth lower the status to Warning, not Error, because a
            // treatment is still produced.
            Assert.Equal(ImportStatus.Warning, status);
            Assert.Contains("ScanImport03.ReconstructionTypeMappingMissing: Inlay", warnings);
            Assert.Contains("ScanImport03.ToothSkipped: 26", warnings);
            Assert.Contains("ScanImport03.MaterialMissingUsingDefault: 11", warnings);
            // 12: the material fallback of its type id; 11: the default material
            Assert.Equal(new[] { "12 Pontic LithiumDisilicate", "11 Crown Zirconia" },
                treatment.ToothList.Select(tw => $"{tw.ToothId} {tw.WorkTypeString} {tw.MaterialString}"));
        }

        [Fact]
        public void Convert_FindsThePracticeByImportIdElseAsksOrFails()
        {
            using var host = new Host();
            string project = host.WriteOrder("watch/case1/order1.3ox", Xml(Crown16), "prep.stl");
            // Both practices share the order's practice name, and neither carries the order's
            // import id Trios_c-77, so the name lookup finds two matches.
            var other = AddPractice(host, "Smile Dental", "Trios_c-1");
            var second = AddPractice(host, "Smile Dental", null);

            // Two name matches with no way to ask throw TriosImportNonUniquePracticeException.
            Assert.Throws<TriosImportNonUniquePracticeException>(() => host.Convert(project, out _, out _));

            var converter = host.Converter(project);
            // The delegate picks the second practice. The converter then gives that practice the
            // order's import id, building the list from null.
            converter.QueueForPracticeDelegate = (lab, labModel, name) => second;
            Assert.Same(second, host.Convert(converter, out _, out _).Practice);
            Assert.Equal(new[] { "Trios_c-77" }, second.AllowedImportedIds);

            // now found by its import id, without asking
            Assert.Same(second, host.Convert(project, out _, out _).Practice);
            // No practice was added by the three conversions, and the import id went only to the
            // chosen practice.
            Assert.Equal(2, host.LabModel.Practices.Count);
            Assert.Equal(new[] { "Trios_c-1" }, other.AllowedImportedIds);
        }

        [Fact]
        public void Convert_WhenThePracticeLookupGivesNull_IsAborted()
        {
            using var host = new Host();
            var converter = host.Converter(host.WriteOrder("watch/case1/order1.3ox", Xml(Crown16), "prep.stl"));
            // A lookup that finds no practice aborts the conversion: the result is null and the
            // status is Aborted, not Error.
            converter.PracticeByNameLookup = (lab, name) => null;

            Assert.Null(host.Convert(converter, out var status, out _));
            Assert.Equal(ImportStatus.Aborted, status);
        }

        [Fact]
        public void Convert_ReusesAPatientOnlyOnExactlyOneMatch()
        {
            using var host = new Host();
            string project = host.WriteOrder("watch/case1/order1.3ox", Xml(Crown16), "prep.stl");
            var practice = AddPractice(host, "Smile Dental", "Trios_c-77");
            var patients = SylaNex.DataAccess.DAOFactory.PatientDAO.Patients;
            // The name differs only in case from the order's Jane Doe, so the match is
            // case-insensitive.
            patients.Add(new Patient { FirstName = "JANE", LastName = "doe", Practice = practice });

            Assert.Same(patients[0], host.Convert(project, out _, out _).Patient);

            // A second match makes the lookup ambiguous, so the converter returns a new patient
            // that is not one of the listed ones.
            patients.Add(new Patient { FirstName = "Jane", LastName = "Doe", Practice = practice });
            var patient = host.Convert(project, out _, out _).Patient;
            Assert.DoesNotContain(patient, patients);
            Assert.Equal(("Jane", "Doe"), (patient.FirstName, patient.LastName));
        }

        [Fact]
        public void Convert_KeepsAnUnparsableDeliveryDateInTheNotes()
        {
            using var host = new Host();
            // The delivery date is replaced with text that cannot be parsed as a date.
            string project = host.WriteOrder("watch/case1/order1.3ox", Xml(Crown16, Info.Replace("2026-12-20", "next friday")), "prep.stl");

            var treatment = host.Convert(project, out _, out _);

            // The due date stays unset, and the raw text goes into the notes under the DueDate
            // label, on the line after it.
            Assert.Null(treatment.DueDate);
            Assert.Contains("ScanImport03.Notes.DueDate:" + Environment.NewLine + "next friday", treatment.Notes);
        }

        /// <summary>
        /// A null import id leaves AllowedImportedIds null, which is the case where the converter
        /// has to create the list itself.
        /// </summary>
        static Practice AddPractice(Host host, string name, string importedId)
        {
            var practice = new Practice { PracticeName = name, AllowedImportedIds = importedId == null ? null : new List<string> { importedId } };
            host.LabModel.AddPractice(host.Lab, practice, out _);
            return practice;
        }
    }
}
