/*
 * XML-bound mapping that holds, under one id attribute, a list of antagonist values keyed by jaw
 * type and looks a value up by jaw type.
 */
using System.Xml.Serialization;
using System.Linq;
using System.Collections.Generic;
using DentalConfig;

namespace SylaNex.Trios.Model.Mapping
{
    public class AntagonistMapping
	    {
	        [XmlAttribute("id")]
	        public string ParamId { get; set; }

			[XmlElement("Antagonist")]
            public List<Antagonist> AntagonistValues{ get; set; }

            public Antagonist GetAntagonistForAntagonistJawType(AntagonistJawTypes type)
            {
                // Returns the first entry whose jaw type matches, or null if none does;
                // AntagonistValues must be non-null here.
                return AntagonistValues.FirstOrDefault(o => o.JawType == type);
            }
	    }

    public class Antagonist
    {
        [XmlAttribute("type")]
        public AntagonistJawTypes JawType { get; set; }

        [XmlText]
        public string ValueString { get; set; }
    }
}
