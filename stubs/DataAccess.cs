// A plain stand-in of the host program's data model and data access (SylaNex.DataAccess), not the
// host itself: only the members that the plug-in calls. What it stores lives in memory.
using SylaNex.Base.WorkParameters.Model;
using SylaNex.Base.WorkParameters.Model.Materials;
using SylaNex.Base.WorkParameters.Model.Treatment;
using SylaNex.DataAccess.Model;
using SylaNex.DataAccess.Model.Treatment;
using SylaNex.DataAccess.Model.Treatment.MaterialParameters;
using SylaNex.DataAccess.Model.Treatment.Parameters;
using SylaNex.DataAccess.Model.Treatment.TreatmentParameters;

namespace SylaNex.DataAccess
{
    public static class DAOFactory
    {
        public static PatientDAO PatientDAO { get; } = new PatientDAO();
        public static CustomWorkDefinitionDAO CustomWorkDefinitionDAO { get; } = new CustomWorkDefinitionDAO();
    }

    public class PatientDAO
    {
        public List<Patient> Patients { get; } = new List<Patient>();

        public IList<Patient> GetPatientList(int practiceId, int laboratoryId)
        {
            return Patients.Where(p => p.Practice.Id.PracticeId == practiceId && p.Practice.Laboratory.LaboratoryId == laboratoryId).ToList();
        }
    }

    public class CustomWorkDefinitionDAO
    {
        public List<CustomWorkDefinition> CustomWorkDefinitions { get; } = new List<CustomWorkDefinition>();

        public CustomWorkDefinition GetCustomWorkDefinition(string workType, string material, Practice practice)
        {
            return CustomWorkDefinitions.FirstOrDefault(cwd => cwd.WorkType == workType && cwd.Material == material && cwd.Practice == practice);
        }
    }
}

namespace SylaNex.DataAccess.Model
{
    public class Laboratory
    {
        public int LaboratoryId { get; set; }
    }

    public class PracticeKey
    {
        public int PracticeId { get; set; }
    }

    public class Practice
    {
        public PracticeKey Id { get; set; } = new PracticeKey();
        public Laboratory Laboratory { get; set; }
        public string PracticeName { get; set; }
        public bool IsDataCompletionRequired { get; set; }
        public List<string> AllowedImportedIds { get; set; }
    }

    public class Patient
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public Practice Practice { get; set; }
    }

    public class LabModel
    {
        public List<TextualTreatmentParameter> TreatmentParameters { get; set; } = new List<TextualTreatmentParameter>();
        public List<Practice> Practices { get; } = new List<Practice>();

        /// <summary>
        /// Stores the practice with a new id and its laboratory.
        /// </summary>
        public void AddPractice(Laboratory lab, Practice practice, out string errorMessage)
        {
            errorMessage = null;
            practice.Id = new PracticeKey { PracticeId = Practices.Count + 1 };
            practice.Laboratory = lab;
            Practices.Add(practice);
        }
    }
}

namespace SylaNex.DataAccess.Model.Treatment
{
    public class Treatment
    {
        public Guid ProjectGUID { get; set; }
        public WorkParamsInfo WorkParamsInfo { get; set; }
        public Practice Practice { get; set; }
        public Patient Patient { get; set; }
        public List<ToothWork> ToothList { get; set; } = new List<ToothWork>();
        public DateTime? DueDate { get; set; }
        public string Notes { get; set; }
        public string ImportedOrderId { get; set; }
        public string ImportDebugInformation { get; set; }
        public List<ValuedTextualTreatmentParameter> TreatmentParameterList { get; set; } = new List<ValuedTextualTreatmentParameter>();

        public bool ContainsTreatmentParam(string shortName)
        {
            return TreatmentParameterList.Any(p => p.ShortName == shortName);
        }

        /// <summary>
        /// Replaces the tooth work with the same ToothId, else adds it.
        /// </summary>
        public void ReplaceToothWork(ToothWork toothWork)
        {
            int index = ToothList.FindIndex(tw => tw.ToothId == toothWork.ToothId);
            if (index < 0)
            {
                ToothList.Add(toothWork);
            }
            else
            {
                ToothList[index] = toothWork;
            }
        }

        /// <summary>
        /// The host recomputes its derived work data here; this stand-in keeps none, so there is
        /// nothing to update.
        /// </summary>
        public void UpdateWorkParams()
        {
        }
    }

    public class ToothWork
    {
        public string ToothId { get; set; }
        public string WorkTypeString { get; set; }
        public string MaterialString { get; set; }
        public bool IsOldWork { get; set; }
        public bool MesialConnector { get; set; }
        public List<ToothWorkParameter> Parameters { get; } = new List<ToothWorkParameter>();
        public List<ValuedTextualMaterialParameter> MaterialParameterList { get; } = new List<ValuedTextualMaterialParameter>();

        public void AddItem(ToothWorkParameter parameter)
        {
            Parameters.Add(parameter);
        }
    }

    public class CustomWorkDefinition
    {
        public string WorkType { get; set; }
        public string Material { get; set; }
        public Practice Practice { get; set; }
        public List<NumericToothWorkParameter> ParamList { get; set; } = new List<NumericToothWorkParameter>();

        public static NumericToothWorkParameter FindNumericParameter(string name, List<NumericToothWorkParameter> parameters)
        {
            return parameters.FirstOrDefault(p => p.ParameterString == name);
        }
    }
}

namespace SylaNex.DataAccess.Model.Treatment.Parameters
{
    public class ToothWorkParameter
    {
        public string ParameterString { get; set; }
    }

    public class NumericToothWorkParameter : ToothWorkParameter
    {
        public double? Value { get; set; }
    }

    public class TextualToothWorkParameter : ToothWorkParameter
    {
        public string Value { get; set; }
    }
}

namespace SylaNex.DataAccess.Model.Treatment.MaterialParameters
{
    public class ValuedTextualMaterialParameter
    {
        public MaterialParameter Parameter { get; set; }
        public string Value { get; set; }
    }
}

namespace SylaNex.DataAccess.Model.Treatment.TreatmentParameters
{
    public class ValuedTextualTreatmentParameter
    {
        public TextualTreatmentParameter Parameter { get; set; }
        public TextualTreatmentParameterValue Value { get; set; }
        public string ParameterString { get; set; }
        public string ValueString { get; set; }

        /// <summary>
        /// The parameter's short name, else ParameterString.
        /// </summary>
        public string ShortName
        {
            get { return Parameter?.ShortName ?? ParameterString; }
        }
    }
}
