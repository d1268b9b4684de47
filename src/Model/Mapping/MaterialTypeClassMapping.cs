/*
 * XML-bound pair mapping a typeId attribute to a Material attribute, which ToString joins as
 * "typeId -> Material".
 */
using System;
using System.Xml.Serialization;

namespace SylaNex.Trios.Model.Mapping
{
	public class MaterialTypeClassMapping
    {
	    [XmlAttribute("typeId")]
	    public String TypeId { get; set; }

        [XmlAttribute("Material")]
        public String Material { get; set; }

        public override string ToString()
        {
            return TypeId + " -> " + Material;
        }

    }
}
