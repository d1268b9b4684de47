/*
 * XML-bound material for IMaterial: the element text gives Name and the displayName attribute
 * gives DisplayName.
 */
using SylaNex.Import.Common.Model;
using solverenGui;
using System.Xml.Serialization;

namespace SylaNex.Trios.Model.Trios
{
    public class TriosMaterial : IMaterial
    {
        [XmlText]
        public string Name { get; set; }

        [XmlAttribute("displayName")]
        public string DisplayName { get; set; }
    }
}
