/*
 * A MaterialImport→Material pair that GetMaterialMapping in MappingDB looks up by
 * SourceMaterialId.
 */
using System;
using System.Xml.Serialization;

namespace SylaNex.Trios.Model.Mapping
{
    public class MaterialMapping
    {
        [XmlAttribute("MaterialImport")]
        public String SourceMaterialId { get; set; }

        [XmlAttribute("Material")]
        public String TargetMaterialId { get; set; }

        /// <summary>
        /// For source "A" and target "B" this yields "A -&gt; B".
        /// </summary>
        public override string ToString()
        {
            return SourceMaterialId + " -> " + TargetMaterialId;
        }
    }
}
