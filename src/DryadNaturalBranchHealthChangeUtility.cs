/*
 * Reads a health tracker's pawn field by reflection and passes it, with the changed part, to the
 * branch refresh; a null tracker passes null.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace DryadXenotypeRework
{
    internal static class DryadNaturalBranchHealthChangeUtility
    {
        internal static void NotifyChanged(Pawn_HealthTracker healthTracker, BodyPartRecord part)
        {
            DryadNaturalBranchAttackUtility.NotifyNaturalBranchToolsMayHaveChanged(
                healthTracker == null ? null : Traverse.Create(healthTracker).Field("pawn").GetValue<Pawn>(),
                part);
        }
    }
}
