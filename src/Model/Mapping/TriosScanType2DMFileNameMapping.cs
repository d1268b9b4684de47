/*
 * Maps scan types to fixed scan file names, either read from a ScanTypeMappings XML document or
 * built from four built-in entries. GetFileNameFromScanType does the lookup and yields null when
 * the list is absent or has no entry for the type. ScanFile uses this lookup to build its
 * DentalManager and Ag file names, so a null here makes those names null too. Load reads the
 * document through the serializer that ConfigBase supplies.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.IO;
using DentalConfig;
using SylaNex.Trios.Model.Trios;
using System.Linq;

namespace SylaNex.Trios.Model.Mapping
{
	[XmlRoot("ScanTypeMappings")]
	public class TriosScanType2DMFileNameMapping
	{
		[XmlElement("ScanTypeMapping")]
		public List<TriosScanType2DMFileName> TriosScanType2DMFileName { get; set; }

		public String GetFileNameFromScanType(ScanType scanType)
		{
			if (TriosScanType2DMFileName == null)
			{
				return null; 
			}
			// The first match wins when a scan type appears more than once in the XML.
			var mapping = TriosScanType2DMFileName.FirstOrDefault(e => e.ScanType == scanType);
			if (mapping == null)
			{
				return null;
			}
			return mapping.FileName;
		}

		static public TriosScanType2DMFileNameMapping GetDefaultMapping()
		{
			var result = new TriosScanType2DMFileNameMapping();
			result.TriosScanType2DMFileName = new List<TriosScanType2DMFileName>();
            // Only these four scan types get a default name; any other type, such as UpperJaw,
            // yields null from the lookup.
            result.TriosScanType2DMFileName.Add(new TriosScanType2DMFileName { ScanType = ScanType.GenericPrePrep, FileName = "PrePreparationScan.stl" });
            result.TriosScanType2DMFileName.Add(new TriosScanType2DMFileName { ScanType = ScanType.OcclusionBite, FileName = "Raw bite scan.stl" });
            result.TriosScanType2DMFileName.Add(new TriosScanType2DMFileName { ScanType = ScanType.Antagonist, FileName = "Raw antagonist scan.stl" });
            result.TriosScanType2DMFileName.Add(new TriosScanType2DMFileName { ScanType = ScanType.Preparation, FileName = "Raw preparation scan.stl" });

			return result;
		}

		/// <summary>
		/// load the ScanTypeMappings from the xml file
		/// </summary>
		/// <param name="fileName">xml containing name and path</param>
		/// <returns>The initialized ScanTypeMappings or null on error</returns>
		static public TriosScanType2DMFileNameMapping Load(string fileName)
		{
			XmlSerializer serializer = ConfigBase.GetXmlSerializer(typeof(TriosScanType2DMFileNameMapping));
			TriosScanType2DMFileNameMapping _TriosScanType2DMFileNameMapping = null;
			// FileShare.ReadWrite lets the file be read while another process has it open for
			// writing.
			using (FileStream streamReader = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				// The as-cast gives null if the deserialized root is not this type.
				_TriosScanType2DMFileNameMapping = serializer.Deserialize(streamReader) as TriosScanType2DMFileNameMapping;
			}
			return _TriosScanType2DMFileNameMapping;
		}
	}

	public class TriosScanType2DMFileName
	{
		[XmlAttribute("scanType")]
		public ScanType ScanType { get; set; }

		[XmlAttribute("fileName")]
		public String FileName { get; set; }
	}
}
