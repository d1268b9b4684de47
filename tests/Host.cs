/*
 * Sets up the process-wide state that the converter reads: fresh application settings, an empty
 * patient store, and a default work-type and material catalogue. It also creates a unique
 * temporary root for each instance. Tests create a Host, write order XML built with Orders into
 * the root through WriteOrder, then call Convert. Dispose removes the root. Because the
 * constructor replaces static state, tests using Host must not run concurrently, which is why
 * parallel test execution is disabled for the assembly.
 */
using DentalConfig;
using DentalConfig.Utils;
using SylaNex.Base.WorkParameters.Model;
using SylaNex.Base.WorkParameters.Model.Materials;
using SylaNex.DataAccess.Model;
using SylaNex.DataAccess.Model.Treatment;
using SylaNex.Import.Common;

namespace SylaNex.Trios.Tests
{
    /// <summary>
    /// The host's part, as the example does it: fresh settings, one laboratory, the catalogue that the
    /// shipped mapping database maps to, and a lower-case temp folder for orders and dental projects.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        /// <summary>
        /// Resolved against AppContext.BaseDirectory rather than the current directory, so the file
        /// is found beside the test assembly. Converter falls back to it when no mapping file is
        /// given.
        /// </summary>
        public static readonly string MappingDBFileName = Path.Combine(AppContext.BaseDirectory, "ScanImport03-mapping.xml");

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens. Each Host therefore gets its own
        /// folder, and leftovers from another instance cannot clash.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "scanimport03-tests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Passed to every conversion; the practice lookup in Converter compares each practice's
        /// Laboratory against the laboratory it receives.
        /// </summary>
        public readonly Laboratory Lab = new Laboratory { LaboratoryId = 1 };
        public readonly LabModel LabModel = new LabModel();

        public Host()
        {
            // Replaced rather than modified, so settings changed by an earlier test do not carry
            // over.
            Config.ApplicationSettings = new ApplicationSettingsProviderBase();
            // Patients created by earlier conversions would otherwise still be in the shared store
            // when the next test converts.
            SylaNex.DataAccess.DAOFactory.PatientDAO.Patients.Clear();
            var zirconia = NewMaterial("Zirconia", "OxideCeramic");
            var lithiumDisilicate = NewMaterial("LithiumDisilicate", "GlassCeramic");
            var leucite = NewMaterial("Leucite", "GlassCeramic");
            var healthy = NewMaterial("Healthy", "Healthy");
            // A new instance is assigned before adding, so constructing Host repeatedly does not
            // pile up duplicate work types.
            WorkParamsInfo.Default = new WorkParamsInfo();
            // Crown accepts three materials, Pontic two, and Antagonist and HealthyTooth only
            // Healthy. The same Material instances are shared between work types.
            WorkParamsInfo.Default.WorkTypes.AddRange(new[]
            {
                NewWorkType("Crown", zirconia, lithiumDisilicate, leucite),
                NewWorkType("Pontic", zirconia, lithiumDisilicate),
                NewWorkType("Antagonist", healthy),
                NewWorkType("HealthyTooth", healthy),
            });
            Directory.CreateDirectory(Root);
        }

