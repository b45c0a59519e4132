/*
 * Before a generated pawn gets its backstory and name, this forces the pawn female whenever the
 * xenotype being applied is the dryad one; other xenotypes pass through untouched.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace DryadXenotypeRework
{
    [HarmonyPatch(typeof(PawnBioAndNameGenerator), nameof(PawnBioAndNameGenerator.GiveAppropriateBioAndNameTo))]
    internal static class DryadGeneratedPawnGenderPatch
    {
        private static void Prefix(Pawn pawn, XenotypeDef xenotype)
        {
            if (!DryadVisualUtility.IsDryadXenotype(xenotype))
            {
                return;
            }

            DryadVisualUtility.EnsureDryadFemale(pawn);
        }
    }
}
