/*
 * Adds flat stat bonuses for dryad-xenotype pawns for each natural body part they still have, and
 * appends a matching line to the stat explanation. The value postfix and the explanation postfix
 * call the same offset function, so the shown number and the breakdown agree. Stat requests
 * without a pawn, non-dryad pawns and unlisted stats get an offset of 0.
 */
using HarmonyLib;
using RimWorld;
using System.Collections.Generic;
using Verse;

namespace DryadXenotypeRework
{
    [HarmonyPatch(typeof(StatWorker), "GetValueUnfinalized", new[] { typeof(StatRequest), typeof(bool) })]
    internal static class DryadAnatomyStatValuePatch
    {
        // ___stat is the worker's private stat field injected by Harmony. The bonus is added to
        // the unfinalized value, so it is in place before the finalization step runs.
        private static void Postfix(StatDef ___stat, StatRequest req, ref float __result)
        {
            __result += DryadAnatomyUtility.NaturalAnatomyStatOffset(DryadAnatomyUtility.PawnFromStatRequest(req), ___stat);
        }
    }

    [HarmonyPatch(typeof(StatWorker), "GetExplanationUnfinalized", new[] { typeof(StatRequest), typeof(ToStringNumberSense) })]
    internal static class DryadAnatomyStatExplanationPatch
    {
        private static void Postfix(StatDef ___stat, StatRequest req, ref string __result)
        {
            float offset = DryadAnatomyUtility.NaturalAnatomyStatOffset(DryadAnatomyUtility.PawnFromStatRequest(req), ___stat);

            // A zero offset adds no line, which keeps the explanation free of empty entries for
            // non-dryads.
            if (offset == 0f)
            {
                return;
            }

            if (!string.IsNullOrEmpty(__result))
            {
                __result += "\n";
            }

            __result += "DXR_StatsReport_NaturalDryadAnatomy".Translate(___stat.ValueToString(offset, ToStringNumberSense.Offset, false));
        }
    }

    internal static class DryadAnatomyUtility
    {
        internal static bool IsDryadPawn(Pawn pawn)
        {
            return pawn?.genes?.Xenotype == DryadXenotypeReworkDefOf.DXR_Dryad;
        }

        /// <summary>
        /// A part counts only if it is present, not missing, and neither it nor any ancestor part
        /// carries a directly added part such as a prosthetic.
        /// </summary>
        internal static bool HasNaturalDryadPart(Pawn pawn, BodyPartRecord part)
        {
            HediffSet hediffSet = pawn?.health?.hediffSet;

            return IsDryadPawn(pawn)
                && part != null
                && hediffSet != null
                && hediffSet.HasBodyPart(part)
                && !hediffSet.PartIsMissing(part)
                && !hediffSet.PartOrAnyAncestorHasDirectlyAddedParts(part);
        }

        /// <summary>
        /// Example for ToxicResistance: two lungs, one liver and two kidneys, all natural, give
        /// 2×0.03 + 0.04 + 2×0.02 = 0.14. After losing one lung the result is 0.11.
        /// </summary>
        internal static float NaturalAnatomyStatOffset(Pawn pawn, StatDef stat)
        {
            if (!IsDryadPawn(pawn) || stat == null)
            {
                return 0f;
            }

            switch (stat.defName)
            {
                case "ImmunityGainSpeed":
                    return CountNaturalParts(pawn, "Heart") * 0.03f;
                case "ToxicResistance":
                    return (CountNaturalParts(pawn, "Lung") * 0.03f)
                        + (CountNaturalParts(pawn, "Liver") * 0.04f)
                        + (CountNaturalParts(pawn, "Kidney") * 0.02f);
                case "SocialImpact":
                    return (CountNaturalParts(pawn, "Eye") * 0.03f)
                        + (CountNaturalParts(pawn, "Nose") * 0.03f)
                        + (CountNaturalParts(pawn, "Ear") * 0.03f)
                        + (CountNaturalParts(pawn, "Hand") * 0.01f)
                        + (CountNaturalParts(pawn, "Foot") * 0.01f);
                default:
                    return 0f;
            }
        }

        internal static Pawn PawnFromStatRequest(StatRequest request)
        {
            if (request.HasThing && request.Thing is Pawn pawn)
            {
                return pawn;
            }

            return null;
        }

        /// <summary>
        /// Counts body parts by defName across the whole body, so a part def the body lacks counts
        /// 0. A body without a part list also gives 0.
        /// </summary>
        private static int CountNaturalParts(Pawn pawn, string partDefName)
        {
            List<BodyPartRecord> parts = pawn.RaceProps?.body?.AllParts;

            if (parts == null)
            {
                return 0;
            }

            int count = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                BodyPartRecord part = parts[i];
                if (part?.def?.defName == partDefName && HasNaturalDryadPart(pawn, part))
                {
                    count++;
                }
            }

            return count;
        }
    }
}
