/*
 * Wraps the Order element; Command nests this inside the order message.
 */
using System.Xml.Serialization;

namespace SylaNex.Trios.Model.Trios
{
    public class AddOrderRequest
    {
        [XmlElement("Order")]
        public TriosProject Order { get; set; }
    }

    public class Command
    {
        public AddOrderRequest AddOrderRequest { get; set; }
    }
}
