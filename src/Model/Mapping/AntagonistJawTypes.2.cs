/*
 * Two jaw options for an antagonist, with SingleJaw as the zero default.
 */
namespace SylaNex.Trios.Model.Mapping
{
    public enum AntagonistJawTypes
    {
        SingleJaw = 0,
        BothJaws,
    }
}
