/*
 * Plain holder pairing a reconstruction type string with a material string.
 */
using System.Xml.Serialization;

namespace SylaNex.Trios.Model.Mapping
{
    public class Reconstruction
    {
        public string RecoType;
        public string Material;
    }
}
