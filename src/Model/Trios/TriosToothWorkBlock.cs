/*
 * Models one restoration block (teeth sharing material, colour, connector and scan files) and the
 * scan-file entries themselves. A block supplies display text for its material and colour, reports
 * which scan types it holds, and derives its jaw from its first tooth. A scan file parses its
 * type, derives its file name under each storage schema, and defines equality on parsed type plus
 * file name, so duplicate entries across blocks collapse into one when put in a hash set.
 */
using SylaNex.BE;
using solverenGui;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.IO;
using solverenScanManager;
using System.Linq;
using DentalConfig;

namespace SylaNex.Trios.Model.Trios
{
    /// <summary>
    /// Restoration order partitioned by dental restoration: f.ex. when bridge is ordered: anchor;pon;anchor; use this datatype to express it once
    /// </summary>
    public class ToothWorkBlock
    {
        [XmlArray("TypeIDs")]
        [XmlArrayItem("TypeID")]
        public List<ToothWorkInfo> ToothWorkInfos { get; set; }

        public TriosMaterial Material { get; set; }

        /// <summary>
        /// Empty when Material is null or both names are empty. DisplayName is preferred. Otherwise
        /// TryTranslate looks up Name + ".Material", with the ref argument pre-filled with the raw
        /// Name.
        /// </summary>
        public string MaterialDescription
        {
            get
            {
                if (string.IsNullOrEmpty(this.Material?.Name) && string.IsNullOrEmpty(this.Material?.DisplayName))
                {
                    return String.Empty;
                }

                if (!string.IsNullOrEmpty(Material?.DisplayName))
                {
                    return this.Material.DisplayName;
                }

                var materialDescription = this.Material.Name;
                ConfigBase.Translation.TryTranslate(this.Material.Name + ".Material", ref materialDescription);

                return materialDescription;
            }
        }

        public TriosColor Color { get; set; }

        /// <summary>
        /// Same precedence as MaterialDescription, with the ".Color" lookup key, but it returns "-"
        /// instead of an empty string when no name is set.
        /// </summary>
        public string ColorDescription
        {
            get
            {
                if (string.IsNullOrEmpty(this.Color?.Name) && string.IsNullOrEmpty(this.Color?.DisplayName))
                {
                    return "-";
                }

                if (!string.IsNullOrEmpty(this.Color?.DisplayName))
                {
                    return this.Color.DisplayName;
                }

                var colorDescription = this.Color.Name;
                ConfigBase.Translation.TryTranslate(this.Color.Name + ".Color", ref colorDescription);

                return colorDescription;
            }
        }

        [XmlArray("ScanFiles")]
        [XmlArrayItem("ScanFile")]
        public List<ScanFile> ScanFiles { get; set; }

        [XmlElement("LinkID")]
        public string ConnectorId { get; set; }

        [XmlElement("LinkTypeClass")]
        public ConnectorType ConnectorType { get; set; }


        /// <summary>
        /// A GenericPrePrep scan is the one that RestorationOrder's mapping names with the "-situ"
        /// suffix.
        /// </summary>
        public bool IsSituScanAvail
        {
            get
            {
                if (ScanFiles == null)
                    return false;

                return ScanFiles.FirstOrDefault(sf => sf.ScanType == ScanType.GenericPrePrep) != null;
            }
        }

        #region HelperMethods

        /// <summary>
        /// Searches only this block's teeth, so a mesial neighbour in another block or missing from
        /// the order gives null.
        /// </summary>
        public ToothWorkInfo GetMesial(ToothWorkInfo twi)
        {
            string mesialId = ToothServices.GetMesialToothIdForTooth(twi.ToothNumber + "");
            return ToothWorkInfos.FirstOrDefault(e => e.ToothNumber + "" == mesialId);

        }


        public bool ContainsScanType(ScanType scanType)
        {
            if (ScanFiles == null || ScanFiles.Count == 0)
            {
                return false;
            }

            return ScanFiles.FirstOrDefault(e => e.ScanType == scanType) != null;
        }

        /// <summary>
        /// Decided by the first tooth alone. A block without teeth is neither upper nor lower.
        /// </summary>
        public bool IsUpper
        {
            get
            {
                if (ToothWorkInfos == null || ToothWorkInfos.Count == 0)
                {
                    return false;
                }

                return ToothServices.GetJawForTooth(ToothWorkInfos[0].ToothNumber + "") == Jaws.Upper;
            }
        }

