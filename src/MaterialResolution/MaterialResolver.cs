/*
 * Maps each imported tooth's work type and material name onto a project work type and one of its
 * material definitions, giving one ToothMaterial per tooth keyed by tooth number and work type id.
 * Each tooth goes through the mapping database, then the work type DAO, then narrowing of
 * candidates by material class or short names, and then the preference cache. Teeth left with
 * several candidates are collected in a ConstructionContainer. A loop then shows the selection
 * dialog, writes the picks back, optionally persists preferences, and repeats for teeth whose pick
 * does not fit their work type. In auto-import mode that ambiguity throws instead.
 */
using DentalConfig;
using SylaNex.Base.WorkParameters.DAO;
using SylaNex.Base.WorkParameters.Model;
using SylaNex.Base.WorkParameters.Model.Materials;
using SylaNex.DataAccess.Model;
using SylaNex.DentalObjects.Utils;
using SylaNex.Import.Common;
using SylaNex.Import.Common.Model;
using SylaNex.Import.Common.Model.Constructions;
using SylaNex.Import.Common.Model.Preferences;
using SylaNex.Import.Common.Views;
using SylaNex.Trios.Model.Mapping;
using SylaNex.Trios.Model.Trios;

namespace SylaNex.Trios.MaterialResolution;

internal class MaterialResolver
{
    #region Members
    private IMappingDB _mappingDB;
    private IWorkTypeDAO _workTypeDao;
    private WorkParamsInfo _workParamsInfo;
    private IMaterialSelectionHelper _materialSelectionHelper;
    private IMaterialPreferenceCacheManager _preferenceCacheManager;
    /// <summary>
    /// When true, any tooth that still needs a manual material choice aborts the import with
    /// TriosImportNonUniqueMaterialException instead of opening the dialog.
    /// </summary>
    private bool _isAutoImport = false;
    #endregion Members

    #region Constructor

    public MaterialResolver(
        IMappingDB mappingDb,
        IWorkTypeDAO workTypeDao,
        WorkParamsInfo workParamsInfo,
        IMaterialSelectionHelper materialSelectionHelper,
        IMaterialPreferenceCacheManager preferenceCacheManager,
        bool isAutoImport)
    {
        _mappingDB = mappingDb;
        _workTypeDao = workTypeDao;
        _workParamsInfo = workParamsInfo;
        _materialSelectionHelper = materialSelectionHelper;
        _preferenceCacheManager = preferenceCacheManager;
        _isAutoImport = isAutoImport;
    }
    #endregion Constructor

    #region Methods

