/*
 * Keeps the dryad xenotype and its heartwood and seed hediffs off pawns that are not adults of at
 * least 18 biological years. A prefix on SetXenotype refuses a dryad conversion outright. A
 * postfix on the factionless xenotype adjustment swaps dryad for baseliner. A postfix on
 * GeneratePawn cleans up each finished pawn by removing implants and then reverting the xenotype.
 * Each def check compares both the DefOf reference and the defName string, so a def still matches
 * by name alone.
 */
using HarmonyLib;
using RimWorld;
using System.Collections.Generic;
using Verse;

namespace DryadXenotypeRework
{
    internal static class DryadAgeUtility
    {
        /// <summary>
        /// This age floor is required on top of the adult developmental stage, so a pawn must pass
        /// both.
        /// </summary>
        private const float MinimumDryadBiologicalAgeYears = 18f;

        internal static bool IsDryadXenotype(XenotypeDef xenotype)
        {
            return xenotype == DryadXenotypeReworkDefOf.DXR_Dryad
                || xenotype?.defName == "DXR_Dryad";
        }

        /// <summary>
        /// A null pawn fails. A missing age tracker counts as age 0 and fails. An adult-stage pawn
        /// aged 17.5 years also fails.
        /// </summary>
        internal static bool CanCarryDryadXenotype(Pawn pawn)
        {
            return pawn != null
                && pawn.DevelopmentalStage.Adult()
                && (pawn.ageTracker?.AgeBiologicalYearsFloat ?? 0f) >= MinimumDryadBiologicalAgeYears;
        }

        /// <summary>
        /// Returns true only when the xenotype was actually reverted. Eligible pawns, pawns without
        /// a gene tracker, and pawns with some other xenotype are left untouched and return false.
        /// A caller may pass a different dryad def; the default is DXR_Dryad.
        /// </summary>
        internal static bool EnsureNoChildDryad(Pawn pawn, XenotypeDef dryadXenotype = null)
        {
            if (pawn?.genes == null || CanCarryDryadXenotype(pawn))
            {
                return false;
            }

            XenotypeDef targetDryad = dryadXenotype ?? DryadXenotypeReworkDefOf.DXR_Dryad;

            if (targetDryad == null || pawn.genes.Xenotype != targetDryad)
            {
                return false;
            }

            // Baseliner passes the SetXenotype prefix below, because that prefix only blocks dryad
            // xenotypes. Marking the graphics dirty makes the pawn redraw with the new xenotype.
            pawn.genes.SetXenotype(XenotypeDefOf.Baseliner);
            pawn.Drawer?.renderer?.SetAllGraphicsDirty();
            return true;
        }

        /// <summary>
        /// Strips every heartwood or seed hediff from an ineligible pawn and returns whether
        /// anything was removed. The cancellation letter and the revival-manager unregistration
        /// happen only after at least one removal.
        /// </summary>
        internal static bool EnsureNoChildHeartwoodImplant(Pawn pawn, bool notifyCancellation = true)
        {
            List<Hediff> hediffs = pawn?.health?.hediffSet?.hediffs;

            if (hediffs == null || CanCarryDryadXenotype(pawn))
            {
                return false;
            }

            bool removedAny = false;
            // The loop walks backward because each removal shrinks the hediff list; walking
            // forward would skip the entry that shifts into the removed slot.
            for (int i = hediffs.Count - 1; i >= 0; i--)
            {
                Hediff hediff = hediffs[i];

                if (!IsHeartwoodImplantHediff(hediff.def))
                {
                    continue;
                }

                // Exhausted glands are removed through their own cleanup helper instead of a plain
                // RemoveHediff.
                if (IsExhaustedHeartwoodGland(hediff.def))
                {
                    ExhaustedHeartwoodGlandRemovalPatch.RemoveForInvalidHostCleanup(pawn, hediff);
                }
                else
                {
                    pawn.health.RemoveHediff(hediff);
                }

                removedAny = true;
            }

            if (removedAny)
            {
                if (notifyCancellation)
                {
                    HediffComp_DryadSeedRevival.TrySendCancellationLetterForInvalidHost(pawn);
                }
                // Unregistration happens even when the caller suppressed the letter.
                DryadRevivalManager.Unregister(pawn);
            }

            return removedAny;
        }

