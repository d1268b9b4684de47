/*
 * One tooth entry of a work block: its work type id, tooth number and reconstruction type class.
 * Its helpers translate the work type, tell whether the tooth links to its mesial neighbour in the
 * same block, and resolve an implant type from a MappingDB.
 */
using System;
using System.Xml.Serialization;
using DentalConfig;
using SylaNex.Trios.Model.Mapping;

namespace SylaNex.Trios.Model.Trios
{
    public class ToothWorkInfo
    {
        [XmlAttribute("typeID")]
        public String WorkTypeId { get; set; }

        public ToothWorkBlock ToothWorkBlock { get; set; }


        public String WorkTypeDescription
        {
            get
            {
                var reco = WorkTypeId;
                DentalConfig.ConfigBase.Translation.TryTranslate(WorkTypeId + ".Reconstruction", ref reco);
                return reco;
            }
        }

        public bool MesialConnector
        {
            get
            {
                // RestorationOrder.Teeth sets this back link; while it is null the answer is
                // false.
                if (this.ToothWorkBlock == null)
                {
                    return false;
                }
                // A block with no LinkID and the un_join_inherit_level link type has no
                // connectors; otherwise a connector exists only if the mesial neighbour is in the
                // same block.
                if (this.ToothWorkBlock.ConnectorId == null && this.ToothWorkBlock.ConnectorType == ConnectorType.un_join_inherit_level)
                {
                    return false;
                }
                return this.ToothWorkBlock.GetMesial(this) != null;
            }
        }
        [XmlAttribute("uNN")]
        public Int32 ToothNumberUN { get; set; }

        public Int32 ToothNumber 
        {
            get
            {
                // uNN 0 means no tooth and stays 0 instead of being converted.
                if (ToothNumberUN == 0) { return 0; }
                return I18nProvider.GetToothNumberFDI(ToothNumberUN);
            }
        }

        public String ToothIdLocalized
        {
            get
            {
                return I18nProvider.GetToothNumberForDisplay(ToothNumber);
            }
        }

        [XmlAttribute("typeClass")]
        public String ReconstructionTypeString { get; set; }



        public String GetImplantType(MappingDB mappingDB)
        {
            if (mappingDB == null)
            {
                return null;
            }

            var implantTypeMapping = mappingDB.GetImplantTypeMapping(WorkTypeId);
            String implantType = null;
            if (implantTypeMapping != null)
            {
                implantType = implantTypeMapping.ImplantType;
            }

            // Lookup order is the typeID mapping, then the fallback for the typeClass, then the
            // database default; an empty string counts as not found at each step.
            if (string.IsNullOrEmpty(implantType))
            {
                // try max back compatibility
                var implantTypeClassMapping = mappingDB.GetImplantTypeFallbackValue(ReconstructionTypeString);
                if (implantTypeClassMapping != null)
                {
                    implantType = implantTypeClassMapping.ImplantType;
                }
            }

            if (string.IsNullOrEmpty(implantType))
            {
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
