using SylaNex.Base.WorkParameters.DAO;

namespace SylaNex.Trios.Model.Mapping;

/// <summary>
/// The interface for the Trios Mapping database. 
/// Used to resolve reco types to work types
/// that are present in the project file.
/// </summary>
internal interface IMappingDB
{
    /// <summary>
    /// The resolver treats a null result from these lookups as "no mapping". It then falls back or
    /// marks the tooth unresolved.
    /// </summary>
    RecoTypeMapping GetRecoTypeMapping(string recoTypeId);
    TypeClassMapping GetRecoFallbackValue(string type);
    MaterialMapping GetMaterialMapping(string materialId);
    MaterialTypeClassMapping GetMaterialFallbackValue(string typeId);

}