        public bool IsLower
        {
            get
            {
                if (ToothWorkInfos == null || ToothWorkInfos.Count == 0)
                {
                    return false;
                }

                return ToothServices.GetJawForTooth(ToothWorkInfos[0].ToothNumber + "") == Jaws.Lower;
            }
        }

        #endregion
    }

    public class ScanFile
    {
        [XmlAttribute("scanProcessState")]
        public string ScanProcessState { get; set; }

        /// <summary>
        /// the Int in string representation
        /// </summary>
        [XmlAttribute("fileType")]
        public string ScanTypeString { get; set; }

        /// <summary>
        /// Parsed case-insensitively as a member name or a number. A numeric string such as "7"
        /// parses even if no member has that value. Null or empty gives UnknownExo.
        /// </summary>
        [XmlIgnore]
        public ScanType ScanType
        {
            get
            {

                if (string.IsNullOrEmpty(ScanTypeString)) return ScanType.UnknownExo;
                ScanType st = ScanType.UnknownExo;
                // A non-empty string that fails to parse gives the enum's zero value, because
                // TryParse sets its out argument to default on failure.
                Enum.TryParse(ScanTypeString, true, out st);
                return st;
            }
        }

        /// <summary>
        /// relative path, just the filename e.g. scan.dcm
        /// </summary>
        [XmlAttribute("path")]
        public string FileName { get; set; }

        /// <summary>
        /// just added here for a handyness in visualization, contained tooth block of that scan
        /// </summary>
        [XmlIgnore]
        public ToothWorkBlock ToothBlock { get; set; }

        /// <summary>
        /// Direct returns FileName unchanged, and so does any schema not listed, such as Unknown.
        /// ChangedExtension swaps the extension, e.g. "upper.dcm" becomes "upper.stl".
        /// DentalManager takes the name mapped from ScanType and puts it under Scans\Upper,
        /// Scans\Lower or Scans\Misc by whether FileName starts with "upper" or "lower", in any
        /// case. Ag uses the mapped name without a folder. Either mapped schema can give null.
        /// </summary>
        public string GetSchemaSpecificFileName(ScanDataStorageSchema schema)
        {
            string fn = FileName;
            switch (schema)
            {
                case ScanDataStorageSchema.Direct:
                    return fn;
                case ScanDataStorageSchema.ChangedExtension:
                    fn = Path.ChangeExtension(fn, ".stl");
                    break;
                case ScanDataStorageSchema.DentalManager:
                    fn = ThreeShapeConfig.TriosScanType2DMFileNameMapping.GetFileNameFromScanType(this.ScanType);
                    if (fn == null)
                    {
                        return null;
                    }
                    if (this.FileName.StartsWith("upper", StringComparison.InvariantCultureIgnoreCase))
                    {
                        fn = "Scans\\Upper\\" + fn;
                    }
                    else if (this.FileName.StartsWith("lower", StringComparison.InvariantCultureIgnoreCase))
                    {
                        fn = "Scans\\Lower\\" + fn;
                    }
                    else
                    {
                        fn = "Scans\\Misc\\" + fn;
                    }
                    break;
                case ScanDataStorageSchema.Ag:
                    fn = ThreeShapeConfig.TriosScanType2DMFileNameMapping.GetFileNameFromScanType(this.ScanType);
                    break;
            }

            return fn;
        }

        /// <summary>
        /// Produces "file;type;state", e.g. "upper.dcm;Preparation;" when the state is empty.
        /// </summary>
        public override string ToString()
        {
            return $"{this.FileName};{this.ScanType};{this.ScanProcessState}";
        }

        /// <summary>
        /// ScanProcessState and ToothBlock are ignored. Types are compared after parsing, so
        /// fileType strings that differ only in case are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            ScanFile otherScanFile = obj as ScanFile;
            if (otherScanFile == null)
            {
                return false;
            }

            if (ReferenceEquals(this, otherScanFile))
            {
                return true;
            }

            return this.ScanType == otherScanFile.ScanType &&
                   this.FileName == otherScanFile.FileName;
        }

        /// <summary>
        /// Hashes the same two fields that Equals compares, so equal entries land together in
        /// RestorationOrder's HashSet.
        /// </summary>
        public override int GetHashCode()
        {
            return this.ScanType.GetHashCode() * 11 + this.FileName.GetHashCode();
        }
    }
}
