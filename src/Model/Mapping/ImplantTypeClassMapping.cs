/*
 * XML-bound pair mapping a TypeClass attribute to an implant type; ToString joins the two with an
 * arrow, e.g. "A -> B".
 */
using System;
using System.Xml.Serialization;

namespace SylaNex.Trios.Model.Mapping
{
	public class ImplantTypeClassMapping
    {
	    [XmlAttribute("TypeClass")]
	    public String TriosReconstructionType { get; set; }

        [XmlAttribute("ImplantType")]
        public String ImplantType { get; set; }


        public override string ToString()
        {
            return TriosReconstructionType + " -> " + ImplantType;
        }

    }
}
