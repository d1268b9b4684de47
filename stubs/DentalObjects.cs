// A plain stand-in of the host program's dental objects and tooth work selection
// (SylaNex.DentalObjects, SylaNex.ToothWorkSelection), not the host itself: only the members that
// the plug-in calls.
using log4net;
using SylaNex.Base.WorkParameters.Model;
using SylaNex.Base.WorkParameters.Model.Materials;
using SylaNex.Base.WorkParameters.Model.Treatment.Parameters;
using SylaNex.DataAccess.Model.Treatment.Parameters;

namespace SylaNex.DentalObjects
{
    /// <summary>
    /// No dialogs here: the text goes to the console and the log.
    /// </summary>
    public class ExoMessageBox
    {
        public static void Show(string text)
        {
            Console.WriteLine(text);
            LogManager.GetLogger(typeof(ExoMessageBox)).Info(text);
        }
    }
}

namespace SylaNex.DentalObjects.Utils
{
    public class ToothWorkHelper
    {
        /// <summary>
        /// The work type's definitions whose material belongs to one of the material classes.
        /// </summary>
        public static IList<WorkDefinition> FindWorkDefinitionFromMaterialClass(WorkType workType, List<string> materialClasses, string materialFilter, WorkParamsInfo workParamsInfo)
        {
            return workType.UsedMaterials.Where(wd => wd.Material.MaterialClasses.Any(materialClasses.Contains)).ToList();
        }
    }
}

namespace SylaNex.ToothWorkSelection
{
    public class Helper
    {
        /// <summary>
        /// A tooth work parameter holding the parameter's short name and the chosen value.
        /// </summary>
        public static TextualToothWorkParameter ConvertTextualWorkTypeParameter(TextualWorkTypeParameter parameter, WorkDefinition workDefinition, ParamTextValue value,
            Func<string, string, string> translate, WorkParamsInfo workParamsInfo)
        {
            return new TextualToothWorkParameter
            {
                ParameterString = parameter.Parameter.ShortName,
                Value = translate(parameter.Parameter.ShortName, value?.ShortName)
            };
        }
    }
}
