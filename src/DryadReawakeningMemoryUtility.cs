/*
 * Picks the pawns who should react when a pawn revives and gives each of them a pair of memories
 * plus an ideology memory. ApplyReawakeningMemories gathers candidates into one set from three
 * sources: free humanlikes of the revived pawn's faction on its map, the pawns of its current or
 * original caravan, and the other side of its own direct relations. Every candidate passes through
 * TryAddRecipient. It keeps only living humanlikes that have a memory store and that share the
 * faction or a close relation. Each recipient is then classed as close, rival or neutral, and that
 * class picks which memories it receives.
 */
using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace DryadXenotypeRework
{
    internal static class DryadReawakeningMemoryUtility
    {
        /// <summary>
        /// Opinion at or above this counts as close even without a family or romantic link. For
        /// example, an opinion of 40 gives Close, while 39 gives Neutral.
        /// </summary>
        private const int CloseOpinionThreshold = 40;
        /// <summary>
        /// Opinion at or below this counts as rival. For example, -20 gives Rival, while -19 gives
        /// Neutral.
        /// </summary>
        private const int RivalOpinionThreshold = -20;

        internal static void ApplyReawakeningMemories(Pawn revivedPawn, Caravan originalCaravan)
        {
            // A set, so a pawn reached through the map, the caravan and a relation is still
            // handled once and gets each memory only once from this call.
            HashSet<Pawn> recipients = new HashSet<Pawn>();
            AddMapAllies(revivedPawn, recipients);
            AddCaravanAllies(revivedPawn, originalCaravan, recipients);
            AddDirectRelations(revivedPawn, recipients);

            foreach (Pawn recipient in recipients)
            {
                ApplyMemoryFor(recipient, revivedPawn);
            }
        }

        private static void AddMapAllies(Pawn revivedPawn, HashSet<Pawn> recipients)
        {
            // A pawn with no faction or not held on any map has no map allies. Caravan allies and
            // relations can still be added.
            if (revivedPawn.Faction == null || revivedPawn.MapHeld == null)
            {
                return;
            }

            foreach (Pawn pawn in revivedPawn.MapHeld.mapPawns.FreeHumanlikesOfFaction(revivedPawn.Faction))
            {
                TryAddRecipient(pawn, revivedPawn, recipients);
            }
        }

        private static void AddCaravanAllies(Pawn revivedPawn, Caravan originalCaravan, HashSet<Pawn> recipients)
        {
            if (revivedPawn.Faction == null)
            {
                return;
            }

            // The pawn's current caravan wins. The caravan passed in is used only when the pawn is
            // not in a caravan now.
            Caravan caravan = revivedPawn.GetCaravan() ?? originalCaravan;
            if (caravan == null)
            {
                return;
            }

            // Caravan members are filtered like everyone else, so animals and pawns of other
            // factions without a close relation are dropped.
            foreach (Pawn pawn in caravan.PawnsListForReading)
            {
                TryAddRecipient(pawn, revivedPawn, recipients);
            }
        }

        private static void AddDirectRelations(Pawn revivedPawn, HashSet<Pawn> recipients)
        {
            if (revivedPawn.relations?.DirectRelations == null)
            {
                return;
            }

            // Walks only the relations stored on the revived pawn's side. Any relation kind is
            // collected here, and TryAddRecipient then applies the faction-or-close rule.
            foreach (DirectPawnRelation relation in revivedPawn.relations.DirectRelations)
            {
                TryAddRecipient(relation.otherPawn, revivedPawn, recipients);
            }
        }

        private static void TryAddRecipient(Pawn candidate, Pawn revivedPawn, HashSet<Pawn> recipients)
        {
            // The memory-store check matters because GainMemory does nothing without one. A pawn
            // without it would otherwise count as a recipient and get no memory.
            if (candidate == null ||
                candidate == revivedPawn ||
                candidate.Dead ||
                candidate.RaceProps?.Humanlike != true ||
                candidate.needs?.mood?.thoughts?.memories == null ||
                !IsAllyOrCloseRelation(candidate, revivedPawn))
            {
                return;
            }

            recipients.Add(candidate);
        }

        private static bool IsAllyOrCloseRelation(Pawn candidate, Pawn revivedPawn)
        {
            // A revived pawn with no faction never matches by faction, so two factionless pawns
            // only qualify through a close relation.
            if (revivedPawn.Faction != null && candidate.Faction == revivedPawn.Faction)
            {
                return true;
            }

            return HasCloseDirectRelation(candidate, revivedPawn);
        }

        private static void ApplyMemoryFor(Pawn recipient, Pawn revivedPawn)
        {
            // Close is tested before opinion, so a spouse with opinion -50 still gets the
            // loved-one memories rather than the rival ones.
            ReawakeningRelationKind kind = GetRelationKind(recipient, revivedPawn);
            if (kind == ReawakeningRelationKind.Close)
            {
                GainMemory(recipient, DryadXenotypeReworkDefOf.DXR_DryadReawakeningLovedOne, revivedPawn);
                GainMemory(recipient, DryadXenotypeReworkDefOf.DXR_DryadReawakeningBondedOpinion, revivedPawn);
            }
            else if (kind == ReawakeningRelationKind.Rival)
            {
                GainMemory(recipient, DryadXenotypeReworkDefOf.DXR_DryadReawakeningRival, revivedPawn);
                GainMemory(recipient, DryadXenotypeReworkDefOf.DXR_DryadReawakeningRivalOpinion, revivedPawn);
            }
            else
            {
                GainMemory(recipient, DryadXenotypeReworkDefOf.DXR_DryadReawakeningUnsettled, revivedPawn);
                GainMemory(recipient, DryadXenotypeReworkDefOf.DXR_DryadReawakeningUneasyOpinion, revivedPawn);
            }

            // The ideology memory is attempted for every recipient, whatever its relation kind.
            DryadReawakeningIdeologyUtility.TryApplyIdeologyMemory(recipient, revivedPawn);
        }

        private static ReawakeningRelationKind GetRelationKind(Pawn recipient, Pawn revivedPawn)
        {
            if (HasCloseDirectRelation(recipient, revivedPawn))
            {
                return ReawakeningRelationKind.Close;
            }

            // A recipient with no relations tracker reads as opinion 0, which falls through to
            // Neutral.
            int opinion = recipient.relations?.OpinionOf(revivedPawn) ?? 0;
            if (opinion >= CloseOpinionThreshold)
            {
                return ReawakeningRelationKind.Close;
            }

            if (opinion <= RivalOpinionThreshold)
            {
                return ReawakeningRelationKind.Rival;
            }

            return ReawakeningRelationKind.Neutral;
        }

        private static bool HasCloseDirectRelation(Pawn recipient, Pawn revivedPawn)
        {
            // Checked in both directions because a relation may be stored on only one of the two
            // pawns.
            return HasCloseDirectRelationFrom(recipient, revivedPawn) ||
                HasCloseDirectRelationFrom(revivedPawn, recipient);
        }

        private static bool HasCloseDirectRelationFrom(Pawn source, Pawn target)
        {
            if (source.relations?.DirectRelations == null)
            {
                return false;
            }

            foreach (DirectPawnRelation relation in source.relations.DirectRelations)
            {
                if (relation.otherPawn == target && IsCloseRelation(relation.def))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsCloseRelation(PawnRelationDef relationDef)
        {
            // Any blood-family relation counts, along with spouse, lover and fiance. Other kinds,
            // such as ex-spouse, do not.
            return relationDef.familyByBloodRelation ||
                relationDef == PawnRelationDefOf.Spouse ||
                relationDef == PawnRelationDefOf.Lover ||
                relationDef == PawnRelationDefOf.Fiance;
        }

        private static void GainMemory(Pawn recipient, ThoughtDef thoughtDef, Pawn revivedPawn)
        {
            recipient.needs?.mood?.thoughts?.memories?.TryGainMemory(thoughtDef, revivedPawn);
        }

        private enum ReawakeningRelationKind
        {
            Neutral,
            Close,
            Rival
        }
    }
}
