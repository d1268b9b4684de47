/*
 * Carries the order and patient header fields of a restoration order as strings. XmlElement names
 * map the underscored and ID-suffixed XML tags onto the properties, and properties without an
 * attribute use their own names as element names.
 */
using System.Xml.Serialization;


namespace SylaNex.Trios.Model.Trios
{
    public class OrderInfo
    {
        public string ThreeShapeOrderNo { get; set; }
        [XmlElement("Patient_LastName")]
        public string PatientLastName { get; set; }
        [XmlElement("Patient_FirstName")]
        public string PatientFirstName { get; set; }
        [System.Xml.Serialization.XmlElement("ClinicID")]
        public string ClinicId { get; set; }
        [System.Xml.Serialization.XmlElement("Comments")]
        public string Notes { get; set; }

        [System.Xml.Serialization.XmlElement("OperatorID")]
        public string OperatorId { get; set; }
        public string LabOperator { get; set; }
        public string OrderImportance { get; set; }
        public string ScanSource { get; set; }
        [System.Xml.Serialization.XmlElement("CaseTypeID")]
        public string CaseTypeId { get; set; }

        public string Material { get; set; }
        /// <summary>
        /// Kept as raw text; no date parsing happens here.
        /// </summary>
        public string DeliveryDate { get; set; }
    }
}
