/*
 * Represents one tooth's work entry from XML (work type id, tooth number and type class) and
 * derives display text and an implant type from it. The mesial connector flag depends on the
 * owning ToothWorkBlock having been assigned.
 */
using System.Xml;
using System.Xml.Serialization;
using DentalConfig;


namespace SylaNex.Trios.Model.Trios
{
    public class ToothWorkInfo
    {
        [System.Xml.Serialization.XmlAttribute("typeID")]
        public string WorkTypeId { get; set; }
        public ToothWorkBlock ToothWorkBlock { get; set; }
        public string WorkTypeDescription
        {
            get
            {
                string retval = WorkTypeId;
                // Starts from the raw id and replaces it only when the key id + ".Reconstruction"
                // translates, e.g. id X looks up "X.Reconstruction".
                ConfigBase.Translation.TryTranslate(WorkTypeId + ".Reconstruction", ref retval);
                return retval;
            }
        }
        public bool MesialConnector
        {
            get
            {
                if (ToothWorkBlock == null)
                {
                    return false;
                }
                // Needs both a connector marker (an id, or a type other than None) and a mesial
                // neighbour in the same block. A null block always means no connector.
                return (ToothWorkBlock.ConnectorId != null || ToothWorkBlock.ConnectorType != ConnectorType.None) && ToothWorkBlock.GetMesial(this) != null;
            }
        }

        [System.Xml.Serialization.XmlAttribute("uNN")]
        public int ToothNumberUN { get; set; }
        public int ToothNumber
        {
            get
            {
                // Zero means no tooth number was given and is returned as is, without conversion.
                if(ToothNumberUN == 0)
                {
                    return 0;
                }
                return I18nProvider.GetToothNumberFDI(ToothNumberUN);
            }
        }
        public string ToothIdLocalized
        {
            get
            {
                // Uses the converted ToothNumber, so an unset tooth passes 0 through for display.
                return I18nProvider.GetToothNumberForDisplay(ToothNumber);
            }
        }

        [System.Xml.Serialization.XmlAttribute("typeClass")]
        public string ReconstructionTypeString { get; set; }

        public string GetImplantType(SylaNex.Trios.Model.Mapping.MappingDB mappingDB)
        {
            if (mappingDB == null)
            {
                return null;
            }
            // First step of the chain: the mapping keyed by this entry's work type id; a null or
            // empty ImplantType there counts as no result.
            SylaNex.Trios.Model.Mapping.ImplantTypeMapping implantTypeMapping = mappingDB.GetImplantTypeMapping(WorkTypeId);
            string implantType = null;
            if (implantTypeMapping != null)
            {
                implantType = implantTypeMapping.ImplantType;
            }

            if (string.IsNullOrEmpty(implantType))
            {
                // Second step, by type class, tried only when the id lookup gave nothing usable.
                var implantTypeClassMapping = mappingDB.GetImplantTypeFallbackValue(this.ReconstructionTypeString);
                if (implantTypeClassMapping != null)
                {
                    implantType = implantTypeClassMapping.ImplantType;
                }
            }

            if (string.IsNullOrEmpty(implantType))
            {
                // Last step; the default itself may be null, and is then returned.
                implantType = mappingDB.DefaultImplantType;
            }
            return implantType;
        }

        public override string ToString()
        {
            return string.Format("{0}: {1}/{2}", ToothNumberUN, WorkTypeId, ReconstructionTypeString);
        }
    }
}
