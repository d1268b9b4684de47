// A plain stand-in of the host program's tooth services and shared types (SylaNex.BE, solverenGui,
// solverenScanManager), not the host itself: only the members that the plug-in calls.
using SylaNex.BE;

namespace SylaNex.BE
{
    public enum Jaws
    {
        Upper,
        Lower
    }
}

namespace solverenGui
{
    public interface IMaterial
    {
        string Name { get; }
        string DisplayName { get; }
    }
}

namespace solverenScanManager
{
    /// <summary>
    /// Tooth numbers are FDI numbers as text: quadrant and position, e.g. "23".
    /// </summary>
    public class ToothServices
    {
        /// <summary>
        /// Quadrants 1 and 2 are upper, 3 and 4 lower.
        /// </summary>
        public static Jaws GetJawForTooth(string toothId)
        {
            int quadrant = int.Parse(toothId) / 10;
            return quadrant == 1 || quadrant == 2 ? Jaws.Upper : Jaws.Lower;
        }

        public static bool AllToothInSameJaws(List<string> toothIds)
        {
            return toothIds.Select(GetJawForTooth).Distinct().Count() <= 1;
        }

        /// <summary>
        /// The neighbour toward the midline; a central incisor's is the other central (11 and 21,
        /// 31 and 41).
        /// </summary>
        public static string GetMesialToothIdForTooth(string toothId)
        {
            int quadrant = int.Parse(toothId) / 10;
            int position = int.Parse(toothId) % 10;
            if (position > 1)
            {
                return (quadrant * 10 + position - 1).ToString();
            }
            int otherQuadrant = quadrant % 2 == 1 ? quadrant + 1 : quadrant - 1;
            return (otherQuadrant * 10 + 1).ToString();
        }

        /// <summary>
        /// The tooth at the same position in the opposing quadrant: 1 and 4, 2 and 3.
        /// </summary>
        public static string GetAntagonistToothNumber(string toothId)
        {
            int quadrant = int.Parse(toothId) / 10;
            int position = int.Parse(toothId) % 10;
            return ((5 - quadrant) * 10 + position).ToString();
        }
    }
}