    /// <summary>
    /// Enumerates teeth once and adds one entry per tooth with Dictionary.Add, so two teeth with
    /// the same tooth number and work type id throw an ArgumentException. Teeth failing the reco
    /// type, work type or material name checks stay NotResolved with a translated warning. Teeth
    /// sent to the dialog are either resolved by the loop below or cause an exception.
    /// </summary>
    public IDictionary<ToothKey, ToothMaterial> ResolveMaterials(IEnumerable<ToothWorkInfo> teeth)
    {
        var constructionContainer = new ConstructionContainer();
        var cache = _preferenceCacheManager.GetForWorkParamsInfo(_workParamsInfo);

        Dictionary<ToothKey, ToothMaterial> resolvedMaterials = new();
        foreach (var tooth in teeth)
        {
            // 1. Get the reco type id from the TriosDB mapping
            string recoTypeId = _mappingDB.GetRecoTypeMapping(tooth.WorkTypeId)?.TargetRecoTypeId
                ?? (!string.IsNullOrEmpty(tooth.ReconstructionTypeString) ? _mappingDB.GetRecoFallbackValue(tooth.ReconstructionTypeString)?.RecoType : null);
            // The work type id mapping is tried first; the reconstruction type fallback is
            // consulted only when that string is non-empty, so null here means both lookups
            // failed.
            if (recoTypeId == null)
            {
                resolvedMaterials.Add(tooth, ToothMaterial.NotResolved(ConfigBase.Translation.StringFormat("ScanImport03.ReconstructionTypeMappingMissing", tooth.WorkTypeId))); // Reco type mapping missing
                continue;
            }
            // 2. Get the work type from the ProjectFileDB
            var workType = _workTypeDao.GetItem(recoTypeId);
            if (workType == null)
            {
                resolvedMaterials.Add(tooth, ToothMaterial.NotResolved(ConfigBase.Translation.StringFormat("ScanImport03.ReconstructionTypeMissingInProjectFileDB", recoTypeId))); // Reco type not in ProjectFileDB
                continue;
            }
            // 3. Get the exact matching material if there is one
            if (string.IsNullOrEmpty(tooth.ToothWorkBlock.Material?.Name))
            {
                resolvedMaterials.Add(tooth, ToothMaterial.NotResolved(ConfigBase.Translation.StringFormat("ScanImport03.ToothMaterialMissing", tooth.ToothIdLocalized), workType)); // Tooth has no material selected
                continue;
            }
            MaterialMapping mapping = _mappingDB.GetMaterialMapping(tooth.ToothWorkBlock.Material.Name);
            // Stays null when a mapping exists but has no material class, no target id and no
            // material list; such a tooth skips the single-match shortcut.
            IList<WorkDefinition> availableMaterials = null;
            if (mapping != null)
            {
                if (mapping.MaterialClass is { Count: > 0 })
                {
                    availableMaterials = ToothWorkHelper.FindWorkDefinitionFromMaterialClass(workType, mapping.MaterialClass, cache.PreferredMaterialFilter, _workParamsInfo);
                }
                else if (!string.IsNullOrEmpty(mapping.TargetMaterialId) || mapping.Material is { Count: > 0 })
                {
                    // A definition is a candidate when its short name equals TargetMaterialId or
                    // appears in the mapping's material list.
                    availableMaterials = workType.UsedMaterials.Where(x => (mapping.TargetMaterialId == x.Material.ShortName) || (mapping.Material?.Contains(x.Material.ShortName) ?? false)).ToList();
                }
            }
            else
            {
                // Without any mapping for the material name, every material used by the work type
                // is a candidate.
                availableMaterials = workType.UsedMaterials;
            }

            // Only one material was found. 
            if (availableMaterials?.Count == 1)
            {
                // Exactly one candidate resolves the tooth immediately; null or empty lists fall
                // through to the preference check.
                resolvedMaterials.Add(tooth, ToothMaterial.Resolved(workType, availableMaterials[0]));
                continue;
            }

            // Check if selected materials matches with any of the preferred materials
            var preferredMaterial = cache.GetTargetMaterial(tooth.ToothWorkBlock.Material.Name);
            // The preferred short name comes from the cache, keyed by the imported material name,
            // and is only accepted when it is among the candidates.
            if (preferredMaterial != null)
            {
                var material = availableMaterials?.FirstOrDefault(x => x.Material.ShortName == preferredMaterial);
                if (material != null)
                {
                    resolvedMaterials.Add(tooth, ToothMaterial.Resolved(workType, material));
                    continue;
                }
            }

            // Recorded with the work type but no warning so the selection loop can read WorkType
            // from this entry; the loop replaces it once a material is picked.
            resolvedMaterials.Add(tooth, ToothMaterial.NotResolved(null, workType));
            // True when narrowing left nothing, e.g. a material class matching no definition; the
            // dialog then offers the work type's full material list and is told so through the
            // flag.
            var noSuitableMaterialFoundProvidedFullListInstead = availableMaterials == null || availableMaterials.Count == 0;
            // If we still a multiple available materials and no particular match was done. Ask the user via GUI dialog to ask and set a default.
            constructionContainer.AddConstruction(tooth.ToothWorkBlock.Material, new ToothConstruction(tooth.ToothNumberUN, workType.ShortName)
            {
                AvailableMaterials = (noSuitableMaterialFoundProvidedFullListInstead ? workType.UsedMaterials : availableMaterials).AsReadOnly(),
                NoSuitableMaterialFoundProvidedFullListInstead = noSuitableMaterialFoundProvidedFullListInstead,
                Tag = tooth, // store the tooth info so that we don't have to search through the whole list later again
            });
        }

        // Each pass shows one dialog for the pending constructions and then continues only with
        // the teeth whose pick did not fit their work type.
        while (constructionContainer.MaterialSelectionRequired)
        {
            if (_isAutoImport)
            {
                throw new TriosImportNonUniqueMaterialException("MaterialSelectionRequired when running in background. Import failed.");
            }
            // Open a dialog for the user to select which materials should be used per work type
            var materialSelection = _materialSelectionHelper.SelectMaterials(constructionContainer, cache?.IsMaterialFilterRequired ?? true, cache?.PreferredMaterialFilter, "ScanImportCommon.MaterialSelection.Title");
            // A null result or an incomplete selection aborts the whole import; nothing chosen in
            // this pass is kept.
            if (materialSelection == null || !materialSelection.IsSelectionDone)
            {
                throw new TriosImportNonUniqueMaterialException("Material selection was not done by user. Import failed.");
            }
            var selectedMaterials = materialSelection.GetMaterialForGroups();

            // Collects teeth whose picked material is not available for their own work type, for
            // the next pass.
            var remainingConstructions = new ConstructionContainer()
            {
                SuggestToSaveMaterialPreference = false // the user has made the selection in-place in this import procedure
            };
            // Update the resolvedMaterials with the selected materials
            foreach (var (construction, preferences) in selectedMaterials)
            {
                var selectedMaterial = preferences.SelectedMaterial; // Shared selected material. It may or may not exist or mixed with conflicting materials
                // The imported material this group was added under, which is also the key for the
                // preference saved below.
                var material = constructionContainer.GetMaterialForConstructionGroup(construction);
                foreach (var tooth in construction.AtomicItems.OfType<ToothConstruction>())
                {
                    ToothWorkInfo info = (ToothWorkInfo)tooth.Tag;
                    var toothMaterial = resolvedMaterials[info];
                    if (selectedMaterial != null && material != null)
                    {

                        // The picked definition is used as is when this work type already contains
                        // it; otherwise the same short name is looked up in this tooth's work
                        // type, so a group mixing work types can share one pick.
                        var workDefinition = toothMaterial.WorkType.UsedMaterials.Contains(selectedMaterial) ? selectedMaterial : toothMaterial.WorkType.GetWorkDefinition(selectedMaterial.Material.ShortName);
                        if (workDefinition == null)
                        {
                            // No definition with that short name exists for this work type, so the
                            // tooth is offered again in the next pass.
                            remainingConstructions.AddConstruction(material, tooth);
                        }
                        else
                        {
                            resolvedMaterials[info] = ToothMaterial.Resolved(toothMaterial.WorkType, workDefinition);
                        }
                    }
                    else // Regular case, there is no multi tooth that has to be selected manually
                    {
                        resolvedMaterials[info] = ToothMaterial.Resolved(toothMaterial.WorkType, selectedMaterial);
                    }
                }

                // Update preference
                if (cache != null)
                {
                    // The preference is stored under the imported material name; the image is
                    // saved only when the dialog shows images rather than material names.
                    if (preferences.MakeSelectedMaterialPreferred)
                    {
                        var selectedConstructionMaterial = constructionContainer.GetMaterialForConstructionGroup(construction);
                        cache.AddOrUpdateMaterialPreference(
                            selectedConstructionMaterial.Name, selectedConstructionMaterial.DisplayName ?? selectedConstructionMaterial.Name,
                            preferences.SelectedMaterialFilter?.Keyword,
                            selectedMaterial.Material.ShortName, selectedMaterial.Material.DisplayName,
                            materialSelection.ShowMaterialName ? null /* use name */ : selectedMaterial.Material.MaterialImage.Base64Content, materialSelection.ShowMaterialName ? null : selectedMaterial.Material.MaterialImage.Name /* don't save image if text visible*/);
                    }
                    if (preferences.MakeSelectedMaterialFilterPreferred)
                    {
                        cache.PreferredMaterialFilter = preferences.SelectedMaterialFilter?.Keyword;
                    }
                    if (preferences.MakeSelectedMaterialPreferred || preferences.MakeSelectedMaterialFilterPreferred)
                    {
                        // Persisted once per group, and only when the user ticked at least one of
                        // the preference options.
                        _preferenceCacheManager.Persist(cache); // save to backend
                    }
                }
            }

            // Check if the selected material's subset leads to a fallback case for the remaining materials, so that again the user has to select other options or, to the extreme, abort the import.
            if (remainingConstructions.Constructions.Count > 0 && remainingConstructions.Constructions.Count >= constructionContainer.Constructions.Count)
            {
                // Stops the loop from repeating without progress: with 2 groups shown and 2 left
                // over it throws, while 3 shown and 1 left over runs another pass.
                throw new TriosImportNonUniqueMaterialException("Selected material is unavailable for the remaining teeth. Import failed.");
            }
            // The next pass works only on the leftover teeth; resolved entries from this pass stay
            // in the dictionary.
            constructionContainer = remainingConstructions;
        }
        return resolvedMaterials;

    }
    #endregion Methods

    /// <summary>
    /// Value equality on tooth number and work type id; the implicit conversion lets a
    /// ToothWorkInfo serve directly as key in Add and in the indexer.
    /// </summary>
    public record ToothKey(int ToothNumberUN, string WorkTypeId)
    {
        public static implicit operator ToothKey(ToothWorkInfo info) => new(info.ToothNumberUN, info.WorkTypeId);
    }
}

/// <summary>
/// Thrown by the resolver when the material for some teeth cannot be settled: in auto-import, after
/// a cancelled dialog, or when picks fit no remaining tooth.
/// </summary>
public class TriosImportNonUniqueMaterialException : TriosImportException
{
    #region Constructors
    public TriosImportNonUniqueMaterialException()
    {
    }

    public TriosImportNonUniqueMaterialException(string message) : base(message)
    {
    }
    #endregion Constructors
}
