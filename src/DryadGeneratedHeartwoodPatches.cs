/*
 * After any pawn is generated, a humanlike dryad pawn that can carry the xenotype and has no
 * heartwood gland yet gets a 15% chance of an exhausted gland on the torso.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using Verse;

namespace DryadXenotypeRework
{
    [HarmonyPatch(typeof(PawnGenerator), nameof(PawnGenerator.GeneratePawn), new[] { typeof(PawnGenerationRequest) })]
    internal static class DryadGeneratedHeartwoodPatches
    {
        private const float ExhaustedHeartwoodGlandChance = 0.15f;

        [HarmonyPostfix]
        private static void AddOccasionalExhaustedHeartwoodGland(Pawn __result)
        {
            // The eligibility check runs before the roll, so ineligible pawns consume no random
            // value.
            if (!CanReceiveExhaustedGland(__result) || !Rand.Chance(ExhaustedHeartwoodGlandChance))
            {
                return;
            }

            BodyPartRecord torso = FindTorso(__result);
            Hediff hediff = HediffMaker.MakeHediff(
                DryadXenotypeReworkDefOf.DXR_ExhaustedHeartwoodGland,
                __result,
                torso);
            // If the body has no torso, FindTorso returns null, and the hediff is made and added
            // with a null part.
            __result.health.AddHediff(hediff, torso);
        }

        private static bool CanReceiveExhaustedGland(Pawn pawn)
        {
            // The null guards come first so the later utility calls can read the pawn's race,
            // health and genes; the gland check stops a pawn from gaining a second gland.
            return pawn != null
                && pawn.RaceProps?.Humanlike == true
                && pawn.health != null
                && DryadAgeUtility.CanCarryDryadXenotype(pawn)
                && DryadAgeUtility.IsDryadXenotype(pawn.genes?.Xenotype)
                && DryadAgeUtility.HasAnyHeartwoodGland(pawn) == false;
        }

        private static BodyPartRecord FindTorso(Pawn pawn)
        {
            List<BodyPartRecord> bodyParts = pawn.RaceProps?.body?.AllParts;
            if (bodyParts == null)
            {
                return null;
            }

            for (int i = 0; i < bodyParts.Count; i++)
            {
                if (bodyParts[i].def == BodyPartDefOf.Torso)
                {
                    return bodyParts[i];
                }
            }

            return null;
        }
    }
}
