/*
 * XML-bound colour: the element text is Name and the displayName attribute is DisplayName.
 */
using SylaNex.BE;
using solverenGui;
using System.Xml.Serialization;

namespace SylaNex.Trios.Model.Trios
{
    public class TriosColor
    {
        [XmlText]
        public string Name { get; set; }

        [XmlAttribute("displayName")]
        public string DisplayName { get; set; }
    }
}
