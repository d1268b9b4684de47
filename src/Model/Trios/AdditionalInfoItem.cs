/*
 * A key/value/datatype triple that is read from XML attributes; none of the values are parsed or
 * checked.
 */
using System;
using System.Xml.Serialization;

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
        /// For key "k", value "1" and datatype "int" the result is "k=1/int"; null parts show as
        /// empty.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0}={1}/{2}", Key, Value, DataType);
        }
    }
}
