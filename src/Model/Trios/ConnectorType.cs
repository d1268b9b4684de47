/*
 * Five connector kinds; None is zero and so the enum's default.
 */
namespace SylaNex.Trios.Model.Trios
{
    public enum ConnectorType
    {
        None = 0,
        Connector,
        Waxup,
        Bar,
        Offset
    }
}