        /// <summary>
        /// Writes the order and, beside it, each named file with its name as content.
        /// </summary>
        public string WriteOrder(string relativePath, string orderXml, params string[] files)
        {
            string path = Path.Combine(Root, relativePath);
            // Creates any missing intermediate folders, for example "watch/case1" for
            // "watch/case1/order1.3ox".
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, orderXml);
            foreach (string file in files)
            {
                // Each companion file contains its own name, so tests can tell copies apart. Files
                // land in the order's folder and overwrite existing ones of the same name.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(path), file), file);
            }
            return path;
        }

        public Trios2DentalProjectConverter Converter(string projectFileName, string mappingDBFileName = null)
        {
            // The lookup returns the practices matching both the laboratory and the exact name,
            // and an empty list when none match.
            return new Trios2DentalProjectConverter(projectFileName, mappingDBFileName ?? MappingDBFileName,
                (lab, name) => LabModel.Practices.Where(p => p.Laboratory == lab && p.PracticeName == name).ToList(), false);
        }

        public Treatment Convert(Trios2DentalProjectConverter converter, out ImportStatus status, out string warnings)
        {
            // The converter takes these by ref, so they are reset to None and null first; the
            // results then reflect only this conversion.
            status = ImportStatus.None;
            warnings = null;
            return converter.Convert(LabModel, Lab, ref status, ref warnings, null);
        }

        public Treatment Convert(string projectFileName, out ImportStatus status, out string warnings)
        {
            return Convert(Converter(projectFileName), out status, out warnings);
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }

        static Material NewMaterial(string shortName, string materialClass)
        {
            // One name serves as short, display and full name, so the material matches whichever
            // of the three is looked up. The collection initializer adds the class to the existing
            // MaterialClasses list.
            return new Material { ShortName = shortName, DisplayName = shortName, FullName = shortName, MaterialClasses = { materialClass } };
        }

        static WorkType NewWorkType(string shortName, params Material[] materials)
        {
            var workType = new WorkType { ShortName = shortName, WorkName = shortName };
            foreach (var material in materials)
            {
                // Each definition points back to its work type, linking the work type and the
                // material in both directions.
                workType.UsedMaterials.Add(new WorkDefinition { WorkType = workType, Material = material });
            }
            return workType;
        }
    }

    /// <summary>
    /// Builds order files (.3ox) from their parts.
    /// </summary>
    internal static class Orders
    {
        /// <summary>
        /// Order header fields; the other constants and methods in Orders default to this value.
        /// </summary>
        public const string Info = "<ThreeShapeOrderNo>ord-1</ThreeShapeOrderNo><Patient_LastName>Doe</Patient_LastName><Patient_FirstName>Jane</Patient_FirstName>"
            + "<ClinicID>c-77</ClinicID><Comments>check the shade</Comments><LabOperator>Smile Dental</LabOperator><DeliveryDate>2026-12-20</DeliveryDate>";
        public const string PrepScans = "<ScanFile fileType=\"Preparation\" path=\"prep.dcm\" />";
        /// <summary>
        /// Built on PrepScans, so changing the preparation scan also changes this pair.
        /// </summary>
        public const string PrepAndAntagonistScans = PrepScans + "<ScanFile fileType=\"Antagonist\" path=\"antagonist.dcm\" />";

        /// <summary>
        /// For example, Tooth("t1", 11) gives &lt;TypeID typeID="t1" uNN="11" typeClass="Crown"
        /// /&gt;.
        /// </summary>
        public static string Tooth(string typeId, int uNN, string typeClass = "Crown")
        {
            return $"<TypeID typeID=\"{typeId}\" uNN=\"{uNN}\" typeClass=\"{typeClass}\" />";
        }

        /// <summary>
        /// The extra markup is appended after ScanFiles inside the same ModelElement.
        /// </summary>
        public static string Block(string teeth, string material, string scans = PrepScans, string extra = "")
        {
            return $"<ModelElement><TypeIDs>{teeth}</TypeIDs><Material>{material}</Material><ScanFiles>{scans}</ScanFiles>{extra}</ModelElement>";
        }

        /// <summary>
        /// Arguments are inserted without escaping, so callers must pass well-formed XML fragments.
        /// </summary>
        public static string Xml(string blocks, string info = Info, string additionalInfo = "", string attachments = "")
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<OrderExchangeMessage xmlns=\"http://schemas.3shape.com/3OX/OrderInterface/2011/01\" version=\"1.0\"><Command><AddOrderRequest><Order>"
                + "<OrderID>0b7c35d4-5d3e-4a55-9a8e-2f1f3c1f0a01</OrderID><InnerOrder><RestorationOrder>"
                + $"<OrderInfo>{info}</OrderInfo><AdditionalOrderInfo>{additionalInfo}</AdditionalOrderInfo><ModelElements>{blocks}</ModelElements>"
                + $"</RestorationOrder></InnerOrder><Attachments>{attachments}</Attachments></Order></AddOrderRequest></Command></OrderExchangeMessage>";
        }
    }
}