        internal static bool HasAnyHeartwoodGland(Pawn pawn)
        {
            List<Hediff> hediffs = pawn?.health?.hediffSet?.hediffs;

            if (hediffs == null)
            {
                return false;
            }

            for (int i = 0; i < hediffs.Count; i++)
            {
                if (IsHeartwoodGlandHediff(hediffs[i].def))
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool IsExhaustedHeartwoodGland(HediffDef hediffDef)
        {
            return hediffDef == DryadXenotypeReworkDefOf.DXR_ExhaustedHeartwoodGland
                || hediffDef?.defName == "DXR_ExhaustedHeartwoodGland";
        }

        private static bool IsHeartwoodImplantHediff(HediffDef hediffDef)
        {
            return hediffDef == DryadXenotypeReworkDefOf.DXR_DormantHeartwoodGland
                || hediffDef == DryadXenotypeReworkDefOf.DXR_DryadSeedImplant
                || hediffDef == DryadXenotypeReworkDefOf.DXR_DryadSeedEncounterAnchor
                || hediffDef == DryadXenotypeReworkDefOf.DXR_CorpseSeedAnchor
                || IsExhaustedHeartwoodGland(hediffDef)
                || hediffDef?.defName == "DXR_DormantHeartwoodGland"
                || hediffDef?.defName == "DXR_DryadSeedImplant"
                || hediffDef?.defName == "DXR_DryadSeedEncounterAnchor"
                || hediffDef?.defName == "DXR_CorpseSeedAnchor";
        }

        /// <summary>
        /// This matches the same set as IsHeartwoodImplantHediff, exhausted glands included.
        /// </summary>
        private static bool IsHeartwoodGlandHediff(HediffDef hediffDef)
        {
            return IsHeartwoodImplantHediff(hediffDef) || IsExhaustedHeartwoodGland(hediffDef);
        }
    }

    [HarmonyPatch(typeof(Pawn_GeneTracker), nameof(Pawn_GeneTracker.SetXenotype), new[] { typeof(XenotypeDef) })]
    internal static class DryadChildSetXenotypePatch
    {
        [HarmonyPrefix]
        private static bool PreventChildDryadConversion(Pawn_GeneTracker __instance, XenotypeDef xenotype)
        {
            if (!DryadAgeUtility.IsDryadXenotype(xenotype))
            {
                return true;
            }

            // The gene tracker's owning pawn is held in a non-public field, so it is read by
            // reflection.
            Pawn pawn = Traverse.Create(__instance)
                .Field("pawn")
                .GetValue<Pawn>();

            // Returning false skips the original method, so the xenotype stays as it was. A null
            // pawn lets the call through.
            return pawn == null || DryadAgeUtility.CanCarryDryadXenotype(pawn);
        }
    }

    [HarmonyPatch(typeof(PawnGenerator), "AdjustXenotypeForFactionlessPawn")]
    internal static class DryadFactionlessChildXenotypePatch
    {
        [HarmonyPostfix]
        private static void PreventFactionlessChildDryad(Pawn pawn, ref XenotypeDef xenotype)
        {
            // The postfix rewrites the ref xenotype after the original chose it.
            if (DryadAgeUtility.IsDryadXenotype(xenotype) && !DryadAgeUtility.CanCarryDryadXenotype(pawn))
            {
                xenotype = XenotypeDefOf.Baseliner;
            }
        }
    }

    [HarmonyPatch(typeof(PawnGenerator), "GeneratePawn", new[] { typeof(PawnGenerationRequest) })]
    internal static class DryadGeneratedChildPatch
    {
        [HarmonyPostfix]
        private static void PreventGeneratedChildDryads(Pawn __result)
        {
            // Both helpers return false at once for eligible pawns and for a null result, so every
            // generated pawn can pass through them.
            DryadAgeUtility.EnsureNoChildHeartwoodImplant(__result);
            DryadAgeUtility.EnsureNoChildDryad(__result);
        }
    }
}
