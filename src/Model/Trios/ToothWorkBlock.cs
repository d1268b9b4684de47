/*
 * Models one block of tooth work from the order XML: the teeth it covers, how they are linked, its
 * material and color, and its attached scan files. ScanFile derives its ScanType from the fileType
 * text and, through GetSchemaSpecificFileName, the name the scan has on disk under each storage
 * schema, using the scan-type mapping held by ThreeShapeConfig. ScanFile equality rests on scan
 * type and path, so hash sets of scan files drop repeats of the same scan. A block's jaw is judged
 * from its first tooth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using WPFToothSelectionControlv2.Utils.ToothNumbering;

namespace SylaNex.Trios.Model.Trios
{
    public class ToothWorkBlock
    {
        [XmlElement("LinkTypeClass")]
        public ConnectorType ConnectorType { get; set; }

        [XmlElement("LinkID")]
        public String ConnectorId { get; set; }


        [XmlArray("TypeIDs")]
        [XmlArrayItem("TypeID")]
        public List<ToothWorkInfo> ToothWorkInfos { get; set; }

        public String Material { get; set; }

        public String MaterialDescription
        {
            get
            {
                var material = Material;
                // material starts as the raw value, so that is what comes back unless TryTranslate
                // replaces it through the ref argument for the key "<Material>.Material".
                DentalConfig.ConfigBase.Translation.TryTranslate(Material+".Material", ref material);
                return material;
            }
        }

        public String Color { get; set; }

        public String ColorDescription
        {
            get
            {
                // Unlike MaterialDescription, a null color is shown as "-" instead of going to
                // translation.
                if (Color == null)
                {
                    return "-";
                }
                var color = Color;
                DentalConfig.ConfigBase.Translation.TryTranslate(Color+".Color", ref color);
                return color;
            }
        }


        [XmlArray("ScanFiles")]
        [XmlArrayItem("ScanFile")]
        public List<ScanFile> ScanFiles { get; set; }

        public bool IsSituScanAvail
        {
            get
            {
                if (ScanFiles == null)
                {
                    return false;
                }
                return ScanFiles.FirstOrDefault(sf => sf.ScanType == ScanType.GenericPrePrep) != null;
            }
        }

        public ToothWorkInfo GetMesial(ToothWorkInfo twi)
        {
            int tooth = twi.ToothNumber;
            // The mesial neighbour's id is compared as a string with each ToothNumber; the result
            // is null when that neighbour is not in this block, and ToothWorkInfos must be
            // non-null.
            string mesialId = ToothNumberingUtil.GetMesialToothIdForTooth(tooth + "");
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

        public bool IsUpper
        {
            get
            {
                // An empty block is neither upper nor lower, so both IsUpper and IsLower are false
                // for it.
                if (ToothWorkInfos == null || ToothWorkInfos.Count == 0)
                {
                    return false;
                }
                return ToothNumberingUtil.GetJawForTooth(ToothWorkInfos[0].ToothNumber + "") == Jaws.Upper;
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
                return ToothNumberingUtil.GetJawForTooth(ToothWorkInfos[0].ToothNumber + "") == Jaws.Lower;
            }
        }


    }

    public class ScanFile
    {
        [XmlAttribute("fileType")]
        public String ScanTypeString { get; set; }

        [XmlIgnore]
        public ScanType ScanType
        {
            get
            {
                // Missing text gives UnknownExo; parsing ignores case, so "antagonist" and
                // "Antagonist" match the same member.
                if (String.IsNullOrEmpty(this.ScanTypeString))
                {
                        return ScanType.UnknownExo;
                }
                var result = ScanType.UnknownExo;
                Enum.TryParse(this.ScanTypeString, true, out result);
                return result;
            }
        }

        [XmlAttribute("path")]
        public String FileName { get; set; }

        [XmlAttribute("scanProcessState")]
        public String ScanProcessState { get; set; }

        /// <summary>
        /// Back link to the owning block, left out of the XML; RestorationOrder reads its IsUpper
        /// for the jaw suffix, so it must be set before that.
        /// </summary>
        [XmlIgnore]
        public ToothWorkBlock ToothBlock { get; set; }

        /// <summary>
        /// the file name to use for this scan depends on the used Trios version  
        /// </summary>
        public string GetSchemaSpecificFileName(ScanDataStorageSchema schema)
        {
            var fileName = FileName;
            switch (schema)
            {
                // Direct keeps the path exactly as stored in the XML.
                case ScanDataStorageSchema.Direct: return fileName;
                // ChangedExtension swaps only the extension, e.g. "upper.dcm" becomes "upper.stl".
                case ScanDataStorageSchema.ChangedExtension: fileName = System.IO.Path.ChangeExtension(fileName, ".stl"); break;
                // DentalManager takes the per-type name from the mapping and puts it in a Scans
                // subfolder chosen by the original path's prefix, e.g. a Preparation scan whose
                // path starts with "Upper" becomes Scans\Upper\Raw preparation scan.stl under the
                // default mapping.
                case ScanDataStorageSchema.DentalManager: fileName = ThreeShapeConfig.TriosScanType2DMFileNameMapping.GetFileNameFromScanType(ScanType);
                                                          if (fileName == null)
                                                          {               
                                                                // An unmapped type has no DentalManager name; the
                                                                // format checks in RestorationOrder treat null as a
                                                                // missing file.
                                                                return null;
                                                          }
                                                          if (FileName.StartsWith("upper", StringComparison.InvariantCultureIgnoreCase))
                                                          {
                                                                fileName = @"Scans\Upper\"+fileName;
                                                          }
                                                          else if (FileName.StartsWith("lower", StringComparison.InvariantCultureIgnoreCase))
                                                          {
                                                                fileName = @"Scans\Lower\"+fileName;
                                                          }
                                                          else
                                                          {
                                                                fileName = @"Scans\Misc\"+fileName;
                                                          }
                                                          break;
                // Ag uses the mapped name with no subfolder, so it is null for unmapped types; any
                // other schema value falls through to the stored path.
                case ScanDataStorageSchema.Ag: fileName = ThreeShapeConfig.TriosScanType2DMFileNameMapping.GetFileNameFromScanType(ScanType); break;
            }
            return fileName;
        }

        public override string ToString()
        {
            return string.Format("{0};{1};{2}", FileName, ScanType, ScanProcessState);
        }

        /// <summary>
        /// checks ScanType and FileName, the file name matching is case sensitive
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as ScanFile;
            if (other == null)
            {
                return false;
            }
            if (obj == this)
            {
                return true;
            }
            // Matches on ScanType and case-sensitive FileName; entries whose fileType text differs
            // only in case parse to the same type and so count as equal.
            return this.ScanType == other.ScanType && this.FileName == other.FileName;
        }

        public override int GetHashCode()
        {
            // Uses the same two fields as Equals so HashSet lookups agree with equality; FileName
            // must be non-null here.
            return this.ScanType.GetHashCode() * 11 + this.FileName.GetHashCode();
        }
    }


}
