using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DentalConfig;
using SylaNex.ImportWorker;
using SylaNex.Trios.Model.Mapping;
using WPFToothSelectionControlv2.Utils.ToothNumbering;

namespace SylaNex.Trios.Model.Trios
{
    /// <summary>
    /// this is the object model representing the placeOrder2.xml of trios project file, supporting ordering reconstruction work
    /// </summary>
    public class RestorationOrder
    {
        public OrderInfo OrderInfo { get; set; }
        [XmlArray("AdditionalOrderInfo")]
        [XmlArrayItem("AdditionalInfoItem")]
        public List<AdditionalInfoItem> AdditionalInfos { get; set; }

        [XmlArray("ModelElements")]
        [XmlArrayItem("ModelElement")]
        public List<ToothWorkBlock> ToothWorkBlocks { get; set; }

        /// <summary>
        /// ProjectFileName of the scan project this RestorationOrder is part of, 
        /// must be set be caller 
        /// </summary>
        [XmlIgnore]
        public string ProjectFileName { get; set; }

        /// <summary>
        /// Convenience method to get the project directory, 
        /// depends on {ProjectFileName} must be set by caller
        /// </summary>
        [XmlIgnore]
        public string ProjectDir
        {
            get
            {
                if (this.ProjectFileName == null)
                {
                    return null;
                }
                return Path.GetDirectoryName(ProjectFileName);
            }
        }

        /// <summary>
        /// DM data exporter needs to convert all scan files to a filename scheme that does not include trio Initiative specific extensions
        /// For trios 3.2 and newer this is STL, for older *.3shape and for older than that, *.ag
        /// </summary>
        public ScanDataStorageSchema? EnforcedScanDataStorageSchema { get; set; }

        /// <summary>
        /// all scanfiles are stored in the place order, this method returns a list of all scanfiles without duplicates
        /// </summary>
        public List<ScanFile> GetDistinctScanFiles()
        {
            // Deduplication uses ScanFile.Equals, which compares scan type and case-sensitive file
            // name.
            var result = new HashSet<ScanFile>();
            if (this.ToothWorkBlocks == null || this.ToothWorkBlocks.Count == 0)
            {
                return result.ToList();
            }

            foreach (var twb in ToothWorkBlocks)
            {
                if (twb.ScanFiles == null)
                {
                    continue;
                }
                foreach (var scanFile in twb.ScanFiles)
                {
                    if (!result.Contains(scanFile))
                    {
                        result.Add(scanFile);
                    }
                }
            }
            return result.ToList();
        }


        public bool ContainsScanFileForScanType(ScanType scanType)
        {
            return this.GetDistinctScanFiles().Any(sf => sf.ScanType == scanType);
        }

        /// <summary>
        /// The Dental Manager new file mapping for the data exporter nees to know the new file name for 
        /// all scan files linked in the order's ToothWorkBlocks
        /// 
        /// the new file name is the project name followed by:
        /// - the jaw: "-upperjaw" or "-lowerjaw", for antagonists the jaw opposite to the tooth block, nothing for other scans
        /// - the scan state: "-situ" for pre preparation scans, "-marker" for abutment alignment scans,
        ///   "-biteregister" for bite scans (numbered from the second bite scan on), nothing for other scans
        /// 
        /// suffix with the extension of the schema specific file name
        /// </summary>
        /// <returns>Dictionary<tt>key</tt> is a lowercase path to scan file,
        /// <tt>value</tt> is new file name after conversion</returns>
        public Dictionary<string, String> GetTriosScanFiles2DentalProjectMapping(string dentalProjectName)
        {
            Dictionary<string, String> result = new Dictionary<string, string>();
            if (this.ToothWorkBlocks == null || this.ToothWorkBlocks.Count == 0)
            {
                return result;
            }

            // Throws if ProjectFileName was not set by the caller.
            string dir = Path.GetDirectoryName(this.ProjectFileName);
            var distinctScanFiles = this.GetDistinctScanFiles();

            var schema = DetectScanDataStorageSchema();
            if (schema == ScanDataStorageSchema.Unknown)
            {
                return result; // do not attempt to copy the files
            }

            int biteCount = 0;

            foreach (var scanFile in distinctScanFiles)
            {
                string attachmentDesc = "";
                switch (scanFile.ScanType)
                {
                    case ScanType.Preparation:
                    case ScanType.AbutmentAlignment:
                        // Relies on ToothBlock being set on every scan file; it is null unless
                        // assigned elsewhere, which would throw here.
                        if (scanFile.ToothBlock.IsUpper)
                        {
                            attachmentDesc = "-upperjaw";
                        }
                        else
                        {
                            attachmentDesc = "-lowerjaw";
                        }
                        break;
                    // An antagonist scan belongs to the opposite jaw, so an upper block gives
                    // "-lowerjaw".
                    case ScanType.Antagonist:
                        if (scanFile.ToothBlock.IsUpper)
                        {
                            attachmentDesc = "-lowerjaw";
                        }
                        else
                        {
                            attachmentDesc = "-upperjaw";
                        }
                        break;

                    case ScanType.UpperJaw:
                        attachmentDesc = "-upperjaw";
                        break;

                    case ScanType.LowerJaw:
                        attachmentDesc = "-lowerjaw";
                        break;
                }

                string preparationState = "";
                switch (scanFile.ScanType)
                {
                    case ScanType.GenericPrePrep: 
                        preparationState = "-situ";
						break;
                    case ScanType.AbutmentAlignment:
                        preparationState = "-marker";
                        break;
                    // The first bite is "-biteregister", the second "-biteregister2", the third
                    // "-biteregister3". Numbering follows the order of the distinct list.
                    case ScanType.OcclusionBite:
                        preparationState = "-biteregister";
                        biteCount++;
                        if (biteCount > 1)
                        {
                            preparationState = preparationState + biteCount;
                        }
                        break;
                }

                string attchmentNew = "";
                // The extension comes from the schema-specific name, e.g. ".stl" under
                // ChangedExtension. A null name throws in the directory check below.
                string fileExt = Path.GetExtension(scanFile.GetSchemaSpecificFileName(schema));


                attchmentNew = String.Format("{0}{1}{2}{3}", dentalProjectName, attachmentDesc, preparationState, fileExt);
                // Scan paths that resolve outside the project directory are skipped.
                if (!IsInsideDirectory(dir, scanFile.GetSchemaSpecificFileName(schema)))
                {
                    continue;
                }
                var key = Path.Combine(dir, scanFile.GetSchemaSpecificFileName(schema)).ToLowerInvariant();
                if (!result.ContainsKey(key))
                {
                    result.Add(key, attchmentNew);
                }
            }

            return result;
        }


