// A plain stand-in of the host program's work parameters (SylaNex.Base.WorkParameters), not the
// host itself: only the members that the plug-in calls. The catalogue of work types and materials
// lives in memory; the host (here: the example or a test) fills WorkParamsInfo.Default.
using SylaNex.Base.WorkParameters.Model;
using SylaNex.Base.WorkParameters.Model.Materials;
using SylaNex.Base.WorkParameters.Model.Treatment;
using SylaNex.Base.WorkParameters.Model.Treatment.Parameters;

namespace SylaNex.Base.WorkParameters.DAO
{
    public interface IWorkTypeDAO
    {
        WorkType GetItem(string shortName);
    }

    public class WorkTypeDAO : IWorkTypeDAO
    {
        private readonly WorkParamsInfo _workParamsInfo;

        public WorkTypeDAO(WorkParamsInfo workParamsInfo)
        {
            _workParamsInfo = workParamsInfo;
        }

        public WorkType GetItem(string shortName)
        {
            return _workParamsInfo.WorkTypes.FirstOrDefault(workType => workType.ShortName == shortName);
        }
    }

    public class DAOFactory
    {
        public IWorkTypeDAO WorkTypeDAO { get; private set; }

        public static DAOFactory CreateFromWorkParams(WorkParamsInfo workParamsInfo)
        {
            return new DAOFactory { WorkTypeDAO = new WorkTypeDAO(workParamsInfo) };
        }
    }
}

namespace SylaNex.Base.WorkParameters.Model
{
    public class WorkParamsInfo : ICloneable
    {
        /// <summary>
        /// The catalogue that the host loaded.
        /// </summary>
        public static WorkParamsInfo Default { get; set; } = new WorkParamsInfo();

        public List<WorkType> WorkTypes { get; set; } = new List<WorkType>();

        public static WorkParamsInfo GetDefaultCopy()
        {
            return (WorkParamsInfo)Default.Clone();
        }

        public object Clone()
        {
            return new WorkParamsInfo { WorkTypes = new List<WorkType>(WorkTypes) };
        }
    }

    public class WorkType
    {
        public string ShortName { get; set; }
        public string WorkName { get; set; }
        public List<WorkDefinition> UsedMaterials { get; set; } = new List<WorkDefinition>();

        public WorkDefinition GetWorkDefinition(string materialShortName)
        {
            return UsedMaterials.FirstOrDefault(wd => wd.Material.ShortName == materialShortName);
        }
    }
}

namespace SylaNex.Base.WorkParameters.Model.Materials
{
    /// <summary>
    /// One material that a work type can be made of, with the work type's parameters for it.
    /// </summary>
    public class WorkDefinition
    {
        public WorkType WorkType { get; set; }
        public Material Material { get; set; }
        public List<NumericWorkTypeParameter> NumericParams { get; set; } = new List<NumericWorkTypeParameter>();
        public List<NumericEnumWorkTypeParameter> NumericEnumParams { get; set; } = new List<NumericEnumWorkTypeParameter>();
        public List<TextualWorkTypeParameter> TextualParams { get; set; } = new List<TextualWorkTypeParameter>();

        public List<NumericWorkTypeParameter> GetNumericParams(bool includeHidden)
        {
            return NumericParams;
        }

        public List<NumericEnumWorkTypeParameter> GetNumericEnumParams(bool includeHidden)
        {
            return NumericEnumParams;
        }

        public List<TextualWorkTypeParameter> GetTextualParams(bool includeHidden)
        {
            return TextualParams;
        }
    }

    public class Material
    {
        public string ShortName { get; set; }
        public string DisplayName { get; set; }
        public string FullName { get; set; }
        public MaterialImage MaterialImage { get; set; } = new MaterialImage();
        public List<MaterialParameter> MaterialParameters { get; set; } = new List<MaterialParameter>();
        public List<string> MaterialClasses { get; set; } = new List<string>();

        /// <summary>
        /// The catalogue's display name of the material, else the name itself.
        /// </summary>
        public static string Translate(string shortName)
        {
            return WorkParamsInfo.Default.WorkTypes.SelectMany(workType => workType.UsedMaterials)
                .Select(wd => wd.Material).FirstOrDefault(material => material.ShortName == shortName)?.DisplayName ?? shortName;
        }
    }

    public class MaterialImage
    {
        public string Name { get; set; }
        public string Base64Content { get; set; }
    }

    public class MaterialParameter
    {
        public string ShortName { get; set; }
        public string DefaultValue { get; set; }
    }
}

namespace SylaNex.Base.WorkParameters.Model.Treatment
{
    public class TextualTreatmentParameter
    {
        public static readonly TextualTreatmentParameterValue NO_DEFAULT_VALUE = new TextualTreatmentParameterValue { ShortName = "NoDefaultValue" };

        public string ShortName { get; set; }
        public TextualTreatmentParameterValue DefaultValue { get; set; }
        public List<TextualTreatmentParameterValue> ParameterValueList { get; set; } = new List<TextualTreatmentParameterValue>();
    }

    public class TextualTreatmentParameterValue
    {
        public string ShortName { get; set; }
    }
}

namespace SylaNex.Base.WorkParameters.Model.Treatment.Parameters
{
    public class NumericWorkTypeParameter
    {
        public string ShortName { get; set; }
        public double? Value { get; set; }
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
    }

    public class NumericEnumWorkTypeParameter
    {
        public string ShortName { get; set; }
        public NumericEnumValue Value { get; set; }
    }

    public class NumericEnumValue
    {
        public double Value { get; set; }
    }

    public class TextualWorkTypeParameter
    {
        public TextualParameter Parameter { get; set; }
        public ParamTextValue Value { get; set; }
        public List<ParamTextValue> ParameterList { get; set; } = new List<ParamTextValue>();
    }

    public class TextualParameter
    {
        public string ShortName { get; set; }
    }

    public class ParamTextValue
    {
        public string ShortName { get; set; }
    }
}
