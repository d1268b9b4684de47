/*
 * XML-bound pair that maps a typeId attribute to an ImplantType attribute value.
 */
using System;
using System.Xml.Serialization;

namespace SylaNex.Trios.Model.Mapping
{
	public class ImplantTypeMapping
	{
		[XmlAttribute("typeId")]
		public String TypeId	{ get; set; }

		[XmlAttribute("ImplantType")]
		public String ImplantType { get; set; }
	}
}
