/*
 * A RecoTypeImport→RecoType pair that MappingDB.GetRecoTypeMapping looks up by SourceRecoTypeId.
 */
using System.Xml.Serialization;

namespace SylaNex.Trios.Model.Mapping
{
    public class RecoTypeMapping
    {
        [XmlAttribute("RecoTypeImport")]
        public string SourceRecoTypeId { get; set; }

        [XmlAttribute("RecoType")]
        public string TargetRecoTypeId { get; set; }

        public override string ToString()
        {
            return SourceRecoTypeId + " -> " + TargetRecoTypeId;
        }
    }
}
