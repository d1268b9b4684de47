/*
 * The order-level info fields. Properties without XmlElement use the property name as the element
 * name. ClinicId is an int, so an empty or non-numeric ClinicID element makes deserialization fail
 * instead of yielding a value.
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

        [XmlElement("ClinicID")]
        public int ClinicId { get; set; }
        [XmlElement("Comments")]
        public string Notes { get; set; }
        [XmlElement("OperatorID")]
        public string OperatorId { get; set; }
        public string LabOperator { get; set; }
        public string OrderImportance { get; set; }
        public string ScanSource { get; set; }
        [XmlElement("CaseTypeID")]
        public string CaseTypeId { get; set; }
        public string Material { get; set; }
    }
}
