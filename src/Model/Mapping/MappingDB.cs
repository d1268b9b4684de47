/*
 * Holds the import mapping tables that XmlSerializer reads from a ScanImport03Mapping document,
 * and answers lookups over them. Each lookup scans one list for the first entry whose key equals
 * the given string. It returns null when that list was absent from the XML or nothing matches, so
 * with duplicate keys the entry earliest in the document wins. ToothWorkInfo.GetImplantType chains
 * two of these lookups with the DefaultImplantType field: the work type id first, then the type
 * class, then the default. The public fields below the lists are serialized as child elements
 * named after the fields.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using DentalConfig;


namespace SylaNex.Trios.Model.Mapping
{
    /// <summary>
    /// Only the reconstruction-type and material lookups are exposed here; the implant lookups stay
    /// internal on MappingDB itself.
    /// </summary>
    public interface IMappingDB
    {
        TypeClassMapping GetRecoFallbackValue(string type);
        RecoTypeMapping GetRecoTypeMapping(string recoTypeId);
        MaterialMapping GetMaterialMapping(string materialId);
        MaterialTypeClassMapping GetMaterialFallbackValue(string typeId);
    }

    public class AntagonistMapping
    {
        [System.Xml.Serialization.XmlAttribute("id")]
        public string ParamId { get; set; }

        [System.Xml.Serialization.XmlElement("Antagonist")]
        public List<Antagonist> AntagonistValues { get; set; }

        /// <summary>
        /// Requires AntagonistValues to be set, since FirstOrDefault throws on a null source;
        /// returns null when no entry carries the jaw type, and the first match wins among
        /// duplicates.
        /// </summary>
        public Antagonist GetAntagonistForAntagonistJawType(AntagonistJawTypes type)
        {
            return AntagonistValues.FirstOrDefault(o => o.JawType == type);
        }


    }

    public class Antagonist
    {
      
        [System.Xml.Serialization.XmlAttribute("type")]
        public AntagonistJawTypes JawType { get; set; }

        /// <summary>
        /// The Antagonist element's text content, not an attribute, becomes ValueString.
        /// </summary>
        [System.Xml.Serialization.XmlText]
        public string ValueString { get; set; }
    }

    [System.Xml.Serialization.XmlRoot("ScanImport03Mapping")]
    public class MappingDB : IMappingDB
    {
        [System.Xml.Serialization.XmlElement("AntagonistSettings")]
        public AntagonistMapping AntagonistSettings { get; set; }

        [System.Xml.Serialization.XmlArray("MaterialMappings")]
        [System.Xml.Serialization.XmlArrayItem("MaterialMapping")]
        public List<MaterialMapping> MaterialMappingList { get; set; }

        [System.Xml.Serialization.XmlArray("RecoTypeMappings")]
        [System.Xml.Serialization.XmlArrayItem("RecoTypeMapping")]
        public List<RecoTypeMapping> RecoTypeMappingList { get; set; }

        [System.Xml.Serialization.XmlArray("ReconstructionTypeFallbacks")]
        [System.Xml.Serialization.XmlArrayItem("ReconstructionTypeFallback")]
        public  List<TypeClassMapping> ReconstructionTypeFallbacks{ get; set; }

        [System.Xml.Serialization.XmlArray("MaterialFallbacks")]
        [System.Xml.Serialization.XmlArrayItem("MaterialFallback")]
        public List<MaterialTypeClassMapping> MaterialFromTypeClassFallbacks { get; set; }

        /// <summary>
        /// Unlike the wrapped lists above, these entries sit as repeated ImplantTypeMapping
        /// elements directly under the root, with no enclosing element.
        /// </summary>
        [XmlElement("ImplantTypeMapping")]
        public List<ImplantTypeMapping> ImplantTypeMapping { get; set; }
        [XmlArray("ImplantTypeFallbacks")]
        [XmlArrayItem("ImplantTypeFallback")]
        public List<ImplantTypeClassMapping> ImplantTypeFallbacks { get; set; }

        /// <summary>
        /// Plain public fields still take part in XmlSerializer; a missing element leaves the field
        /// null, and a null DefaultImplantType is then also the final result of the implant
        /// fallback chain.
        /// </summary>
        public Reconstruction DefaultReconstruction;
        public Reconstruction HealthyToothReconstruction;
        public string DefaultMaterial;
        public string DefaultImplantType;

        #region IMappingDB
        /// <summary>
        /// Matches on the TypeClass attribute, so the argument is a type class string, not a reco
        /// type id.
        /// </summary>
        public TypeClassMapping GetRecoFallbackValue(string type)
        {
            if (ReconstructionTypeFallbacks == null)
            {
                return null;
            }
            return ReconstructionTypeFallbacks.FirstOrDefault(f => f.TriosReconstructionType == type);
        }

        public RecoTypeMapping GetRecoTypeMapping(string recoTypeId)
        {
            if (RecoTypeMappingList == null)
            {
                return null;
            }
            return RecoTypeMappingList.FirstOrDefault(e => e.SourceRecoTypeId == recoTypeId);
        }

        public MaterialMapping GetMaterialMapping(string materialId)
        {
            if (MaterialMappingList == null)
            {
                return null;
            }
            return MaterialMappingList.FirstOrDefault(e => e.SourceMaterialId == materialId);
        }

        public MaterialTypeClassMapping GetMaterialFallbackValue(string typeId)
        {
            if (MaterialFromTypeClassFallbacks == null)
            {
                return null;
            }
            return MaterialFromTypeClassFallbacks.FirstOrDefault(f => f.TypeId == typeId);
        }
        #endregion

        internal ImplantTypeMapping GetImplantTypeMapping(string typeId)
        {
            if (this.ImplantTypeMapping == null)
            {
                return null;
            }
            return this.ImplantTypeMapping.FirstOrDefault(e => e.TypeId == typeId);
        }

        /// <summary>
        /// Matches the type class (TriosReconstructionType) rather than a type id; ToothWorkInfo
        /// passes its ReconstructionTypeString here after the direct id lookup found no implant
        /// type.
        /// </summary>
        internal ImplantTypeClassMapping GetImplantTypeFallbackValue(string type)
        {
            if (ImplantTypeFallbacks == null)
            {
                return null;
            }
            return ImplantTypeFallbacks.FirstOrDefault(f => f.TriosReconstructionType == type);
        }


    }

    public class TypeClassMapping
    {
        [System.Xml.Serialization.XmlAttribute("TypeClass")]
        public string TriosReconstructionType { get; set; }

        [System.Xml.Serialization.XmlAttribute("RecoType")]
        public string RecoType { get; set; }

        /// <summary>
        /// Renders as "TypeClass -&gt; RecoType", e.g. type class A mapped to reco type B prints "A
        /// -&gt; B"; a null side prints as empty text.
        /// </summary>
        public override string ToString()
        {
            return TriosReconstructionType + " -> " + RecoType;
        }
    }

    public class ImplantTypeClassMapping
    {
        [XmlAttribute("TypeClass")]
        public string TriosReconstructionType { get; set; }

        [XmlAttribute("ImplantType")]
        public string ImplantType { get; set; }

        public override string ToString()
        {
            return TriosReconstructionType + " -> " + ImplantType;
        }
    }

    public class ImplantTypeMapping
    {
        [XmlAttribute("typeId")]
        public string TypeId { get; set; }

        [XmlAttribute("ImplantType")]
        public string ImplantType { get; set; }
    }

    public class MaterialMapping
    {
        public override string ToString()
        {
            return SourceMaterialId + " -> " + TargetMaterialId;
        }

        [System.Xml.Serialization.XmlAttribute("MaterialImport")]
        public string SourceMaterialId { get; set; }

        [System.Xml.Serialization.XmlAttribute("Material")]
        public string TargetMaterialId { get; set; }

        /// <summary>
        /// Shares the name Material with the attribute above; XmlSerializer keeps them apart, the
        /// attribute giving TargetMaterialId and each repeated Material child element giving one
        /// entry of this list.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Material")]
        public List<string> Material { get; set; }

        [System.Xml.Serialization.XmlElement("MaterialClass")]
        public List<string> MaterialClass { get; set; }
    }

    public class MaterialTypeClassMapping
	{
		public override string ToString()
		{
			return TypeId + " -> " + Material;
		}
		[System.Xml.Serialization.XmlAttribute("typeId")]
		public string TypeId { get; set; }

        [System.Xml.Serialization.XmlAttribute("Material")]
		public string Material { get; set; }
	}

    public class RecoTypeMapping
    {
        public override string ToString()
        {
            return SourceRecoTypeId + " -> " + TargetRecoTypeId;
        }

        [System.Xml.Serialization.XmlAttribute("RecoTypeImport")]
        public string SourceRecoTypeId { get; set; }

        [System.Xml.Serialization.XmlAttribute("RecoType")]
        public string TargetRecoTypeId { get; set; }
    }

    /// <summary>
    /// A plain pair of reco type and material, filled through the DefaultReconstruction and
    /// HealthyToothReconstruction fields.
    /// </summary>
    public class Reconstruction
    {
        public string RecoType;
        public string Material;
    }
}
