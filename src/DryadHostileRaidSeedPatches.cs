/*
 * When a combat group for the hostile grove faction is generated, this wraps the resulting pawn
 * sequence. Each adult baseliner aged 18 or older without any heartwood anchor gets a 25% chance
 * of a dryad seed implant. The wrapping is lazy, so implants are rolled as the caller enumerates
 * the pawns, not when the group is built.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using Verse;

namespace DryadXenotypeRework
{
    [HarmonyPatch(typeof(PawnGroupMakerUtility), nameof(PawnGroupMakerUtility.GeneratePawns))]
    internal static class DryadHostileRaidSeedPatches
    {
        private const float QuickenedBaselinerChance = 0.25f;
        private const float MinimumDryadBiologicalAgeYears = 18f;

        [HarmonyPostfix]
        private static void AddQuickenedHeartwoodToSomeHostileBaseliners(
            PawnGroupMakerParms parms,
            ref IEnumerable<Pawn> __result)
        {
            if (!ShouldRollForGroup(parms))
            {
                return;
            }

            // Other groups and factions get the original sequence back unchanged.
            __result = AddQuickenedHeartwoodAnchors(__result);
        }

        private static bool ShouldRollForGroup(PawnGroupMakerParms parms)
        {
            FactionDef hostileGrove = DefDatabase<FactionDef>.GetNamedSilentFail("DXR_WrathOfTheGrove");
            return parms.groupKind == PawnGroupKindDefOf.Combat
                && hostileGrove != null
                && parms.faction?.def == hostileGrove;
        }

        private static IEnumerable<Pawn> AddQuickenedHeartwoodAnchors(IEnumerable<Pawn> pawns)
        {
            foreach (Pawn pawn in pawns)
            {
                // The implant is added before the pawn is yielded, so the caller already sees it;
                // enumerating twice rolls again, but pawns given an implant the first time fail
                // the anchor check.
                TryAddQuickenedHeartwoodAnchor(pawn);
                yield return pawn;
            }
        }

        private static void TryAddQuickenedHeartwoodAnchor(Pawn pawn)
        {
            // Rand.Value lies in [0, 1), so only values below 0.25 add the implant: a 25% chance.
            if (!CanReceiveEncounterAnchor(pawn) || Rand.Value >= QuickenedBaselinerChance)
            {
                return;
            }

            HediffDef seedImplant = DefDatabase<HediffDef>.GetNamedSilentFail("DXR_DryadSeedImplant");
            if (seedImplant == null)
            {
                return;
            }

            Hediff hediff = HediffMaker.MakeHediff(seedImplant, pawn);
            pawn.health.AddHediff(hediff);
        }

        private static bool CanReceiveEncounterAnchor(Pawn pawn)
        {
            return pawn != null
                && pawn.RaceProps?.Humanlike == true
                && pawn.DevelopmentalStage.Adult()
                && (pawn.ageTracker?.AgeBiologicalYearsFloat ?? 0f) >= MinimumDryadBiologicalAgeYears
                && pawn.genes?.Xenotype == XenotypeDefOf.Baseliner
                && !HasHeartwoodAnchor(pawn);
        }

        /// <summary>
        /// Any of the four named hediffs blocks the implant; names missing from the database count
        /// as absent.
        /// </summary>
        private static bool HasHeartwoodAnchor(Pawn pawn)
        {
            return HasHediffNamed(pawn, "DXR_DormantHeartwoodGland")
                || HasHediffNamed(pawn, "DXR_DryadSeedImplant")
                || HasHediffNamed(pawn, "DXR_ExhaustedHeartwoodGland")
                || HasHediffNamed(pawn, "DXR_DryadSeedEncounterAnchor");
        }

        private static bool HasHediffNamed(Pawn pawn, string hediffDefName)
        {
            HediffDef hediffDef = DefDatabase<HediffDef>.GetNamedSilentFail(hediffDefName);
            return hediffDef != null && pawn.health?.hediffSet?.HasHediff(hediffDef) == true;
        }
    }
}
