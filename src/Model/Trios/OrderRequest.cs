/*
 * Reads an OrderExchangeMessage from XML and hands out the order it carries. Calls go in order:
 * Load, then Validate, which picks the add or update request and checks the nested chain down to
 * OrderInfo and ToothWorkBlocks. Setup then runs on the returned project, recording the project
 * file name and linking each scan file back to its tooth block. Setup dereferences
 * InnerOrder.RestorationOrder without checks, so it relies on Validate having passed.
 */
using System;
using System.Xml.Serialization;
using DentalConfig;

namespace SylaNex.Trios.Model.Trios
{
    public class AdditionalInfoItem
    {
        [XmlAttribute("key")]
        public string Key { get; set; }
        [XmlAttribute("value")]
        public string Value { get; set; }
        [XmlAttribute("datatype")]
        public string DataType { get; set; }
        /// <summary>
        /// Formats as key=value/datatype, e.g. key A, value 1, datatype int gives "A=1/int".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}={1}/{2}", Key, Value, DataType);
        }

    }

    /// <summary>
    /// Abstract, so XmlSerializer only builds it through the concrete AddOrderRequest and
    /// UpdateOrderRequest properties of Command.
    /// </summary>
    public abstract class OrderRequest
    {
        [XmlElement("Order")]
        public TriosProject Order { get; set; }
    }
    public class AddOrderRequest : OrderRequest
    {
    }

    public class UpdateOrderRequest : OrderRequest
    {
    }


    public class Command
    {
        public AddOrderRequest AddOrderRequest { get; set; }
        public UpdateOrderRequest UpdateOrderRequest { get; set; }
    }

    [System.Xml.Serialization.XmlRootAttribute("OrderExchangeMessage", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public class OrderExchangeMessage
    {
        public Command Command { get; set; }
        [System.Xml.Serialization.XmlAttributeAttribute("version")]
        public string Version { get; set; }

        public OrderRequest Validate()
        {
            if (Command == null)
            {
                throw new ArgumentNullException("Command");
            }

            // An add request takes precedence; the update request is used only when no add request
            // is present.
            OrderRequest orderRequest = Command.AddOrderRequest;
            if (orderRequest == null)
            {
                orderRequest = Command.UpdateOrderRequest;
            }

            if (orderRequest == null)
            {
                // The whole sentence is passed as the parameter name, so it shows up as ParamName
                // in the exception.
                throw new ArgumentNullException("AddOrderRequest or UpdateOrderRequest is missing");
            }
            if (orderRequest.Order == null)
            {
                throw new ArgumentNullException("Order");
            }
            if (orderRequest.Order.InnerOrder == null)
            {
                throw new ArgumentNullException("InnerOrder");
            }
            if (orderRequest.Order.InnerOrder.RestorationOrder == null)
            {
                throw new ArgumentNullException("RestorationOrder");
            }
            if (orderRequest.Order.InnerOrder.RestorationOrder.OrderInfo == null)
            {
                throw new ArgumentNullException("OrderInfo");
            }
            if (orderRequest.Order.InnerOrder.RestorationOrder.ToothWorkBlocks == null)
            {
                throw new ArgumentNullException("ToothWorkBlocks");
            }
            return orderRequest;
        }

        /// <summary>
        /// Works on the project passed in, not on this message, and writes the file name on both
        /// the project and its restoration order.
        /// </summary>
        public void Setup(TriosProject triosProject, string triosProjectFileName)
        {
            triosProject.ProjectFileName = triosProjectFileName;
            triosProject.InnerOrder.RestorationOrder.ProjectFileName = triosProjectFileName;

            var toothWorkBlocks = triosProject.InnerOrder.RestorationOrder.ToothWorkBlocks;

            if (toothWorkBlocks != null)
            {
                foreach (var toothBlock in toothWorkBlocks)
                {
                    if (toothBlock.ScanFiles != null)
                    {
                        foreach (var scanFile in toothBlock.ScanFiles)
                        {
                            // Back-reference from each scan file to the block that contains it;
                            // blocks with a null scan file list, or a null block list, are
                            // skipped.
                            scanFile.ToothBlock = toothBlock;
                        }
                    }
                }
            }
        }

        public static OrderExchangeMessage Load(string fileName)
        {
            OrderExchangeMessage result = null;
            var serializer = ConfigBase.GetXmlSerializer(typeof(OrderExchangeMessage));

            // Read-only open that still tolerates other processes holding the file open for
            // writing; a missing file throws.
            using (var fileStream = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                result = (OrderExchangeMessage)serializer.Deserialize(fileStream);
            }
            return result;
        }
    }
}
