/*
 * XML-bound pair mapping a TypeClass attribute to a RecoType string; ToString shows them as
 * "TypeClass -> RecoType".
 */
using System.Xml.Serialization;

namespace SylaNex.Trios.Model.Mapping
{
	public class TypeClassMapping
	{
		[XmlAttribute("TypeClass")]
		public string TriosReconstructionType { get; set; }

		[XmlAttribute("RecoType")]
		public string RecoType { get; set; }

        public override string ToString()
        {
            return TriosReconstructionType + " -> " + RecoType;
        }

    }
}