        /// <summary>
        /// Same containment check as in TriosProject; keep the two in step.
        /// </summary>
        private static bool IsInsideDirectory(string dir, string relativePath)
        {
            var baseDir = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(baseDir, relativePath));
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An enforced schema is only confirmed, never replaced: if its files are missing the
        /// result is Unknown and no other schema is tried.
        /// </summary>
        public ScanDataStorageSchema DetectScanDataStorageSchema()
        {
            if (EnforcedScanDataStorageSchema != null)
            {
                switch (EnforcedScanDataStorageSchema.Value)
                {
                    case ScanDataStorageSchema.Direct:
                        if (!IsDcm()) { return ScanDataStorageSchema.Unknown; }
                        return ScanDataStorageSchema.Direct;
                    case ScanDataStorageSchema.ChangedExtension:
                        if (!IsExtensionChanged()) { return ScanDataStorageSchema.Unknown; }
                        return ScanDataStorageSchema.ChangedExtension;
                    case ScanDataStorageSchema.Ag:
                        if (!IsAGFormat()) { return ScanDataStorageSchema.Unknown; }
                        return ScanDataStorageSchema.Ag;
                    case ScanDataStorageSchema.DentalManager:
                        if (!IsDentalManagerFormat()) { return ScanDataStorageSchema.Unknown; }
                        return ScanDataStorageSchema.DentalManager;
                    default: return ScanDataStorageSchema.Unknown;
                }
            }
            var result = ScanDataStorageSchema.Unknown;
            // Order of checks sets precedence: changed extension first, then DentalManager, then
            // Ag, and direct files only if the fallback setting allows it.
            if (IsExtensionChanged())
            {
                result = ScanDataStorageSchema.ChangedExtension;
            }
            else if (IsDentalManagerFormat())
            {
                result = ScanDataStorageSchema.DentalManager;
            }
            else if (IsAGFormat())
            {
                result = ScanDataStorageSchema.Ag;
            }
            else if (Config.ApplicationSettings.ScanImport03Fallback2dcm)
            {
                if (IsDcm())
                {
                    result = ScanDataStorageSchema.Direct;
                }
            }
            return result;
        }

