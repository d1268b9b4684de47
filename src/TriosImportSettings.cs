using DentalConfig;
using SylaNex.BE;
using SylaNex.DentalObjects;
using SylaNex.Import.Common;
using SylaNex.Import.Common.DataAdapter;
using solverenScanManager;
using log4net;
using System.Transactions;

namespace SylaNex.Trios
{
    /// <summary>
    /// Static settings for import "03". The private constructor keeps the type from being
    /// instantiated.
    /// </summary>
    public class TriosImportSettings : IImportSettings
    {
        private TriosImportSettings()
        {
        }

        /// <summary>
        /// describes the import type value
        /// </summary>
        public static string ImportId { get { return "03"; } }

        /// <summary>
        /// enforce that the material filter that is used for mesh datasets is always the default mesh import material filter
        /// </summary>
        public static bool ForceUseDefaultMaterialFilter { get { return Config.ApplicationSettings.ScanImport03ForceUseDefaultMaterialFilter; } }

        /// <summary>
        /// This import never treats its materials as abutment materials.
        /// </summary>
        public static bool IsAbutmentMaterialImport
        {
            get
            {
                return false;
            }
        }
    }
}
