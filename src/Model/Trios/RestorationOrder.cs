/*
 * Holds one deserialized restoration order: tooth work blocks that carry the teeth and their scan
 * files, plus free key/value info items. DetectScanDataStorageSchema checks which file naming
 * schema matches files that really exist next to the project file.
 * GetTriosScanFiles2DentalProjectMapping then uses that schema to map each distinct scan file's
 * full path to a file name for a dental project. ProjectFileName is not read from XML, so a caller
 * must set it before any file check or mapping, since every path is built from ProjectDir. Jaw
 * queries go through Teeth, which also sets each tooth's back-reference to its block.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.IO;
using solverenScanManager;
using SylaNex.BE;
using solverenGui;
using DentalConfig;
using System.Linq;

namespace SylaNex.Trios.Model.Trios
{
    public class RestorationOrder
    {
        public OrderInfo OrderInfo { get; set; }

        [XmlArray("AdditionalOrderInfo")]
        [XmlArrayItem("AdditionalInfoItem")]
        public List<AdditionalInfoItem> AdditionalInfos { get; set; }

        /// <summary>
        /// all teeth partitioned by their material
        /// </summary>
        [XmlArray("ModelElements")]
        [XmlArrayItem("ModelElement")]
        public List<ToothWorkBlock> ToothWorkBlocks { get; set; }

        /// <summary>
        /// Set by the caller after deserialization; ProjectDir and every File.Exists check in this
        /// class derive from it.
        /// </summary>
        [XmlIgnore]
        public string ProjectFileName { get; set; }

        [XmlIgnore]
        public string ProjectDir
        {
            // Null while ProjectFileName is unset; otherwise the folder part, e.g.
            // "C:\orders\a\order.xml" gives "C:\orders\a".
            get
            {
                if (ProjectFileName == null)
                    return null;
                else return Path.GetDirectoryName(ProjectFileName);
            }
        }

        /// <summary>
        /// if not specified all supported Schemata will be tried
        /// </summary>
        public ScanDataStorageSchema? EnforcedScanDataStorageSchema { get; set; }

        #region HelperMethods

        /// <summary>
        /// Collapses entries across all blocks through ScanFile.Equals, which compares only parsed
        /// ScanType and FileName, so the same file listed in two blocks appears once. The first
        /// instance seen is kept, along with its ToothBlock. Returns an empty list when there are
        /// no blocks.
        /// </summary>
        public List<ScanFile> GetDistinctScanFiles()
        {
            HashSet<ScanFile> scanFiles = new HashSet<ScanFile>();
            if (ToothWorkBlocks == null || ToothWorkBlocks.Count == 0)
            {
                return scanFiles.ToList();
            }

            foreach (ToothWorkBlock tb in this.ToothWorkBlocks)
            {
                foreach (ScanFile sf in tb.ScanFiles)
                {
                    if (!scanFiles.Contains(sf))
                    {
                        scanFiles.Add(sf);
                    }
                }
            }
            return scanFiles.ToList();
        }

        public bool ContainsScanFileForScanType(ScanType scanType)
        {
            return (GetDistinctScanFiles().Any(sf => sf.ScanType == scanType));
        }

        /// <summary>
        /// Keys are lowercased full paths of the schema-specific files; values are
        /// dentalProjectName plus a jaw suffix, a type suffix and the schema file's extension.
        /// Example: name "P1", a Preparation scan "prep.dcm" in an upper-jaw block,
        /// ChangedExtension schema gives "&lt;dir&gt;\prep.stl" mapped to "P1-upperjaw.stl". A
        /// second OcclusionBite scan gets "-biteregister2". Returns empty when there are no blocks
        /// or no schema matches.
        /// </summary>
        public Dictionary<string, string> GetTriosScanFiles2DentalProjectMapping(string dentalProjectName)
        {
            var mapping = new Dictionary<string, string>();

            if (ToothWorkBlocks == null || ToothWorkBlocks.Count == 0)
            {
                return mapping;
            }

            string dirName = ProjectDir;
            List<ScanFile> distinctScanFiles = this.GetDistinctScanFiles();

            // Detection runs first because a detected schema guarantees that every distinct file
            // has a non-null schema name that exists on disk, so the name lookups below can use it
            // directly.
            var storageSchema = DetectScanDataStorageSchema();
            if (storageSchema == ScanDataStorageSchema.Unknown)
                return mapping;

            int biteCount = 0;

            foreach (ScanFile sf in distinctScanFiles)
            {
                var jaw = "";
                switch (sf.ScanType)
                {
                    // Preparation and AbutmentAlignment scans take their block's jaw. Antagonist
                    // takes the opposite jaw. ToothBlock must therefore be set for these three
                    // types. A block with no teeth has IsUpper false, so its preparation is
                    // labelled "-lowerjaw".
                    case ScanType.Preparation:
                    case ScanType.AbutmentAlignment:
                        if (sf.ToothBlock.IsUpper)
                        {
                            jaw = "-upperjaw";
                        }
                        else
                        {
                            jaw = "-lowerjaw";
                        }
                        break;
                    case ScanType.Antagonist:
                        if (sf.ToothBlock.IsUpper)
                        {
                            jaw = "-lowerjaw";
                        }
                        else
                        {
                            jaw = "-upperjaw";
                        }
                        break;
                    case ScanType.UpperJaw:
                        jaw = "-upperjaw";
                        break;
                    case ScanType.LowerJaw:
                        jaw = "-lowerjaw";
                        break;
                }

                // Other scan types get no type suffix. Combined with the jaw suffix this gives
                // names such as "P1-upperjaw-marker.stl" or "P1-situ.stl".
                string type = "";
                switch (sf.ScanType)
                {
                    case ScanType.GenericPrePrep:
                        type = "-situ";
                        break;
                    case ScanType.AbutmentAlignment:
                        type = "-marker";
                        break;
                    case ScanType.OcclusionBite:
                        type = "-biteregister";
                        // Counts bites in the order the distinct list is enumerated. The first
                        // bite keeps the plain suffix and later ones get their number appended.
                        biteCount++;
                        if (biteCount > 1)
                        {
                            type = type + biteCount;
                        }
                        break;
                    default:
                        type = "";
                        break;
                }

                string dentalProjectFileName = System.IO.Path.GetExtension(sf.GetSchemaSpecificFileName(storageSchema));

                dentalProjectFileName = string.Format("{0}{1}{2}{3}", dentalProjectName, jaw, type, dentalProjectFileName);
                var fileName = Path.Combine(dirName, sf.GetSchemaSpecificFileName(storageSchema)).ToLowerInvariant();
                // If two entries resolve to the same lowercased path, only the first mapping is
                // kept.
                if (!mapping.ContainsKey(fileName))
                {
                    mapping.Add(fileName, dentalProjectFileName);
                }
            }

            return mapping;
        }

        /// <summary>
        /// An enforced schema is only verified: if its files are missing the result is Unknown, and
        /// other schemas are not tried. Otherwise the first match wins, in the order
        /// ChangedExtension, DentalManager, Ag, then Direct only when the ScanImport03Fallback2dcm
        /// setting is on. With no scan files every check passes, so ChangedExtension is chosen.
        /// </summary>
        public ScanDataStorageSchema DetectScanDataStorageSchema()
        {
            if (EnforcedScanDataStorageSchema != null)
            {
                switch (EnforcedScanDataStorageSchema)
                {
                    case ScanDataStorageSchema.Direct:
                        if (!IsDcm())
                            return ScanDataStorageSchema.Unknown;
                        return ScanDataStorageSchema.Direct;
                    case ScanDataStorageSchema.ChangedExtension:
                        if (!IsExtensionChanged())
                            return ScanDataStorageSchema.Unknown;

                        return ScanDataStorageSchema.ChangedExtension;
                    case ScanDataStorageSchema.Ag:
                        if (!IsAGFormat())
                            return ScanDataStorageSchema.Unknown;
                        return ScanDataStorageSchema.Ag;
                    case ScanDataStorageSchema.DentalManager:
                        if (!IsDentalManagerFormat())
                            return ScanDataStorageSchema.Unknown;
                        return ScanDataStorageSchema.DentalManager;
                    default:
                        return ScanDataStorageSchema.Unknown;
                }
            }

            ScanDataStorageSchema scanSchema = ScanDataStorageSchema.Unknown;

            if (IsExtensionChanged())
            {
                scanSchema = ScanDataStorageSchema.ChangedExtension;
            }
            else if (IsDentalManagerFormat())
            {
                scanSchema = ScanDataStorageSchema.DentalManager;
            }
            else if (IsAGFormat())
            {
                scanSchema = ScanDataStorageSchema.Ag;
            }
            else if (Config.ApplicationSettings.ScanImport03Fallback2dcm && IsDcm())
            {
                scanSchema = ScanDataStorageSchema.Direct;
            }


            return scanSchema;
        }

        /// <summary>
        /// True only if every distinct scan file exists under ProjectDir by its stored FileName.
        /// </summary>
        private bool IsDcm()
        {
            foreach (ScanFile file in GetDistinctScanFiles())
            {
                if (!File.Exists(Path.Combine(ProjectDir, file.FileName)))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// A null name fails the check. This covers a null FileName, because Path.ChangeExtension
        /// returns null for null input.
        /// </summary>
        private bool IsExtensionChanged()
        {
            foreach (ScanFile file in GetDistinctScanFiles())
            {
                string f = file.GetSchemaSpecificFileName(ScanDataStorageSchema.ChangedExtension);
                if (f == null)
                    return false;

                if (!File.Exists(Path.Combine(ProjectDir, f)))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Fails as soon as the mapping has no file name for a scan type or the
        /// Scans\Upper|Lower|Misc path does not exist.
        /// </summary>
        private bool IsDentalManagerFormat()
        {
            foreach (ScanFile file in GetDistinctScanFiles())
            {

                string f = file.GetSchemaSpecificFileName(ScanDataStorageSchema.DentalManager);
                if (f == null)
                    return false;


                if (!File.Exists(Path.Combine(ProjectDir, f)))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Same test as the DentalManager check, but with the mapped name directly under ProjectDir
        /// and no Scans subfolder.
        /// </summary>
        private bool IsAGFormat()
        {
            foreach (ScanFile file in GetDistinctScanFiles())
            {

                string f = file.GetSchemaSpecificFileName(ScanDataStorageSchema.Ag);
                if (f == null)
                    return false;


                if (!File.Exists(Path.Combine(ProjectDir, f)))
                    return false;
            }

            return true;
        }

        #endregion

        #region NonMappedProperties

        /// <summary>
        /// Reads the "AmplitudeImageData" info item. Null when it is absent.
        /// </summary>
        public string MarginLineFileName
        {
            get
            {
                string fileName = null;
                TryGetAdditionalValue("AmplitudeImageData", out fileName);
                return fileName;
            }
        }

        /// <summary>
        /// Reads the "StudyOrder" info item with bool.TryParse. "true" in any case gives true; a
        /// missing item or unparsable text gives false.
        /// </summary>
        public bool IsModelOrder
        {
            get
            {
                string isModelOrderString = null;
                if (!TryGetAdditionalValue("StudyOrder", out isModelOrderString))
                {
                    return false;
                }

                bool result = false;
                bool.TryParse(isModelOrderString, out result);
                return result;
            }
        }

        /// <summary>
        /// True only when all teeth lie in one jaw and at least one block lists an Antagonist scan.
        /// </summary>
        public bool IsAntagonistRequired
        {
            get
            {
                if (AllSameJaw())
                {
                    return this.ToothWorkBlocks.FirstOrDefault(e => e.ContainsScanType(ScanType.Antagonist)) != null;
                }

                return false;
            }
        }

        /// <summary>
        /// False for an order without teeth. Only a tooth that ToothServices places in the lower
        /// jaw makes the result false.
        /// </summary>
        public bool IsUpperOnly()
        {
            if (Teeth == null || Teeth.Count == 0)
            {
                return false;
            }

            foreach (var tooth in Teeth)
            {
                if (ToothServices.GetJawForTooth(tooth.ToothNumber + "") == Jaws.Lower)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Mirror of IsUpperOnly: false without teeth, and only a tooth in the upper jaw makes it
        /// false.
        /// </summary>
        public bool IsLowerOnly()
        {
            if (Teeth == null || Teeth.Count == 0)
            {
                return false;
            }

            foreach (var tooth in Teeth)
            {
                if (ToothServices.GetJawForTooth(tooth.ToothNumber + "") == Jaws.Upper)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// An order with no teeth counts as same-jaw. Otherwise tooth numbers are converted to
        /// strings and ToothServices decides.
        /// </summary>
        public bool AllSameJaw()
        {
            if (Teeth == null || Teeth.Count == 0)
            {
                return true;
            }

            List<string> toothList = new List<string>();
            foreach (var tooth in Teeth)
            {
                toothList.Add(tooth.ToothNumber + "");
            }

            if (ToothServices.AllToothInSameJaws(toothList))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a new flat list on every read. As a side effect it sets each tooth's
        /// ToothWorkBlock back-reference, so code that needs that reference should read Teeth
        /// first.
        /// </summary>
        public List<ToothWorkInfo> Teeth
        {
            get
            {
                List<ToothWorkInfo> teethList = new List<ToothWorkInfo>();
                if (ToothWorkBlocks == null)
                {
                    return teethList;
                }

                foreach (var tb in ToothWorkBlocks)
                {
                    foreach (var tooth in tb.ToothWorkInfos)
                    {
                        teethList.Add(tooth);
                        tooth.ToothWorkBlock = tb;
                    }
                }

                return teethList;
            }
        }

        /// <summary>
        /// Keys are matched case-insensitively and the first match wins. It returns true even when
        /// the matched item's Value is null. An item with a null Key never matches, because the
        /// comparison is called on the keyword.
        /// </summary>
        private bool TryGetAdditionalValue(string keyword, out string value)
        {
            value = null;

            if (AdditionalInfos == null)
            {
                return false;
            }

            var item = AdditionalInfos.FirstOrDefault(ai => keyword.Equals(ai.Key, StringComparison.InvariantCultureIgnoreCase));
            if (item == null)
            {
                return false;
            }

            value = item.Value;
            return true;
        }

        #endregion
    }
}
