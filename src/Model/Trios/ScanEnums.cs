namespace SylaNex.Trios.Model.Trios
{
    /// <summary>
    /// type of the connector. In 3Shape kernel this structured is called CadMod::ConnectorType (is in cadkernel.dll).
    /// </summary>
    public enum ConnectorType
    {
        /// <summary>
        /// no connector; this is another point of view but enumerable describes all types of connectors
        /// which can be read from TriosDB as well as from 3Shape scan xml files
        /// </summary>
        None = 0,
        /// <summary>
        /// crossing tooth positions are declined
        /// </summary>
        Connector = 1,
        /// <summary>
        /// crossing tooth positions are accepted
        /// </summary>
        Waxup = 2,
        /// <summary>
        /// puzzle from surveyor, Connector planned in ExoCAD
        /// </summary>
        Bar = 3,
        /// <summary>
        /// aglign technology
        /// </summary>
        Offset = 4
    }

    /// <summary>
    /// Schema types if scans data storage. 
    /// </summary>
    public enum ScanDataStorageSchema
    {
        /// <summary>
        /// Unknown is 0, so a default-initialized value reads as Unknown.
        /// </summary>
        Unknown = 0, // cannot estimate schema or not supported
        Direct = 1, // directly .xml, .stl, .csus, ...
        ChangedExtension = 2, // .xml as .scan
        /// <summary>
        /// DentalManager and Ag are both zip files. Only this value tells them apart, not the file
        /// extension.
        /// </summary>
        DentalManager = 3, // zip file
        Ag = 4 // zip file
    }

    /// <summary>
    /// Similar groupings exist in different file types (e.g. pre-prep in prep, wax-up and impression in Ortho).
    /// Therefor the ScanType sometimes refers to multiple TriosDB scanTypes
    /// </summary>
    public enum ScanType
    {
        /// <summary>
        /// UnknownExo is 0 and so the default value. None (1) is a separate case meaning no scan
        /// type is known.
        /// </summary>
        UnknownExo = 0, // an Exocad Preparation object type not supported by TriosDB
        None = 1,  //No scanType is known for scans of this type
        /// <summary>
        /// Every member has an explicit number, so adding or reordering members doesn't shift
        /// existing values.
        /// </summary>
        Preparation = 2,
        Antagonist = 3,
        Waxup = 4,
        GenericDoublePrep = 5,
        GenericPrePrep = 6,
        FullArch = 7,
        WaxupBridge = 8,
        AntagonistModel = 9,
        PreparationImpression = 10,
        AbutmentAlignment = 11,
        ImpSingleTray = 12,
        ImpPostTripleTray = 13,
        ImpAntTripleTray = 14,
        OcclusionBite = 15,
        ImpFrontBite = 16,
        Face = 17,
        Posts = 18,
        UpperJaw = 19,
        LowerJaw = 20
    }

    /// <summary>
    /// The kind of an <see cref="SylaNex.Trios.Model.Trios.FileAttachment"/>.
    /// </summary>
    public enum FileAttachmentType
    {
        /// <summary>
        /// Unspecified.
        /// </summary>
        Undefined,
        /// <summary>
        /// An RGB image attached to a scan.
        /// </summary>
        Image,
        /// <summary>
        /// An overlay recorded with the image.
        /// </summary>
        ImageOverlay,
        /// <summary>
        /// A 3D model.
        /// </summary>
        _3DModel,
        /// <summary>
        /// Implant positions as XML.
        /// </summary>
        ImplantPositionXml
    }
}
