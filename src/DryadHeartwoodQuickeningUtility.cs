/*
 * Turns a pawn's dormant heartwood gland into its quickened form and announces success with a
 * positive message, optionally only while a given seed hediff has positive severity.
 */
using System.Collections.Generic;
using Verse;
using RimWorld;

namespace DryadXenotypeRework
{
    internal static class DryadHeartwoodQuickeningUtility
    {
        internal static bool TryQuickenDormantGland(
            Pawn pawn,
            HediffDef dormantHediff,
            HediffDef quickenedHediff,
            HediffDef requiredSeedEffect = null)
        {
            if (dormantHediff == null || quickenedHediff == null || pawn?.health?.hediffSet == null)
            {
                return false;
            }

            // A required seed effect counts only if it is present with severity above zero; with
            // no requirement this check is skipped.
            if (requiredSeedEffect != null && !HasActiveSeedEffect(pawn, requiredSeedEffect))
            {
                return false;
            }

            if (!DryadAgeUtility.CanCarryDryadXenotype(pawn))
            {
                return false;
            }

            Hediff dormantGland = pawn.health.hediffSet.GetFirstHediffOfDef(dormantHediff);
            if (dormantGland == null)
            {
                return false;
            }

            // The new gland goes on the dormant gland's part, or on the torso when the dormant
            // gland has no part.
            BodyPartRecord part = dormantGland.Part ?? FindTorso(pawn);
            // If the quickened gland already exists, the dormant one is removed as a duplicate and
            // false is returned, so a true result always means a new gland was added.
            if (pawn.health.hediffSet.HasHediff(quickenedHediff))
            {
                pawn.health.RemoveHediff(dormantGland);
                return false;
            }

            Hediff quickenedGland = HediffMaker.MakeHediff(quickenedHediff, pawn, part);
            if (quickenedGland == null)
            {
                return false;
            }

            // Removal comes before the add, and only after the new hediff was made, so a failed
            // make leaves the dormant gland in place.
            pawn.health.RemoveHediff(dormantGland);
            pawn.health.AddHediff(quickenedGland, part);
            Messages.Message(
                "DXR_Message_HeartwoodGlandQuickened".Translate(pawn.Named("PAWN")),
                pawn,
                MessageTypeDefOf.PositiveEvent,
                true);
            return true;
        }

        private static bool HasActiveSeedEffect(Pawn pawn, HediffDef seedEffect)
        {
            Hediff effect = pawn.health?.hediffSet?.GetFirstHediffOfDef(seedEffect);
            return effect != null && effect.Severity > 0f;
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
