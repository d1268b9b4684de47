namespace SylaNex.Trios.Model.Trios
{
    /// <summary>
    /// Undefined is 0, so an unset value is Undefined. The numbers are explicit, so reordering the
    /// members does not change their values.
    /// </summary>
    public enum FileAttachmentType
    {
        Undefined = 0,
        /// <summary>
        /// screen shot of the scan object
        /// </summary>
        Image = 1,
        /// <summary>
        /// screen shot of the scan project
        /// </summary>
        ImageOverlay = 2,
        /// <summary>
        /// Trios 3d model
        /// </summary>
        _3DModel = 3,
        /// <summary>
        /// abutment and/or tooth library information
        /// </summary>
        ImplantPositionXml = 4
    }
}
