/*
 * Main has an empty body and returns at once.
 */
namespace SylaNex.Trios
{
    class Program
    {
        static void Main(string[] args)
        {
        }
    }
}
