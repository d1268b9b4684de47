/*
 * Maps each ScanType to the file name its scan is written under. The table comes either from the
 * built-in four-entry list of GetDefaultMapping or from a ScanTypeMappings XML file read by Load.
 * GetFileNameFromScanType then does a first-match search and returns null for an absent list or an
 * unmapped scan type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using SylaNex.Trios.Model.Trios;
using DentalConfig;

namespace SylaNex.Trios.Model.Mapping
{
    [XmlRoot("ScanTypeMappings")]
    public class TriosScanType2DMFileNameMapping
    {
        [XmlElement("ScanTypeMapping")]
        public List<TriosScanType2DMFileName> TriosScanType2DMFileName { get; set; }

        public string GetFileNameFromScanType(Trios.ScanType scanType)
        {
            if (this.TriosScanType2DMFileName == null)
            {
                return null;
            }

            var item = this.TriosScanType2DMFileName.FirstOrDefault(e => e.ScanType == scanType);
            if (item == null)
            {
                return null;
            }
            return item.FileName;
        }

        /// <summary>
        /// Covers only GenericPrePrep, OcclusionBite, Antagonist and Preparation; any other
        /// ScanType gets null from GetFileNameFromScanType.
        /// </summary>
        public static TriosScanType2DMFileNameMapping GetDefaultMapping()
        {
            TriosScanType2DMFileNameMapping retval = new TriosScanType2DMFileNameMapping() { TriosScanType2DMFileName = new List<TriosScanType2DMFileName>() };

            retval.TriosScanType2DMFileName.Add(new TriosScanType2DMFileName() { ScanType = Trios.ScanType.GenericPrePrep, FileName = "PrePreparationScan.stl" });

            retval.TriosScanType2DMFileName.Add(new TriosScanType2DMFileName() { ScanType = Trios.ScanType.OcclusionBite, FileName = "Raw bite scan.stl" });
            retval.TriosScanType2DMFileName.Add(new TriosScanType2DMFileName() { ScanType = Trios.ScanType.Antagonist, FileName = "Raw antagonist scan.stl" });

            retval.TriosScanType2DMFileName.Add(new TriosScanType2DMFileName() { ScanType = Trios.ScanType.Preparation, FileName = "Raw preparation scan.stl" });

            return retval;

        }

        /// <summary>
        /// Opens read-only but shares read and write access, so a file another process still holds
        /// open for writing can be read; a missing file throws from FileMode.Open, and the "as"
        /// cast gives null if the deserialized root is of another type.
        /// </summary>
        public static TriosScanType2DMFileNameMapping Load(string fileName)
        {
            var serializer = ConfigBase.GetXmlSerializer(typeof(TriosScanType2DMFileNameMapping));

            TriosScanType2DMFileNameMapping result = null;
            using (var fileStream = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                result = serializer.Deserialize(fileStream) as TriosScanType2DMFileNameMapping;
            }
            return result;
        }
    }

    public class TriosScanType2DMFileName
    {
        /// <summary>
        /// Read as an enum member name; a scanType value naming no ScanType member makes
        /// deserialization fail.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("scanType")]
        public Trios.ScanType ScanType { get; set; }

        [System.Xml.Serialization.XmlAttribute("fileName")]
        public string FileName { get; set; }
    }
}
