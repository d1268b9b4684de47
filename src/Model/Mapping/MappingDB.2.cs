/*
 * Holds the mapping tables that are read from an XML document whose root element is
 * ScanImport03Mapping, plus default values stored as plain fields. Each lookup method scans one
 * list for the first entry whose key equals the given string. If the list is null it returns null,
 * and it also returns null when nothing matches, so callers must handle null in both cases. The
 * lists are independent, and no method reads another's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace SylaNex.Trios.Model.Mapping
{
    [XmlRoot("ScanImport03Mapping")]
    public class MappingDB
    {
        [XmlElement("AntagonistSettings")]
        public AntagonistMapping AntagonistSettings { get; set; }

        /// <summary>
        /// XmlArray plus XmlArrayItem puts the entries inside a MaterialMappings wrapper element,
        /// with one MaterialMapping child per entry; the other wrapped lists follow the same
        /// pattern.
        /// </summary>
        [XmlArray("MaterialMappings"), XmlArrayItem("MaterialMapping")]
        public List<MaterialMapping> MaterialMappingList { get; set; }

        [XmlArrayItem("RecoTypeMapping"), XmlArray("RecoTypeMappings")]
        public List<RecoTypeMapping> RecoTypeMappingList { get; set; }

        [XmlArray("ReconstructionTypeFallbacks"), XmlArrayItem("ReconstructionTypeFallback")]
        public List<TypeClassMapping> ReconstructionTypeFallbacks { get; set; }

        [XmlArrayItem("MaterialFallback"), XmlArray("MaterialFallbacks")]
        public List<MaterialTypeClassMapping> MaterialFromTypeClassFallbacks
        {
            get;
            set;
        }

        /// <summary>
        /// Public fields are serialized as child elements named after the field, like the
        /// properties above.
        /// </summary>
        public Reconstruction DefaultReconstruction;
        public Reconstruction HealthyToothReconstruction;
        public string DefaultMaterial;

        public String DefaultImplantType;
        
        /// <summary>
        /// XmlElement on a list writes the entries directly under the root with no wrapper element,
        /// unlike the other lists.
        /// </summary>
        [XmlElement("ImplantTypeMapping")]
        public List<ImplantTypeMapping> ImplantTypeMapping { get; set; }

        [XmlArrayItem("ImplantTypeFallback"), XmlArray("ImplantTypeFallbacks")]
        public List<ImplantTypeClassMapping> ImplantTypeFallbacks
        {
            get;
            set;
        }

        /// <summary>
        /// Comparison uses string ==, so it is ordinal and case-sensitive. If the list holds
        /// duplicate keys, the first one in document order wins.
        /// </summary>
        public TypeClassMapping GetRecoFallbackValue(string type)
        {
            if (ReconstructionTypeFallbacks == null)
            {
                return null;
            }

            return ReconstructionTypeFallbacks.FirstOrDefault(f => f.TriosReconstructionType == type);
        }

        public RecoTypeMapping GetRecoTypeMapping(String recoTypeId)
        {
            if (RecoTypeMappingList == null)
            {
                return null;
            }

            return RecoTypeMappingList.FirstOrDefault(e => e.SourceRecoTypeId == recoTypeId);
        }
        
        public MaterialMapping GetMaterialMapping(String materialId)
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

        /// <summary>
        /// The property is read once into a local, and the null check and the search both use that
        /// copy.
        /// </summary>
        internal ImplantTypeMapping GetImplantTypeMapping(string recoTypeId)
        {
            var map = this.ImplantTypeMapping;
            if (map == null)
            {
                return null;
            }

            return map.FirstOrDefault(e => e.TypeId == recoTypeId);
        }

        internal ImplantTypeClassMapping GetImplantTypeFallbackValue(string type)
        {
            if (ImplantTypeFallbacks == null)
            {
                return null;
            }

            return ImplantTypeFallbacks.FirstOrDefault(f => f.TriosReconstructionType == type);
        }
    }
}
