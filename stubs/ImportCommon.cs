// A plain stand-in of the host program's common import parts (SylaNex.Import.Common), not the host
// itself: only the members that the plug-in calls.
using System.Globalization;
using solverenGui;
using SylaNex.Base.WorkParameters.Model;
using SylaNex.Base.WorkParameters.Model.Materials;
using SylaNex.Import.Common.Model;
using SylaNex.Import.Common.Model.Constructions;
using SylaNex.Import.Common.Views;

namespace SylaNex.Import.Common
{
    public class ImportHelper
    {
        public const string TRIOS_ID = "Trios";
        public const string InternalOrderIdSeparator = "_";
    }

    public enum ImportStatus
    {
        None,
        Success,
        Warning,
        Error,
        Aborted
    }

    public class ProjectArrivedEventArgs : EventArgs
    {
        /// <summary>
        /// The arrived file's full path.
        /// </summary>
        public string ProjectFileName { get; set; }
    }

    public class DeliveryDateParser
    {
        /// <summary>
        /// False for empty or unparsable text; never throws.
        /// </summary>
        public static bool TryGetDeliveryDate(string text, out DateTime deliveryDate)
        {
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out deliveryDate);
        }
    }

    /// <summary>
    /// Stands in for the host's material selection dialog: it answers as a user who keeps the first
    /// offered material of each group and saves no preference.
    /// </summary>
    public class MaterialSelectionHelper : IMaterialSelectionHelper
    {
        public MaterialSelectionHelper(WorkParamsInfo workParamsInfo)
        {
        }

        public MaterialSelection SelectMaterials(ConstructionContainer container, bool isMaterialFilterRequired, string materialFilter, string titleKey)
        {
            var choices = container.Constructions
                .Select(group => (group, new MaterialChoice { SelectedMaterial = group.AtomicItems[0].AvailableMaterials.FirstOrDefault() }))
                .ToList();
            return new MaterialSelection(choices) { IsSelectionDone = true, ShowMaterialName = true };
        }
    }
}

namespace SylaNex.Import.Common.Views
{
    public interface IMaterialSelectionHelper
    {
        MaterialSelection SelectMaterials(ConstructionContainer container, bool isMaterialFilterRequired, string materialFilter, string titleKey);
    }

    /// <summary>
    /// What the user chose in the material selection dialog.
    /// </summary>
    public class MaterialSelection
    {
        private readonly List<(ConstructionGroup, MaterialChoice)> _choices;

        public MaterialSelection(List<(ConstructionGroup, MaterialChoice)> choices)
        {
            _choices = choices;
        }

        public bool IsSelectionDone { get; set; }
        public bool ShowMaterialName { get; set; }

        public List<(ConstructionGroup, MaterialChoice)> GetMaterialForGroups()
        {
            return _choices;
        }
    }

    public class MaterialChoice
    {
        public WorkDefinition SelectedMaterial { get; set; }
        public bool MakeSelectedMaterialPreferred { get; set; }
        public MaterialFilter SelectedMaterialFilter { get; set; }
        public bool MakeSelectedMaterialFilterPreferred { get; set; }
    }

    public class MaterialFilter
    {
        public string Keyword { get; set; }
    }
}

namespace SylaNex.Import.Common.DataAdapter
{
    public interface IImportSettings
    {
        static abstract string ImportId { get; }
        static abstract bool ForceUseDefaultMaterialFilter { get; }
        static abstract bool IsAbutmentMaterialImport { get; }
    }
}

namespace SylaNex.Import.Common.Model
{
    /// <summary>
    /// The constructions that still need a material, grouped by the scanner's material.
    /// </summary>
    public class ConstructionContainer
    {
        public List<ConstructionGroup> Constructions { get; } = new List<ConstructionGroup>();

        public bool SuggestToSaveMaterialPreference { get; set; } = true;

        public bool MaterialSelectionRequired
        {
            get { return Constructions.Count > 0; }
        }

        public void AddConstruction(IMaterial material, ToothConstruction construction)
        {
            var group = Constructions.FirstOrDefault(g => g.Material.Name == material.Name);
            if (group == null)
            {
                group = new ConstructionGroup { Material = material };
                Constructions.Add(group);
            }
            group.AtomicItems.Add(construction);
        }

        public IMaterial GetMaterialForConstructionGroup(ConstructionGroup group)
        {
            return group.Material;
        }
    }

    public class ConstructionGroup
    {
        public IMaterial Material { get; set; }
        public List<ToothConstruction> AtomicItems { get; } = new List<ToothConstruction>();
    }
}

namespace SylaNex.Import.Common.Model.Constructions
{
    public class ToothConstruction
    {
        public ToothConstruction(int toothNumberUN, string workTypeShortName)
        {
            ToothNumberUN = toothNumberUN;
            WorkTypeShortName = workTypeShortName;
        }

        public int ToothNumberUN { get; }
        public string WorkTypeShortName { get; }
        public IReadOnlyList<WorkDefinition> AvailableMaterials { get; set; }
        public bool NoSuitableMaterialFoundProvidedFullListInstead { get; set; }
        public object Tag { get; set; }
    }
}

namespace SylaNex.Import.Common.Model.Preferences
{
    public interface IMaterialPreferenceCacheManager
    {
        MaterialPreferenceCache GetForWorkParamsInfo(WorkParamsInfo workParamsInfo);
        void Persist(MaterialPreferenceCache cache);
    }

    /// <summary>
    /// One manager per import settings type; its cache lives in memory.
    /// </summary>
    public class MaterialPreferenceCacheManager : IMaterialPreferenceCacheManager
    {
        public static class For<TSettings>
        {
            public static MaterialPreferenceCacheManager Instance { get; } = new MaterialPreferenceCacheManager();
        }

        private readonly MaterialPreferenceCache _cache = new MaterialPreferenceCache();

        public MaterialPreferenceCache GetForWorkParamsInfo(WorkParamsInfo workParamsInfo)
        {
            return _cache;
        }

        /// <summary>
        /// The cache is kept in memory, so it is stored already.
        /// </summary>
        public void Persist(MaterialPreferenceCache cache)
        {
        }
    }

    /// <summary>
    /// The saved choices: the target material's short name for each scanner material name.
    /// </summary>
    public class MaterialPreferenceCache
    {
        private readonly Dictionary<string, string> _targetMaterials = new Dictionary<string, string>();

        public string PreferredMaterialFilter { get; set; }
        public bool IsMaterialFilterRequired { get; set; }

        public string GetTargetMaterial(string scannerMaterialName)
        {
            return _targetMaterials.TryGetValue(scannerMaterialName, out var shortName) ? shortName : null;
        }

        public void AddOrUpdateMaterialPreference(string scannerMaterialName, string scannerMaterialDisplayName, string materialFilter,
            string targetMaterialShortName, string targetMaterialDisplayName, string imageBase64Content, string imageName)
        {
            _targetMaterials[scannerMaterialName] = targetMaterialShortName;
        }
    }
}
