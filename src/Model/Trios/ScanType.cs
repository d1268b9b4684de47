/*
 * Kinds of scan as an enum; UnknownExo is zero, so an unset value reads as UnknownExo rather than
 * None, which is one.
 */
namespace SylaNex.Trios.Model.Trios
{
    public enum ScanType
    {
        UnknownExo = 0,
        None,
        Preparation,
        Antagonist,
        Waxup,
        GenericDoublePrep,
        GenericPrePrep,
        FullArch,
        WaxupBridge,
        AntagonistModel,
        PreparationImpression,
        AbutmentAlignment,
        ImpSingleTray,
        ImpPostTripleTray,
        ImpAntTripleTray,
        OcclusionBite,
        ImpFrontBite,
        Face,
        Posts,
        UpperJaw,
        LowerJaw,
    }
}
