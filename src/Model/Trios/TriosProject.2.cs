/*
 * Project XML root holding the order id, an inner order that wraps the RestorationOrder, and a
 * list of attachments. GetTrios3DImageFiles2DentalProjectMapping takes the top-level image
 * attachments from GetTopLevelImages and maps each path in the project directory to a new name
 * prefixed with the given project name. Paths that resolve outside that directory are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace SylaNex.Trios.Model.Trios
{
    public class TriosProject
    {
        [XmlElement("OrderID")]
        public Guid OrderId { get; set; }

        public InnerOrder InnerOrder { get; set; }

        [XmlArrayItem("Attachment")]
        [XmlArray("Attachments")]
        public List<FileAttachment> FileAttachmentList { get; set; }

        public string ProjectFileName { get; set; }


        public List<FileAttachment> GetTopLevelImages()
		{
		    List<FileAttachment> result = new List<FileAttachment>();
            if (this.FileAttachmentList == null || this.FileAttachmentList.Count == 0)
            {
                return result;
            }
            // Top level means FilePath has no directory part; the type is matched ignoring case,
            // so "IMAGE/PNG" also passes.
            return this.FileAttachmentList.Where(attachment => Path.GetFileName(attachment.FilePath) == attachment.FilePath 
                && _allowedImageTypes.Contains(attachment.FileType, StringComparer.InvariantCultureIgnoreCase))
                .ToList();
		}

		private String[] _allowedImageTypes = new[] { "image/png", "Image" ,"image/jpg" };

		/// <summary>
		/// Resolves relativePath against dir and checks that the full path still starts with dir
		/// plus a trailing separator, so "..\x.png" is rejected; an empty dir means the current
		/// directory.
		/// </summary>
		private static bool IsInsideDirectory(string dir, string relativePath)
		{
			var baseDir = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			var fullPath = Path.GetFullPath(Path.Combine(baseDir, relativePath));
			return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// build a dictionary of all relevant files (2d images) with the file name that DentalManager expects to be there.
		/// </summary>
		/// <returns>Dictionary key -> lowercase path to the image file, value -> new file name after copy to dm project folder</returns>
		public Dictionary<string, string> GetTrios3DImageFiles2DentalProjectMapping(string dentalProjectName)
		{
		    Dictionary<string, string> iamgeFile2NewFileName = new Dictionary<string, string>();
			List<FileAttachment> imageFiles = GetTopLevelImages();
			string dir = Path.GetDirectoryName(this.ProjectFileName);
			foreach (var imageFile in imageFiles)
			{
				string fileName = imageFile.FileName;
				string attchmentDesc = "";
				string fileNameWitoutExt = Path.GetFileNameWithoutExtension(fileName).ToLowerInvariant();
				string ext = Path.GetExtension(fileName);
				// Known names, compared in lowercase without extension, get fixed suffixes, e.g.
				// project "P1" with "SideView.png" gives "P1-biteregister.png".
				switch (fileNameWitoutExt)
				{
					case "lowerjawscan":
						attchmentDesc = String.Format("{0}-{1}{2}", dentalProjectName, "lowerjaw", ext);
						break;
					case "upperjawscan":
						attchmentDesc = String.Format("{0}-{1}{2}", dentalProjectName, "upperjaw", ext);
						break;
					case "sideview":
						attchmentDesc = String.Format("{0}-{1}{2}", dentalProjectName, "biteregister", ext);
						break;
					default:
						// Other images keep their whole name after the prefix, e.g.
						// "P1-photo.jpg".
						attchmentDesc = String.Format("{0}-{1}", dentalProjectName, fileName);
						break;
				}
				// The new name comes from FileName while the source path comes from FilePath.
				if (attchmentDesc != "" && IsInsideDirectory(dir, imageFile.FilePath))
				{
                    // Keys are lowercased, so paths that differ only in case collapse to the first
                    // entry.
                    var key = Path.Combine(dir, imageFile.FilePath).ToLowerInvariant();
                    if (!iamgeFile2NewFileName.ContainsKey(key))
                    {
                        iamgeFile2NewFileName.Add(key, attchmentDesc);
                    }
				}

			}
			return iamgeFile2NewFileName;
		}
    }

    public class InnerOrder
    {
        public RestorationOrder RestorationOrder { get; set; }
    }
}
