/*
 * Connects the branch attack utility to the game. A postfix on the pawn Tools getter adds the
 * branch tools, and postfixes on hediff add, remove, restore and change calls pass the affected
 * body part on for a possible verb refresh. A xenotype change always resets the pawn's verb
 * caches.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using Verse;

namespace DryadXenotypeRework
{
    [HarmonyPatch(typeof(Pawn), "Tools", MethodType.Getter)]
    internal static class DryadNaturalBranchPawnToolsPatch
    {
        [HarmonyPostfix]
        private static void AddNaturalDryadBranchTools(Pawn __instance, ref List<Tool> __result)
        {
            DryadNaturalBranchAttackUtility.AddNaturalBranchTools(__instance, ref __result);
        }
    }

    [HarmonyPatch(
        typeof(Pawn_HealthTracker),
        nameof(Pawn_HealthTracker.AddHediff),
        new[] { typeof(Hediff), typeof(BodyPartRecord), typeof(DamageInfo?), typeof(DamageWorker.DamageResult) })]
    internal static class DryadNaturalBranchAddHediffPatch
    {
        [HarmonyPostfix]
        private static void ReinitializePawnVerbs(
            Pawn_HealthTracker __instance,
            Hediff hediff,
            BodyPartRecord part)
        {
            // The hediff's own part is preferred, falling back to the part argument the add was
            // called with.
            DryadNaturalBranchHealthChangeUtility.NotifyChanged(__instance, hediff?.Part ?? part);
        }
    }

    [HarmonyPatch(typeof(Pawn_HealthTracker), nameof(Pawn_HealthTracker.RemoveHediff))]
    internal static class DryadNaturalBranchRemoveHediffPatch
    {
        [HarmonyPostfix]
        private static void ReinitializePawnVerbs(Pawn_HealthTracker __instance, Hediff hediff)
        {
            // A hediff without a part gives null, which the filter treats as possibly affecting
            // hands.
            DryadNaturalBranchHealthChangeUtility.NotifyChanged(__instance, hediff?.Part);
        }
    }

    [HarmonyPatch(
        typeof(Pawn_HealthTracker),
        nameof(Pawn_HealthTracker.RestorePart),
        new[] { typeof(BodyPartRecord), typeof(Hediff), typeof(bool) })]
    internal static class DryadNaturalBranchRestorePartPatch
    {
        [HarmonyPostfix]
        private static void ReinitializePawnVerbs(Pawn_HealthTracker __instance, BodyPartRecord part)
        {
            // Restoring a part such as an arm also brings back its hand, which the ancestor test
            // in the filter catches.
            DryadNaturalBranchHealthChangeUtility.NotifyChanged(__instance, part);
        }
    }

    [HarmonyPatch(typeof(Pawn_HealthTracker), nameof(Pawn_HealthTracker.Notify_HediffChanged))]
    internal static class DryadNaturalBranchNotifyHediffChangedPatch
    {
        [HarmonyPostfix]
        private static void ReinitializePawnVerbs(Pawn_HealthTracker __instance, Hediff hediff)
        {
            DryadNaturalBranchHealthChangeUtility.NotifyChanged(__instance, hediff?.Part);
        }
    }

    [HarmonyPatch(typeof(Pawn_GeneTracker), nameof(Pawn_GeneTracker.SetXenotype), typeof(XenotypeDef))]
    internal static class DryadNaturalBranchSetXenotypePatch
    {
        [HarmonyPostfix]
        private static void ReinitializePawnVerbs(Pawn_GeneTracker __instance)
        {
            // The gene tracker's owning pawn is read from its pawn field through reflection. The
            // reset runs whether the new xenotype is dryad or not, so leaving the dryad xenotype
            // also clears branch verbs.
            DryadNaturalBranchAttackUtility.ReinitializePawnVerbCaches(Traverse.Create(__instance).Field("pawn").GetValue<Pawn>());
        }
    }
}
