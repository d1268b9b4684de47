/*
 * Represents a deserialized project: order id, the nested restoration order and the file
 * attachments. GetTopLevelImages filters image attachments that lie directly in the project
 * folder. GetTrios3DImageFiles2DentalProjectMapping turns those images into a map from lowercased
 * full path to a file name for a dental project. ProjectFileName must be set first, because the
 * folder comes from it.
 */
using DentalConfig;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace SylaNex.Trios.Model.Trios
{
    public class TriosProject
    {
        /// <summary>
        /// Matched case-insensitively against FileType. The bare "Image" is accepted alongside the
        /// two MIME types.
        /// </summary>
        private string[] _allowedImageTypes = new[] { "image/png", "Image", "image/jpg" };

        [XmlElement("OrderID")]
        public Guid OrderId { get; set; }

        public InnerOrder InnerOrder { get; set; }

        [XmlArray("Attachments")]
        [XmlArrayItem("Attachment")]
        public List<FileAttachment> FileAttachmentList { get; set; }

        public string ProjectFileName { get; set; }

        /// <summary>
        /// An attachment counts as top-level when FilePath has no folder part: "sideview.png"
        /// passes, but "img\sideview.png" does not. Returns an empty list when there are no
        /// attachments.
        /// </summary>
        public List<FileAttachment> GetTopLevelImages()
        {
            List<FileAttachment> list = new List<FileAttachment>();
            if (FileAttachmentList == null || FileAttachmentList.Count == 0)
            {
                return list;
            }

            return
                FileAttachmentList.Where(
                    attachment =>
                        Path.GetFileName(attachment.FilePath) == attachment.FilePath &&
                        _allowedImageTypes.Contains(attachment.FileType, StringComparer.InvariantCultureIgnoreCase)).ToList();
        }

        /// <summary>
        /// Renaming uses FileName, while the key uses FilePath. With name "P1", "UpperJawScan.png"
        /// becomes "P1-upperjaw.png", "SideView.jpg" becomes "P1-biteregister.jpg", and "photo.png"
        /// becomes "P1-photo.png".
        /// </summary>
        public Dictionary<string, string> GetTrios3DImageFiles2DentalProjectMapping(string dentalProjectName)
        {
            var mapping = new Dictionary<string, string>();

            var topImageAttachments = GetTopLevelImages();
            var dirName = Path.GetDirectoryName(ProjectFileName);

            foreach (var topImage in topImageAttachments)
            {
                var filename = topImage.FileName;
                var dentalProjectFileName = "";
                var imageNameNoExt = Path.GetFileNameWithoutExtension(filename).ToLowerInvariant();
                var ext = Path.GetExtension(filename);

                switch (imageNameNoExt)
                {
                    case "lowerjawscan":
                        dentalProjectFileName = string.Format("{0}-{1}{2}", dentalProjectName, "lowerjaw", ext);
                        break;
                    case "upperjawscan":
                        dentalProjectFileName = string.Format("{0}-{1}{2}", dentalProjectName, "upperjaw", ext);
                        break;
                    case "sideview":
                        dentalProjectFileName = string.Format("{0}-{1}{2}", dentalProjectName, "biteregister", ext);
                        break;
                    default:
                        dentalProjectFileName = string.Format("{0}-{1}", dentalProjectName, filename);
                        break;

                }

                if (dentalProjectFileName != "")
                {
                    var absoluteFullName = Path.Combine(dirName, topImage.FilePath).ToLowerInvariant();
                    // When two attachments resolve to the same lowercased path, the first mapping
                    // is kept.
                    if (!mapping.ContainsKey(absoluteFullName))
                    {
                        mapping.Add(absoluteFullName, dentalProjectFileName);
                    }
                }
            }

            return mapping;
        }
    }

    public class InnerOrder
    {
        public RestorationOrder RestorationOrder { get; set; }
    }
}
