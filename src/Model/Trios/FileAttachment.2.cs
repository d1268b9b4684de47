/*
 * One attachment entry of a project XML, with AttachmentType turning the raw AttachmentType
 * element text into a FileAttachmentType value.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace SylaNex.Trios.Model.Trios
{
    public class FileAttachment
    {
        [XmlElement("ID")]
        public Guid Id { get; set; }

        [XmlElement("Name")]
        public String FileName { get; set; }

        [XmlElement("Path")]
        public String FilePath { get; set; }

        public String FileType { get; set; }
            
		[XmlElement("AttachmentType")]
		public String AttachmentTypeString { get; set; }

        [XmlElement("Timestamp")]
        public DateTime CreationTime { get; set; }


		/// <summary>
		/// convert string value of xml element into a valid AttachmentType
		/// </summary>
		public FileAttachmentType? AttachmentType
		{
			get
			{
				String actual = AttachmentTypeString;
				if (String.IsNullOrEmpty(actual))
				{
					return FileAttachmentType.Undefined;
				}
				// Text that starts with a digit gets a leading underscore, because enum member
				// names cannot begin with a digit; e.g. "3D" is parsed as "_3D".
				if (Regex.IsMatch(actual, "^[0-9]"))
				{
					actual = "_" + actual;
				}
				var result = FileAttachmentType.Undefined;
				// Parsing is case-sensitive; unmatched text makes TryParse write the enum's
				// default value into result.
				Enum.TryParse(actual, out result); 
				return result;
			}
		}

    }
}
