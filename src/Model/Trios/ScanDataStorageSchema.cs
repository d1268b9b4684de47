namespace SylaNex.Trios.Model.Trios
{
    /// <summary>
    /// Unknown is 0 and is also the default for an unset value. The remaining members take implicit
    /// values 1 to 4, so inserting a member before Ag shifts the later values.
    /// </summary>
    public enum ScanDataStorageSchema
    {
        /// <summary>
        /// earlier Trios version
        /// 
        /// file extension: 3oxz
        /// data structure: zip container, internal file and directory structure as defined by Trios
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// later Trios version
        /// 
        /// file extension: 3oxz
        /// data structure: zip container, internal file and directory structure as defined by Trios
        /// </summary>
        Direct,

        /// <summary>
        /// Trios version/configuration with changed file extension
        /// 
        /// file extension: <dm-filename>
        /// data structure: zip container, internal file and directory structure:
        ///   "nativedata/<original-trios-filename>"
        ///   "prescription/<dm-filename>.xml"
        /// 
        /// </summary>
        ChangedExtension,

        /// <summary>
        /// Trios version/configuration for DentalManager project
        /// 
        /// file extension: <dm-filename>
        /// data structure: zip container, internal file and directory structure:
        ///   "nativedata/<original-trios-filename>"
        ///   "attachment/<attachment-filename>"
        ///   "prescription/<dm-filename>.xml"
        /// 
        /// prescription is stored in the XmlElement attribute of the DMPrescription object
        /// </summary>
        DentalManager,

        /// <summary>
        /// Trios version/configuration with zip file per order
        /// 
        /// file extension: <dm-filename>.zip
        /// data structure: zip container, internal file and directory structure:
        ///   "<same random directory name as zip file>/<original-trios-filename>"
        ///   "<same random directory name as zip file>/<attachment-filename>"
        /// 
        /// prescription is stored under "prescription.html" file under the zip file name
        /// </summary>
        Ag,
    }
}
