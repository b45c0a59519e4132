/*
 * Strips direct relations that point at pawns not found anywhere in the current game. It first
 * gathers every non-destroyed pawn that is spawned on a map, lying as a corpse, or held inside
 * something on a map, along with all world pawns, alive or dead. Then, for each gathered pawn
 * only, it removes every relation whose other pawn is null or outside that set. Relations stored
 * on pawns outside the set are left as they are.
 */
using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace DryadXenotypeRework
{
    internal static class DryadRelationReferenceCleaner
    {
        public static void RemoveDanglingDirectRelations()
        {
            HashSet<Pawn> anchoredPawns = CollectSaveAnchoredPawns();
            // When no pawns were found, there is nothing to clean.
            if (anchoredPawns.Count == 0)
            {
                return;
            }

            foreach (Pawn pawn in anchoredPawns)
            {
                List<DirectPawnRelation> relations = pawn.relations?.DirectRelations;
                if (relations == null || relations.Count == 0)
                {
                    continue;
                }

                // Edits the pawn's relation list in place, and only on this pawn's side. For
                // example, if A is on a map and B is neither on a map nor a world pawn, A's
                // relation to B is removed, and B is not touched.
                relations.RemoveAll(relation =>
                    relation?.otherPawn == null ||
                    !anchoredPawns.Contains(relation.otherPawn));
            }
        }

        private static HashSet<Pawn> CollectSaveAnchoredPawns()
        {
            HashSet<Pawn> pawns = new HashSet<Pawn>();
            foreach (Map map in Find.Maps)
            {
                if (map.mapPawns?.AllPawnsSpawned != null)
                {
                    IReadOnlyList<Pawn> spawnedPawns = map.mapPawns.AllPawnsSpawned;
                    for (int i = 0; i < spawnedPawns.Count; i++)
                    {
                        AddPawn(spawnedPawns[i], pawns);
                    }
                }

                // The pawns inside corpses are not spawned, so they are gathered separately from
                // the spawned list.
                List<Thing> corpses = map.listerThings?.ThingsInGroup(ThingRequestGroup.Corpse);
                if (corpses != null)
                {
                    for (int i = 0; i < corpses.Count; i++)
                    {
                        if (corpses[i] is Corpse corpse)
                        {
                            AddPawn(corpse.InnerPawn, pawns);
                        }
                    }
                }

                List<Pawn> containedPawns = new List<Pawn>();
                // Gathers pawns held inside containers on the map. The last argument leaves out
                // spawned pawns, which the first list already covered.
                ThingOwnerUtility.GetAllThingsRecursively(
                    map,
                    ThingRequest.ForGroup(ThingRequestGroup.Pawn),
                    containedPawns,
                    true,
                    null,
                    false);
                for (int i = 0; i < containedPawns.Count; i++)
                {
                    AddPawn(containedPawns[i], pawns);
                }
            }

            WorldPawns worldPawns = Find.WorldPawns;
            if (worldPawns != null)
            {
                // Dead world pawns are included too, so relations to dead pawns kept as world
                // pawns survive the cleaning.
                foreach (Pawn pawn in worldPawns.AllPawnsAliveOrDead)
                {
                    AddPawn(pawn, pawns);
                }
            }

            return pawns;
        }

        private static void AddPawn(Pawn pawn, HashSet<Pawn> pawns)
        {
            // Destroyed pawns are kept out of the set, so any relation pointing at one is removed.
            if (pawn == null || pawn.Destroyed)
            {
                return;
            }

            pawns.Add(pawn);
        }
    }
}