        /// <summary>
        /// True when every distinct scan file exists under its stored path; with no scan files it
        /// is true.
        /// </summary>
        private bool IsDcm()
        {
            var distinctScanFiles = this.GetDistinctScanFiles();
            foreach (var scanFile in distinctScanFiles)
            {
                if (!File.Exists(Path.Combine(ProjectDir, scanFile.FileName)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when every scan file exists with its extension swapped to ".stl"; also true when
        /// there are no scan files.
        /// </summary>
        private bool IsExtensionChanged()
        {
            var distinctScanFiles = this.GetDistinctScanFiles();
            foreach (var scanFile in distinctScanFiles)
            {
                var fileName = scanFile.GetSchemaSpecificFileName(ScanDataStorageSchema.ChangedExtension);
                if (fileName == null)
                {
                    return false;
                }
                if (!File.Exists(Path.Combine(ProjectDir, fileName)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when every mapped DentalManager path exists; false as soon as a scan type has no
        /// mapping.
        /// </summary>
        private bool IsDentalManagerFormat()
        {
            var distinctScanFiles = this.GetDistinctScanFiles();
            foreach (var scanFile in distinctScanFiles)
            {
                var fileName = scanFile.GetSchemaSpecificFileName(ScanDataStorageSchema.DentalManager);
                if (fileName == null)
                {
                    return false;
                }
                if (!File.Exists(Path.Combine(ProjectDir, fileName)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when every mapped Ag file exists in the project directory; false if any scan type
        /// has no mapping.
        /// </summary>
        private bool IsAGFormat()
        {
            var distinctScanFiles = this.GetDistinctScanFiles();
            foreach (var scanFile in distinctScanFiles)
            {
                var fileName = scanFile.GetSchemaSpecificFileName(ScanDataStorageSchema.Ag);
                if (fileName == null)
                {
                    return false;
                }
                if (!File.Exists(Path.Combine(ProjectDir, fileName)))
                {
                    return false;
                }
            }
            return true;
        }



        /// <summary>
        /// get the name of the margin line stl as given by trios as a related data item
        /// </summary>
        public string MarginLineFileName
        {
            get
            {
                string value = null;
                // Null when the key is absent.
                this.TryGetAdditionalValue("AmplitudeImageData", out value);
                return value;
            }
        }

        /// <summary>
        /// model casting feature is determined by an additonal info keyword "StudyOrder"
        /// </summary>
        public bool IsModelOrder
        {
            get
            {
                string value = null;
                // Missing key or a value that is not "true"/"false" gives false; parsing ignores
                // case.
                if (!TryGetAdditionalValue("StudyOrder", out value)) { return false; }
                bool result = false;
                bool.TryParse(value, out result);
                return result;
            }
        }

        /// <summary>
        /// an antagonist is required when all teeth are in the same jaw and a block contains an antagonist scan
        /// </summary>
        public bool IsAntagonistRequired
        {
            get
            {
                if (!AllSameJaw())
                {
                    return false;
                }
                // AllSameJaw returns true for an order with no teeth, whose block list may be null.
                return this.ToothWorkBlocks != null && this.ToothWorkBlocks.FirstOrDefault(e => e.ContainsScanType(ScanType.Antagonist)) != null;
            }
        }

        /// <summary>
        /// False for an order with no teeth.
        /// </summary>
        public bool IsUpperOnly()
        {
            if (this.Teeth == null || this.Teeth.Count == 0)
            {
                return false;
            }
            foreach (var toothInfo in this.Teeth)
            {
                if (ToothNumberingUtil.GetJawForTooth(toothInfo.ToothNumber+"") == Jaws.Lower)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// False for an order with no teeth.
        /// </summary>
        public bool IsLowerOnly()
        {
            if (this.Teeth == null || this.Teeth.Count == 0)
            {
                return false;
            }
            foreach (var toothInfo in this.Teeth)
            {
                if (ToothNumberingUtil.GetJawForTooth(toothInfo.ToothNumber + "") == Jaws.Upper)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// An order with no teeth counts as all in the same jaw.
        /// </summary>
        public bool AllSameJaw()
        {
            if (this.Teeth == null || this.Teeth.Count == 0)
            {
                return true;
            }
            List<String> teeth = new List<string>();
            foreach (var toothInfo in this.Teeth)
            {
                teeth.Add(toothInfo.ToothNumber + "");
            }
            if (ToothNumberingUtil.AllToothInSameJaws(teeth))
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// This is a convenience method to get all the tooth entries regardless if
        /// those are attached to a ToothWorkBlock instance
        /// </summary>
        public List<ToothWorkInfo> Teeth
        {
            // Each read builds a new list and sets the back-reference from every tooth to its
            // block, which MesialConnector depends on. Throws if a block has no ToothWorkInfos
            // list.
            get
            {
                List<ToothWorkInfo> result = new List<ToothWorkInfo>();
                if (this.ToothWorkBlocks == null)
                {
                    return result;
                }
                foreach (var toothWorkBlock in this.ToothWorkBlocks)
                {
                    foreach (var tooth in toothWorkBlock.ToothWorkInfos)
                    {
                        result.Add(tooth);
                        tooth.ToothWorkBlock = toothWorkBlock;
                    }
                }
                return result;
            }
        }


        /// <summary>
        /// search in and go return the value of AdditionalOrderInfo key value pair
        /// </summary>
        /// <param name="keyword">key to search</param>
        /// <param name="value">outfile: the if of the first key value pair that matches keyword case insensive</param>
        /// <returns>true if a matching key value pair is found, false otherwise, value is null in that case.</returns>
        private bool TryGetAdditionalValue(String keyword, out string value)
        {
            value = null;
            if (this.AdditionalInfos == null)
            {
                return false;
            }
            // The key match ignores case and the first match wins. A matched item may still give a
            // null value.
            var ai = this.AdditionalInfos.FirstOrDefault(elem => keyword.Equals(elem.Key, StringComparison.InvariantCultureIgnoreCase));
            if (ai == null)
            {
                return false;
            }
            value = ai.Value;
            return true;
        }

    }
}
