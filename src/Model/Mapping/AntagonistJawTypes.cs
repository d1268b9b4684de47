namespace SylaNex.Trios.Model.Mapping
{
    /// <summary>
    /// Categorization of the opposing jaw for TriosDB scans.
    /// </summary>
    public enum AntagonistJawTypes
    {
        /// <summary>
        /// The opposing jaw is only classed as a single jaw or both jaws.
        /// </summary>
        SingleJaw,
        BothJaws
    }
}
