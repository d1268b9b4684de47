/*
 * Describes one attached file as read from XML, and turns its free-text AttachmentType element
 * into a FileAttachmentType value.
 */
using System;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using SylaNex.DentalObjects;

namespace SylaNex.Trios.Model.Trios
{
    public class FileAttachment
    {
        [System.Xml.Serialization.XmlElement("ID")]
        public Guid Id { get; set; }
        [System.Xml.Serialization.XmlElement("Name")]
        public string FileName { get; set; }
        [System.Xml.Serialization.XmlElement("Path")]
        public string FilePath { get; set; }
        public string FileType { get; set; }
        [System.Xml.Serialization.XmlElement("AttachmentType")]
        public string AttachmentTypeString { get; set; }
        public FileAttachmentType? AttachmentType
        {
            get
            {
                string attachmentTypeString = AttachmentTypeString;
                if (string.IsNullOrEmpty(attachmentTypeString))
                {
                    return FileAttachmentType.Undefined;
                }

                // Enum member names cannot begin with a digit, so a leading digit gets an
                // underscore prefix, e.g. a value "2x" is parsed as "_2x".
                if (Regex.IsMatch(attachmentTypeString, "^[0-9]"))
                {
                    attachmentTypeString = "_" + attachmentTypeString;
                }
                FileAttachmentType retval = FileAttachmentType.Undefined;
                // The parse is case-sensitive; on failure TryParse writes the enum's zero value
                // into retval, and this getter never returns null despite its nullable type.
                Enum.TryParse(attachmentTypeString, out retval);
                return retval;
            }
        }
        [System.Xml.Serialization.XmlElement("Timestamp")]
        public DateTime CreationTime { get; set; }
    }

}
