/*
 * Game component that keeps a saved list of pawns awaiting revival and drives each pawn's anchor,
 * which is a hediff implementing IDryadSeedAnchor. Pawns join and leave the list through static
 * helpers that find the component on the current game. Every 250 ticks, the tick asks each pawn's
 * anchor to run its scheduled revival and drops pawns whose anchor is gone or done; a missing
 * anchor also triggers a cancellation letter. Dormant-seed marker removals queued through
 * QueueDormancyMarkerRemoval happen at the start of the next tick. Around saving and loading,
 * dangling relations are cleaned and the pending list is rebuilt from anchored corpses and world
 * pawns. After a load, the dryad genes and body rules are also re-applied to every pawn found.
 */
using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace DryadXenotypeRework
{
    public sealed class DryadRevivalManager : GameComponent
    {
        /// <summary>
        /// Saved by reference, and not readonly because loading assigns it. It can come back null
        /// after a load, so it is reset in PostLoadInit.
        /// </summary>
        private List<Pawn> pendingPawns = new List<Pawn>();
        /// <summary>
        /// Reused copy of the pending list for each processing pass. Unregistering during the pass
        /// edits pendingPawns, so the loop walks this copy instead.
        /// </summary>
        private readonly List<Pawn> pendingPawnsSnapshot = new List<Pawn>();
        /// <summary>
        /// Held only in memory, since ExposeData never writes it. Duplicates are refused when a
        /// pawn is queued.
        /// </summary>
        private readonly List<Pawn> pendingDormancyMarkerRemovalPawns = new List<Pawn>();

        public DryadRevivalManager(Game game)
        {
        }

        public override void ExposeData()
        {
            // Relations are cleaned before the pending list is written, so pawns' saved relation
            // lists only name pawns found on maps or among world pawns.
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                DryadRelationReferenceCleaner.RemoveDanglingDirectRelations();
            }

            Scribe_Collections.Look(ref pendingPawns, "pendingPawns", LookMode.Reference);
            // After a load, SeedPendingPawnsFromLiveAnchors adds anchored corpses and world pawns
            // first. RemoveInvalidPendingPawns then drops nulls and pawns that no longer have an
            // anchor, sending their cancellation letters.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (pendingPawns == null)
                {
                    pendingPawns = new List<Pawn>();
                }

                SeedPendingPawnsFromLiveAnchors();
                RemoveInvalidPendingPawns();
            }
        }

        public override void LoadedGame()
        {
            // Relations are cleaned before the rules pass, so the rules pass runs on the cleaned
            // relations.
            DryadRelationReferenceCleaner.RemoveDanglingDirectRelations();
            EnsureLoadedDryadRules();
        }

        public override void GameComponentTick()
        {
            if (Find.TickManager == null)
            {
                return;
            }

            // Runs every tick, before the 250-tick gate, so queued marker removals never wait for
            // a processing tick.
            RemoveQueuedDormancyMarkers();

            int currentTick = Find.TickManager.TicksGame;
            // For example, tick 1000 processes the list, while ticks 1001 to 1249 return here.
            if (currentTick % 250 != 0)
            {
                return;
            }

            // The copy skips null entries, so the loop below never sees a null pawn.
            pendingPawnsSnapshot.Clear();
            for (int i = 0; i < pendingPawns.Count; i++)
            {
                Pawn pendingPawn = pendingPawns[i];
                if (pendingPawn != null)
                {
                    pendingPawnsSnapshot.Add(pendingPawn);
                }
            }

            for (int i = 0; i < pendingPawnsSnapshot.Count; i++)
            {
                Pawn pawn = pendingPawnsSnapshot[i];
                // A pawn that is no longer anchored is dropped and a cancellation letter is
                // attempted. This happens when its anchor hediff is gone or no longer asks to stay
                // registered.
                if (!TryGetRegisteredAnchor(pawn, out IDryadSeedAnchor anchor))
                {
                    HediffComp_DryadSeedRevival.TrySendCancellationLetterForUnanchoredPawn(pawn);
                    UnregisterPendingPawn(pawn);
                    continue;
                }

                // The anchor decides from the current tick whether its revival is due. Afterward,
                // it reports whether it should stay registered.
                anchor.ProcessScheduledRevivalIfDue(currentTick);
                if (!anchor.ShouldRemainRegistered)
                {
                    UnregisterPendingPawn(pawn);
                }
            }

            // A final sweep drops nulls and any pawn that lost its anchor while the others were
            // being processed.
            RemoveInvalidPendingPawns();
        }

        internal static void Register(Pawn pawn)
        {
            if (pawn == null)
            {
                return;
            }

            // Does nothing when there is no running game or the component is missing.
            Current.Game?.GetComponent<DryadRevivalManager>()?.RegisterPendingPawn(pawn);
        }

        internal static void Unregister(Pawn pawn)
        {
            if (pawn == null)
            {
                return;
            }

            Current.Game?.GetComponent<DryadRevivalManager>()?.UnregisterPendingPawn(pawn);
        }

        internal static bool IsRegistered(Pawn pawn)
        {
            // Without a running game or the component, this reports false.
            return pawn != null && (Current.Game?.GetComponent<DryadRevivalManager>()?.IsPendingPawnRegistered(pawn) ?? false);
        }

        internal static void QueueDormancyMarkerRemoval(Pawn pawn)
        {
            if (pawn == null)
            {
                return;
            }

            Current.Game?.GetComponent<DryadRevivalManager>()?.QueueDormancyMarkerRemovalForPawn(pawn);
        }

        private void RegisterPendingPawn(Pawn pawn)
        {
            // The linear duplicate check keeps each pawn in the list at most once.
            for (int i = 0; i < pendingPawns.Count; i++)
            {
                if (pendingPawns[i] == pawn)
                {
                    return;
                }
            }

            pendingPawns.Add(pawn);
        }

        private void UnregisterPendingPawn(Pawn pawn)
        {
            // Also clears any null entries while removing the pawn.
            pendingPawns.RemoveAll(existing => existing == null || existing == pawn);
        }

        private bool IsPendingPawnRegistered(Pawn pawn)
        {
            for (int i = 0; i < pendingPawns.Count; i++)
            {
                if (pendingPawns[i] == pawn)
                {
                    return true;
                }
            }

            return false;
        }

        private void QueueDormancyMarkerRemovalForPawn(Pawn pawn)
        {
            for (int i = 0; i < pendingDormancyMarkerRemovalPawns.Count; i++)
            {
                if (pendingDormancyMarkerRemovalPawns[i] == pawn)
                {
                    return;
                }
            }

            pendingDormancyMarkerRemovalPawns.Add(pawn);
        }

        private void RemoveQueuedDormancyMarkers()
        {
            if (pendingDormancyMarkerRemovalPawns.Count == 0)
            {
                return;
            }

            // Walks backward with RemoveAt, so the whole queue is emptied in one call. For each
            // pawn, only the first marker hediff of that def is removed.
            for (int i = pendingDormancyMarkerRemovalPawns.Count - 1; i >= 0; i--)
            {
                Pawn pawn = pendingDormancyMarkerRemovalPawns[i];
                // The pawn leaves the queue before its hediffs are checked, so a null pawn or one
                // without the marker is still dequeued.
                pendingDormancyMarkerRemovalPawns.RemoveAt(i);

                HediffSet hediffSet = pawn?.health?.hediffSet;
                if (hediffSet != null)
                {
                    Hediff marker = hediffSet.GetFirstHediffOfDef(DryadXenotypeReworkDefOf.DXR_DryadDormantSeed);
                    if (marker != null)
                    {
                        pawn.health.RemoveHediff(marker);
                    }
                }
            }
        }

        private void RemoveInvalidPendingPawns()
        {
            for (int i = pendingPawns.Count - 1; i >= 0; i--)
            {
                Pawn pawn = pendingPawns[i];
                if (pawn == null)
                {
                    pendingPawns.RemoveAt(i);
                    continue;
                }

                // This is the same letter the tick path sends, so a pawn whose anchor vanished
                // across a save and load is also reported.
                if (!TryGetRegisteredAnchor(pawn, out IDryadSeedAnchor anchor))
                {
                    HediffComp_DryadSeedRevival.TrySendCancellationLetterForUnanchoredPawn(pawn);
                    pendingPawns.RemoveAt(i);
                }
            }
        }

        private void SeedPendingPawnsFromLiveAnchors()
        {
            foreach (Map map in Find.Maps)
            {
                // Unlike the relation cleaner, this reads listerThings without a null check.
                List<Thing> corpses = map.listerThings.ThingsInGroup(ThingRequestGroup.Corpse);
                for (int i = 0; i < corpses.Count; i++)
                {
                    if (!(corpses[i] is Corpse corpse))
                    {
                        continue;
                    }

                    if (TryGetRegisteredAnchor(corpse.InnerPawn, out IDryadSeedAnchor anchor))
                    {
                        // The anchor is primed on its corpse before the pawn is registered. A pawn
                        // already in the loaded list is not added twice.
                        anchor.PrimeExistingCorpse();
                        RegisterPendingPawn(corpse.InnerPawn);
                    }
                }
            }

            WorldPawns worldPawns = Find.WorldPawns;
            if (worldPawns == null)
            {
                return;
            }

            // Living world pawns are included too, so a living world pawn with an anchor that asks
            // to stay registered also gets registered.
            foreach (Pawn pawn in worldPawns.AllPawnsAliveOrDead)
            {
                if (TryGetRegisteredAnchor(pawn, out IDryadSeedAnchor anchor))
                {
                    anchor.PrimeExistingCorpse();
                    RegisterPendingPawn(pawn);
                }
            }
        }

        private static void EnsureLoadedDryadRules()
        {
            // Defs are looked up by name without errors. A missing def becomes null, and each rule
            // step that needs it is skipped.
            XenotypeDef dryadXenotype = DefDatabase<XenotypeDef>.GetNamedSilentFail("DXR_Dryad");
            GeneDef sterileGene = DefDatabase<GeneDef>.GetNamedSilentFail("Sterile");
            GeneDef diseaseFreeGene = DefDatabase<GeneDef>.GetNamedSilentFail("DiseaseFree");
            GeneDef perfectImmunityGene = DefDatabase<GeneDef>.GetNamedSilentFail("PerfectImmunity");
            GeneDef fireWeaknessGene = DefDatabase<GeneDef>.GetNamedSilentFail("FireWeakness");
            GeneDef kindlingFleshGene = DefDatabase<GeneDef>.GetNamedSilentFail("DXR_KindlingFlesh");
            GeneDef heartwoodFrameGene = DefDatabase<GeneDef>.GetNamedSilentFail("DXR_HeartwoodFrame");
            GeneDef breathlessGene = DefDatabase<GeneDef>.GetNamedSilentFail("VacuumResistance_Total");
            GeneDef toxicResistanceGene = DefDatabase<GeneDef>.GetNamedSilentFail("ToxicEnvironmentResistance_Total");
            GeneDef sapBloodGene = DefDatabase<GeneDef>.GetNamedSilentFail("DXR_SapBlood");
            GeneDef leafskinGene = DefDatabase<GeneDef>.GetNamedSilentFail("DXR_Leafskin");
            GeneDef wildLeafskinGene = DefDatabase<GeneDef>.GetNamedSilentFail("DXR_WildLeafskin");
            FurDef dryadBodyFur = DefDatabase<FurDef>.GetNamedSilentFail("DXR_DryadBody");
            FurDef wildDryadBodyFur = DefDatabase<FurDef>.GetNamedSilentFail("DXR_WildDryadBody");
            // The whole pass is skipped only when the xenotype, both leafskin genes and both furs
            // are all missing. Any one of them is enough to run it.
            if (dryadXenotype == null &&
                leafskinGene == null &&
                wildLeafskinGene == null &&
                dryadBodyFur == null &&
                wildDryadBodyFur == null)
            {
                return;
            }

            foreach (Map map in Find.Maps)
            {
                // Corpses and held pawns are visited only inside this check. Held pawns are
                // visited only when the corpse list is also present.
                if (map.mapPawns?.AllPawnsSpawned != null)
                {
                    IReadOnlyList<Pawn> spawnedPawns = map.mapPawns.AllPawnsSpawned;
                    for (int i = 0; i < spawnedPawns.Count; i++)
                    {
                        EnsureDryadPawnRules(spawnedPawns[i], dryadXenotype, sterileGene, diseaseFreeGene, perfectImmunityGene, fireWeaknessGene, kindlingFleshGene, heartwoodFrameGene, breathlessGene, toxicResistanceGene, sapBloodGene, leafskinGene, wildLeafskinGene, dryadBodyFur, wildDryadBodyFur);
                    }

                    List<Thing> corpses = map.listerThings?.ThingsInGroup(ThingRequestGroup.Corpse);
                    if (corpses != null)
                    {
                        for (int i = 0; i < corpses.Count; i++)
                        {
                            if (corpses[i] is Corpse corpse)
                            {
                                EnsureDryadPawnRules(corpse.InnerPawn, dryadXenotype, sterileGene, diseaseFreeGene, perfectImmunityGene, fireWeaknessGene, kindlingFleshGene, heartwoodFrameGene, breathlessGene, toxicResistanceGene, sapBloodGene, leafskinGene, wildLeafskinGene, dryadBodyFur, wildDryadBodyFur);
                            }
                        }

                        List<Pawn> containedPawns = new List<Pawn>();
                        ThingOwnerUtility.GetAllThingsRecursively(
                            map,
                            ThingRequest.ForGroup(ThingRequestGroup.Pawn),
                            containedPawns,
                            true,
                            null,
                            false);
                        for (int i = 0; i < containedPawns.Count; i++)
                        {
                            EnsureDryadPawnRules(containedPawns[i], dryadXenotype, sterileGene, diseaseFreeGene, perfectImmunityGene, fireWeaknessGene, kindlingFleshGene, heartwoodFrameGene, breathlessGene, toxicResistanceGene, sapBloodGene, leafskinGene, wildLeafskinGene, dryadBodyFur, wildDryadBodyFur);
                        }
                    }
                }
            }

            WorldPawns worldPawns = Find.WorldPawns;
            if (worldPawns == null)
            {
                return;
            }

            foreach (Pawn pawn in worldPawns.AllPawnsAliveOrDead)
            {
                EnsureDryadPawnRules(pawn, dryadXenotype, sterileGene, diseaseFreeGene, perfectImmunityGene, fireWeaknessGene, kindlingFleshGene, heartwoodFrameGene, breathlessGene, toxicResistanceGene, sapBloodGene, leafskinGene, wildLeafskinGene, dryadBodyFur, wildDryadBodyFur);
            }
        }

        private static void EnsureDryadPawnRules(Pawn pawn, XenotypeDef dryadXenotype, GeneDef sterileGene, GeneDef diseaseFreeGene, GeneDef perfectImmunityGene, GeneDef fireWeaknessGene, GeneDef kindlingFleshGene, GeneDef heartwoodFrameGene, GeneDef breathlessGene, GeneDef toxicResistanceGene, GeneDef sapBloodGene, GeneDef leafskinGene, GeneDef wildLeafskinGene, FurDef dryadBodyFur, FurDef wildDryadBodyFur)
        {
            if (pawn == null)
            {
                return;
            }

            // Runs before the genes check, so the heartwood implant rule also applies to pawns
            // with no gene tracker.
            DryadAgeUtility.EnsureNoChildHeartwoodImplant(pawn, true);
            if (pawn.genes == null)
            {
                return;
            }

            // When this returns true, no further dryad rules are applied to this pawn.
            if (DryadAgeUtility.EnsureNoChildDryad(pawn, dryadXenotype))
            {
                return;
            }

            // Requires an exact xenotype match. Pawns of another xenotype that only have leafskin
            // genes or dryad fur get the body type below and none of the genes.
            bool usesDryadXenotype = dryadXenotype != null && pawn.genes.Xenotype == dryadXenotype;
            if (usesDryadXenotype)
            {
                DryadVisualUtility.EnsureDryadFemale(pawn);
                EnsureDryadGene(pawn, sterileGene);
                EnsureDryadGene(pawn, diseaseFreeGene);
                EnsureDryadGene(pawn, perfectImmunityGene);
                // Fire weakness is removed before kindling flesh is added, so the two are not both
                // present after this step.
                EnsureDryadKindlingFlesh(pawn, kindlingFleshGene, fireWeaknessGene);
                EnsureDryadGene(pawn, heartwoodFrameGene);
                EnsureDryadBreathless(pawn, breathlessGene, toxicResistanceGene);
                EnsureDryadGene(pawn, sapBloodGene);
            }

            if (usesDryadXenotype || HasDryadMorphology(pawn, leafskinGene, wildLeafskinGene, dryadBodyFur, wildDryadBodyFur))
            {
                DryadVisualUtility.EnsureAdultDryadBodyType(pawn);
            }
        }

        private static void EnsureDryadGene(Pawn pawn, GeneDef geneDef)
        {
            if (geneDef == null || pawn.genes.GetGene(geneDef) != null)
            {
                return;
            }

            // Added as a xenogene.
            pawn.genes.AddGene(geneDef, xenogene: true);
        }

        private static void EnsureDryadBreathless(Pawn pawn, GeneDef breathlessGene, GeneDef toxicResistanceGene)
        {
            // When the breathless def is missing, toxic resistance is kept, so it is never removed
            // without its replacement.
            if (breathlessGene == null)
            {
                return;
            }

            if (toxicResistanceGene != null)
            {
                Gene toxicResistance = pawn.genes.GetGene(toxicResistanceGene);
                if (toxicResistance != null)
                {
                    pawn.genes.RemoveGene(toxicResistance);
                }
            }

            EnsureDryadGene(pawn, breathlessGene);
        }

        private static void EnsureDryadKindlingFlesh(Pawn pawn, GeneDef kindlingFleshGene, GeneDef fireWeaknessGene)
        {
            // Fire weakness is removed even when the kindling flesh def is missing, in which case
            // nothing replaces it.
            if (fireWeaknessGene != null)
            {
                Gene fireWeakness = pawn.genes.GetGene(fireWeaknessGene);
                if (fireWeakness != null)
                {
                    pawn.genes.RemoveGene(fireWeakness);
                }
            }

            EnsureDryadGene(pawn, kindlingFleshGene);
        }

        private static bool HasDryadMorphology(Pawn pawn, GeneDef leafskinGene, GeneDef wildLeafskinGene, FurDef dryadBodyFur, FurDef wildDryadBodyFur)
        {
            if (pawn.story != null &&
                ((dryadBodyFur != null && pawn.story.furDef == dryadBodyFur) ||
                    (wildDryadBodyFur != null && pawn.story.furDef == wildDryadBodyFur)))
            {
                return true;
            }

            return HasActiveGene(pawn, leafskinGene) || HasActiveGene(pawn, wildLeafskinGene);
        }

        private static bool HasActiveGene(Pawn pawn, GeneDef geneDef)
        {
            // A gene that is present but not active does not count.
            return geneDef != null && pawn.genes.GetGene(geneDef)?.Active == true;
        }

        private static bool TryGetRegisteredAnchor(Pawn pawn, out IDryadSeedAnchor anchor)
        {
            anchor = null;
            List<Hediff> hediffs = pawn?.health?.hediffSet?.hediffs;
            if (hediffs == null)
            {
                return false;
            }

            for (int i = 0; i < hediffs.Count; i++)
            {
                // The first hediff that implements the anchor interface and still asks to stay
                // registered wins. Anchors that no longer ask to stay registered are skipped, so a
                // pawn with only those reports false.
                if (hediffs[i] is IDryadSeedAnchor foundAnchor && foundAnchor.ShouldRemainRegistered)
                {
                    anchor = foundAnchor;
                    return true;
                }
            }

            return false;
        }
    }
}
