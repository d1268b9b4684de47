using SylaNex.Base.WorkParameters.Model;
using SylaNex.Base.WorkParameters.Model.Materials;

namespace SylaNex.Trios.MaterialResolution;

/// <summary>
/// A resolved mapping between a TriosDB reco and material types into their ProjectFileDB equivalent.
/// </summary>
internal class ToothMaterial
{
    /// <summary>
    /// Create a resolved mapping for a ToothMaterial. Throws an ArgumentNullException if one of the arguments is null.
    /// </summary>
    public static ToothMaterial Resolved(WorkType workType, WorkDefinition material)
    {
        // A resolved entry always has both a work type and a material, so IsResolved is true.
        ArgumentNullException.ThrowIfNull(workType);
        ArgumentNullException.ThrowIfNull(material);
        return new ToothMaterial(workType, material, null);
    }

    /// <summary>
    /// Create a not-resolved mapping that let the user know why the material could not be resolved.
    /// </summary>
    public static ToothMaterial NotResolved(string warning, WorkType workType = null)
    {
        // The warning may be null for entries still awaiting user selection. The work type is kept
        // when it is already known.
        return new ToothMaterial(workType, null, warning);
    }

    private ToothMaterial(WorkType workType, WorkDefinition material, string warning)
    {
        WorkType = workType;
        Material = material;
        Warning = warning;
    }

    /// <summary>
    /// The work type, independently of the resolved state.
    /// </summary>
    public WorkType WorkType { get; }

    /// <summary>
    /// The material.
    /// </summary>
    public WorkDefinition Material { get; }

    /// <summary>
    /// Warning describing the un-resolved parts.
    /// </summary>
    public string Warning { get; }

    /// <summary>
    /// Whether all the mappings of types and material could be resolved correctly.
    /// </summary>
    public bool IsResolved => WorkType != null && Material != null;
}
