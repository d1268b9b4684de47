/*
 * Reads an order message from a file and checks that the nested path down to the restoration order
 * is present. It then stamps the project name on the order and links each scan file back to its
 * tooth block. Call the methods in this order: Load, then Validate, then Setup. Setup dereferences
 * the whole chain without checks, so running it before Validate passes can throw
 * NullReferenceException.
 */
using System.Xml;
using System.Xml.Serialization;
using DentalConfig;
using System.IO;

namespace SylaNex.Trios.Model.Trios
{
    /// <summary>
    /// Root elements must carry this XML namespace, or deserialization will not match them.
    /// </summary>
    [XmlRoot("OrderExchangeMessage", Namespace = "http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public class OrderExchangeMessage
    {
        public Command Command { get; set; }

        [XmlAttribute("version")]
        public string Version { get; set; }
        
        /// <summary>
        /// Walks the chain from the top and throws ArgumentNullException for the first missing
        /// link, named by its parameter name; an empty ToothWorkBlocks list passes.
        /// </summary>
        public void Validate()
        {
            if (Command == null)
                throw new System.ArgumentNullException("Command");

            if (Command.AddOrderRequest == null)
                throw new System.ArgumentNullException("AddOrderRequest");

            if (Command.AddOrderRequest.Order == null)
                throw new System.ArgumentNullException("Order");

            if (Command.AddOrderRequest.Order.InnerOrder == null)
                throw new System.ArgumentNullException("InnerOrder");

            if (Command.AddOrderRequest.Order.InnerOrder.RestorationOrder == null)
                throw new System.ArgumentNullException("RestorationOrder");

            if (Command.AddOrderRequest.Order.InnerOrder.RestorationOrder.OrderInfo == null)
                throw new System.ArgumentNullException("OrderInfo");

            if (Command.AddOrderRequest.Order.InnerOrder.RestorationOrder.ToothWorkBlocks == null)
                throw new System.ArgumentNullException("ToothWorkBlocks");
        }

        /// <summary>
        /// Both the order and the restoration order receive the same file name. The back-reference
        /// set on each scan file lets a scan file find its owning block later.
        /// </summary>
        public void Setup(string triosProjectName)
        {
            Command.AddOrderRequest.Order.ProjectFileName = triosProjectName;
            Command.AddOrderRequest.Order.InnerOrder.RestorationOrder.ProjectFileName = triosProjectName;

            var blocks = Command.AddOrderRequest.Order.InnerOrder.RestorationOrder.ToothWorkBlocks;

            // Blocks with null ScanFiles are skipped.
            if (blocks != null)
            {
                foreach (var block in blocks)
                {
                    if (block.ScanFiles != null)
                    {
                        foreach (var scanFile in block.ScanFiles)
                        {
                            scanFile.ToothBlock = block;
                        }
                    }
                }
            }
        }

        public static OrderExchangeMessage Load(string fileName)
        {
            OrderExchangeMessage order = null;
            System.Xml.Serialization.XmlSerializer reader = ConfigBase.GetXmlSerializer(typeof(OrderExchangeMessage));

            // FileShare.ReadWrite lets the file be opened while another process still has it open
            // for writing. DTDs are rejected and no external resolver is used.
            using (FileStream sr = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (XmlReader xmlReader = XmlReader.Create(sr, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                order = (OrderExchangeMessage)reader.Deserialize(xmlReader); ;
            }
            return order;
        }
    }
}
