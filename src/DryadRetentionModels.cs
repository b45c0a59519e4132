/*
 * Saves a pawn's direct relations and a filtered set of its hediffs into lists that can be saved
 * with the game, then adds them back to the pawn later. DryadRevivalRetentionState.Capture filters
 * hediffs and sorts them into four buckets. Each entry is a DryadRetainedHediff holding def,
 * severity, a body-part path with a fallback def name and index, and a few subclass fields; for
 * hediff types other than implants, missing parts and injuries it also keeps a full Hediff copy
 * when one can be made. Restore replays relations first, then the buckets in a fixed order, and
 * skips any hediff already present on the same part path. DryadBodyPartPathUtility encodes parts
 * as "defName[index]" chains from the root, and DryadRevivalSchedule computes and checks the
 * revival tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace DryadXenotypeRework
{
    internal sealed class DryadRevivalRetentionState : IExposable
    {
        /// <summary>
        /// Capture replaces every list, relations included, so capturing twice discards the earlier
        /// snapshot rather than merging with it.
        /// </summary>
        private List<DryadRetainedRelation> relations = new List<DryadRetainedRelation>();
        private List<DryadRetainedHediff> implants = new List<DryadRetainedHediff>();
        private List<DryadRetainedHediff> missingParts = new List<DryadRetainedHediff>();
        private List<DryadRetainedHediff> permanentInjuries = new List<DryadRetainedHediff>();
        private List<DryadRetainedHediff> conditions = new List<DryadRetainedHediff>();

        /// <summary>
        /// Hediffs whose def equals implantDef or dormancyDef are never retained, so reviving does
        /// not add them back.
        /// </summary>
        public void Capture(Pawn pawn, HediffDef implantDef, HediffDef dormancyDef)
        {
            // Relations with a null def or a null other pawn are dropped. A pawn with no relations
            // tracker gets an empty list, not null, because Restore iterates the list without a
            // null check.
            relations = pawn.relations?.DirectRelations?
                .Where(relation => relation?.def != null && relation.otherPawn != null)
                .Select(relation => new DryadRetainedRelation(relation.def, relation.otherPawn, relation.startTicks))
                .ToList() ?? new List<DryadRetainedRelation>();

            implants = new List<DryadRetainedHediff>();
            missingParts = new List<DryadRetainedHediff>();
            permanentInjuries = new List<DryadRetainedHediff>();
            conditions = new List<DryadRetainedHediff>();

            // The live hediff list is only read here; Create builds detached copies and adds
            // nothing to the pawn, so enumeration is not disturbed.
            foreach (Hediff hediff in pawn.health.hediffSet.hediffs)
            {
                if (!ShouldRetainHediff(hediff, implantDef, dormancyDef))
                {
                    continue;
                }

                // Create returns null only for a hediff with no def, and such hediffs are skipped.
                var retained = DryadRetainedHediff.Create(pawn, hediff);
                if (retained == null)
                {
                    continue;
                }

                // Any hediff that passed the filter and is not an implant, missing part or injury
                // lands in conditions.
                switch (DetermineBucket(hediff))
                {
                    case DryadRetainedHediffBucket.Implant:
                        implants.Add(retained);
                        break;
                    case DryadRetainedHediffBucket.MissingPart:
                        missingParts.Add(retained);
                        break;
                    case DryadRetainedHediffBucket.PermanentInjury:
                        permanentInjuries.Add(retained);
                        break;
                    default:
                        conditions.Add(retained);
                        break;
                }
            }
        }

        /// <summary>
        /// Relations are restored first, then hediffs in the order implants, missing parts,
        /// permanent injuries, conditions.
        /// </summary>
        public void Restore(Pawn pawn)
        {
            foreach (DryadRetainedRelation relation in relations)
            {
                relation.Restore(pawn);
            }

            RestoreBucket(pawn, implants);
            RestoreBucket(pawn, missingParts);
            RestoreBucket(pawn, permanentInjuries);
            RestoreBucket(pawn, conditions);
        }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref relations, "relations", LookMode.Deep);
            Scribe_Collections.Look(ref implants, "implants", LookMode.Deep);
            Scribe_Collections.Look(ref missingParts, "missingParts", LookMode.Deep);
            Scribe_Collections.Look(ref permanentInjuries, "permanentInjuries", LookMode.Deep);
            Scribe_Collections.Look(ref conditions, "conditions", LookMode.Deep);

            // Lists missing from an older save load as null and are replaced with empty ones, so
            // Restore never iterates null.
            relations ??= new List<DryadRetainedRelation>();
            implants ??= new List<DryadRetainedHediff>();
            missingParts ??= new List<DryadRetainedHediff>();
            permanentInjuries ??= new List<DryadRetainedHediff>();
            conditions ??= new List<DryadRetainedHediff>();
        }

        private static void RestoreBucket(Pawn pawn, IEnumerable<DryadRetainedHediff> bucket)
        {
            foreach (DryadRetainedHediff retained in bucket)
            {
                retained.Restore(pawn);
            }
        }

        /// <summary>
        /// Missing parts and implants are always kept, and injuries only when permanent. Any other
        /// hediff is kept only if it would not kill now, is not life-threatening, and has BleedRate
        /// at most 0.0001. For example, a permanent scar is kept and a fresh cut is not.
        /// </summary>
        private static bool ShouldRetainHediff(Hediff hediff, HediffDef implantDef, HediffDef dormancyDef)
        {
            if (hediff.def == implantDef || hediff.def == dormancyDef)
            {
                return false;
            }

            if (hediff is Hediff_MissingPart)
            {
                return true;
            }

            if (hediff is Hediff_Implant)
            {
                return true;
            }

            if (hediff is Hediff_Injury injury)
            {
                return injury.IsPermanent();
            }

            return !hediff.CauseDeathNow() && !hediff.IsCurrentlyLifeThreatening && hediff.BleedRate <= 0.0001f;
        }

        /// <summary>
        /// Because of the filter, only permanent injuries reach the Hediff_Injury branch, which is
        /// why that bucket is named PermanentInjury.
        /// </summary>
        private static DryadRetainedHediffBucket DetermineBucket(Hediff hediff)
        {
            if (hediff is Hediff_Implant)
            {
                return DryadRetainedHediffBucket.Implant;
            }

            if (hediff is Hediff_MissingPart)
            {
                return DryadRetainedHediffBucket.MissingPart;
            }

            if (hediff is Hediff_Injury)
            {
                return DryadRetainedHediffBucket.PermanentInjury;
            }

            return DryadRetainedHediffBucket.Condition;
        }
    }

    /// <summary>
    /// otherPawn is saved by reference rather than deep, so it resolves on load only if that pawn
    /// is saved elsewhere. Restore skips the entry when it comes back null.
    /// </summary>
    internal sealed class DryadRetainedRelation : IExposable
    {
        private PawnRelationDef relationDef;
        private Pawn otherPawn;
        private int startTicks;

        /// <summary>
        /// Parameterless constructor used when Scribe creates instances while loading.
        /// </summary>
        public DryadRetainedRelation()
        {
        }

        public DryadRetainedRelation(PawnRelationDef relationDef, Pawn otherPawn, int startTicks)
        {
            this.relationDef = relationDef;
            this.otherPawn = otherPawn;
            this.startTicks = startTicks;
        }

        /// <summary>
        /// Only a missing relation is added; an existing one keeps its current start tick. After
        /// the add, this pawn's entry and any same-def entry the other pawn holds back toward this
        /// pawn both get the captured startTicks. The relation therefore keeps its original age
        /// instead of the tick assigned on add.
        /// </summary>
        public void Restore(Pawn pawn)
        {
            if (relationDef == null || otherPawn == null || pawn.relations == null)
            {
                return;
            }

            if (!pawn.relations.DirectRelationExists(relationDef, otherPawn))
            {
                pawn.relations.AddDirectRelation(relationDef, otherPawn);
                DirectPawnRelation relation = pawn.relations.GetDirectRelation(relationDef, otherPawn);
                if (relation != null)
                {
                    relation.startTicks = startTicks;
                }

                DirectPawnRelation reverseRelation = otherPawn.relations?.GetDirectRelation(relationDef, pawn);
                if (reverseRelation != null)
                {
                    reverseRelation.startTicks = startTicks;
                }
            }
        }

        public void ExposeData()
        {
            Scribe_Defs.Look(ref relationDef, "relationDef");
            Scribe_References.Look(ref otherPawn, "otherPawn");
            Scribe_Values.Look(ref startTicks, "startTicks");
        }
    }

    internal sealed class DryadRetainedHediff : IExposable
    {
        private HediffDef def;
        /// <summary>
        /// Empty when the hediff has no part.
        /// </summary>
        private string partPath = string.Empty;
        /// <summary>
        /// Fallbacks are used only when partPath fails to resolve; an index of -1 means any index
        /// matches.
        /// </summary>
        private string fallbackPartDefName = string.Empty;
        private int fallbackPartIndex = -1;
        private float severity;
        private HediffDef missingPartLastInjuryDef;
        private bool missingPartIsFresh;
        private bool injuryDestroysBodyParts;
        private bool injuryIsPermanent;
        /// <summary>
        /// Saved under the key "snapshot". When restoreFromLegacySnapshot is true, Restore rebuilds
        /// the hediff from this copy instead of from the scalar fields.
        /// </summary>
        private Hediff legacySnapshot;
        private bool restoreFromLegacySnapshot;

        /// <summary>
        /// Implants, missing parts and injuries get scalar data only. Other types also get a full
        /// copy, and the flag is set only when that copy could be made; otherwise the scalar path
        /// is used.
        /// </summary>
        public static DryadRetainedHediff Create(Pawn pawn, Hediff source)
        {
            if (SupportsScalarRestore(source))
            {
                return CreateFromSnapshot(source);
            }

            DryadRetainedHediff retained = CreateFromSnapshot(source);
            if (retained == null)
            {
                return null;
            }

            retained.legacySnapshot = CreateLegacySnapshotCopy(pawn, source);
            retained.restoreFromLegacySnapshot = retained.legacySnapshot != null;
            return retained;
        }

        /// <summary>
        /// When not flagged, any snapshot still present first fills in the scalar fields before the
        /// scalar path runs.
        /// </summary>
        public void Restore(Pawn pawn)
        {
            if (restoreFromLegacySnapshot && legacySnapshot != null)
            {
                RestoreFromLegacySnapshot(pawn);
                return;
            }

            HydrateFromLegacySnapshotIfNeeded();

            if (def == null)
            {
                return;
            }

            // The path is tried first, then the def name and index. A null result is passed to
            // MakeHediff and AddHediff as no part.
            BodyPartRecord part = DryadBodyPartPathUtility.ResolveBestEffort(pawn, partPath, fallbackPartDefName, fallbackPartIndex);
            // Matching is by def and part path, with both empty for partless hediffs, so calling
            // Restore twice does not stack copies.
            if (HasEquivalentHediff(pawn, def, part))
            {
                return;
            }

            Hediff hediff = HediffMaker.MakeHediff(def, pawn, part);
            if (hediff == null)
            {
                return;
            }

            hediff.Severity = severity;
            ApplyStoredSubclassState(hediff);
            pawn.health.AddHediff(hediff, part);
        }

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref partPath, "partPath", string.Empty);
            Scribe_Values.Look(ref fallbackPartDefName, "fallbackPartDefName", string.Empty);
            Scribe_Values.Look(ref fallbackPartIndex, "fallbackPartIndex", -1);
            Scribe_Values.Look(ref severity, "severity");
            Scribe_Defs.Look(ref missingPartLastInjuryDef, "missingPartLastInjuryDef");
            Scribe_Values.Look(ref missingPartIsFresh, "missingPartIsFresh");
            Scribe_Values.Look(ref injuryDestroysBodyParts, "injuryDestroysBodyParts");
            Scribe_Values.Look(ref injuryIsPermanent, "injuryIsPermanent");
            Scribe_Deep.Look(ref legacySnapshot, "snapshot");
            Scribe_Values.Look(ref restoreFromLegacySnapshot, "restoreFromLegacySnapshot");

            // A snapshot loaded without the flag is flagged only when its type is not one of the
            // three scalar types. Otherwise it is converted into scalar fields and dropped, so it
            // is not written again. Example: an injury snapshot has the flag false,
            // SupportsScalarRestore returns true, the fields are hydrated, and legacySnapshot is
            // cleared.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (legacySnapshot != null && !restoreFromLegacySnapshot)
                {
                    restoreFromLegacySnapshot = !SupportsScalarRestore(legacySnapshot);
                }

                if (!restoreFromLegacySnapshot)
                {
                    HydrateFromLegacySnapshotIfNeeded();
                    legacySnapshot = null;
                }
            }

            partPath ??= string.Empty;
            fallbackPartDefName ??= string.Empty;
        }

        /// <summary>
        /// Paths are compared as strings, so two null parts both give an empty string and count as
        /// a match.
        /// </summary>
        private static bool HasEquivalentHediff(Pawn pawn, HediffDef def, BodyPartRecord part)
        {
            return pawn.health.hediffSet.hediffs.Any(existing =>
                existing.def == def
                && DryadBodyPartPathUtility.GetPath(existing.Part) == DryadBodyPartPathUtility.GetPath(part));
        }

        /// <summary>
        /// For these three types, def, severity, part and the stored subclass fields are enough to
        /// rebuild the hediff.
        /// </summary>
        private static bool SupportsScalarRestore(Hediff source)
        {
            return source is Hediff_Implant
                || source is Hediff_MissingPart
                || source is Hediff_Injury;
        }

        /// <summary>
        /// Also used to convert a loaded snapshot in HydrateFromLegacySnapshotIfNeeded. It returns
        /// null only when the def is null.
        /// </summary>
        private static DryadRetainedHediff CreateFromSnapshot(Hediff source)
        {
            if (source.def == null)
            {
                return null;
            }

            var retained = new DryadRetainedHediff
            {
                def = source.def,
                partPath = DryadBodyPartPathUtility.GetPath(source.Part),
                fallbackPartDefName = source.Part?.def?.defName ?? string.Empty,
                fallbackPartIndex = source.Part?.Index ?? -1,
                severity = source.Severity,
            };

            if (source is Hediff_MissingPart missingPart)
            {
                retained.missingPartLastInjuryDef = missingPart.lastInjury;
                retained.missingPartIsFresh = missingPart.IsFresh;
            }

            if (source is Hediff_Injury injury)
            {
                retained.injuryDestroysBodyParts = injury.destroysBodyParts;
                retained.injuryIsPermanent = injury.IsPermanent();
            }

            return retained;
        }

        /// <summary>
        /// The copy is created on the source's part, then the two subclass fields are copied
        /// explicitly after CopyFrom.
        /// </summary>
        private static Hediff CreateLegacySnapshotCopy(Pawn pawn, Hediff source)
        {
            Hediff copy = HediffMaker.MakeHediff(source.def, pawn, source.Part);
            if (copy == null)
            {
                return null;
            }

            copy.CopyFrom(source);
            CopySubclassState(source, copy);
            return copy;
        }

        /// <summary>
        /// Each block applies only when the target is of the matching subclass; other hediffs are
        /// left untouched.
        /// </summary>
        private void ApplyStoredSubclassState(Hediff target)
        {
            if (target is Hediff_MissingPart missingPart)
            {
                missingPart.lastInjury = missingPartLastInjuryDef;
                missingPart.IsFresh = missingPartIsFresh;
            }

            if (target is Hediff_Injury injury)
            {
                injury.destroysBodyParts = injuryDestroysBodyParts;
                HediffComp_GetsPermanent permanence = injury.TryGetComp<HediffComp_GetsPermanent>();
                if (permanence != null)
                {
                    permanence.IsPermanent = injuryIsPermanent;
                }
            }
        }

        private static void CopySubclassState(Hediff source, Hediff target)
        {
            if (source is Hediff_MissingPart sourceMissingPart
                && target is Hediff_MissingPart targetMissingPart)
            {
                targetMissingPart.lastInjury = sourceMissingPart.lastInjury;
                targetMissingPart.IsFresh = sourceMissingPart.IsFresh;
            }

            if (source is Hediff_Injury sourceInjury
                && target is Hediff_Injury targetInjury)
            {
                targetInjury.destroysBodyParts = sourceInjury.destroysBodyParts;
            }
        }

        /// <summary>
        /// Mirrors the scalar path, but the part comes from the stored path fields rather than from
        /// the snapshot's own Part.
        /// </summary>
        private void RestoreFromLegacySnapshot(Pawn pawn)
        {
            if (legacySnapshot == null || legacySnapshot.def == null)
            {
                return;
            }

            BodyPartRecord part = DryadBodyPartPathUtility.ResolveBestEffort(pawn, partPath, fallbackPartDefName, fallbackPartIndex);
            if (HasEquivalentHediff(pawn, legacySnapshot.def, part))
            {
                return;
            }

            Hediff hediff = HediffMaker.MakeHediff(legacySnapshot.def, pawn, part);
            if (hediff == null)
            {
                return;
            }

            hediff.CopyFrom(legacySnapshot);
            CopySubclassState(legacySnapshot, hediff);
            pawn.health.AddHediff(hediff, part);
        }

        /// <summary>
        /// Def, severity and the subclass fields are always overwritten from the snapshot. Part
        /// fields are filled only when empty or negative, so path data that is already stored takes
        /// precedence.
        /// </summary>
        private void HydrateFromLegacySnapshotIfNeeded()
        {
            if (legacySnapshot == null)
            {
                return;
            }

            DryadRetainedHediff converted = CreateFromSnapshot(legacySnapshot);
            if (converted == null)
            {
                return;
            }

            def = converted.def;
            if (string.IsNullOrWhiteSpace(partPath))
            {
                partPath = converted.partPath;
            }

            if (string.IsNullOrWhiteSpace(fallbackPartDefName))
            {
                fallbackPartDefName = converted.fallbackPartDefName;
            }

            if (fallbackPartIndex < 0)
            {
                fallbackPartIndex = converted.fallbackPartIndex;
            }

            severity = converted.severity;
            missingPartLastInjuryDef = converted.missingPartLastInjuryDef;
            missingPartIsFresh = converted.missingPartIsFresh;
            injuryDestroysBodyParts = converted.injuryDestroysBodyParts;
            injuryIsPermanent = converted.injuryIsPermanent;
        }
    }

    /// <summary>
    /// Example: a part Child with index 5 whose parent is the root Root with index 0 gives
    /// "Root[0]/Child[5]".
    /// </summary>
    internal static class DryadBodyPartPathUtility
    {
        public static string GetPath(BodyPartRecord part)
        {
            if (part == null)
            {
                return string.Empty;
            }

            Stack<string> segments = new Stack<string>();
            for (BodyPartRecord current = part; current != null; current = current.parent)
            {
                // A missing def gets a placeholder name; Resolve reads only the indices, so the
                // names do not affect resolution.
                string defName = current.def?.defName ?? "UnknownBodyPart";
                segments.Push(defName + "[" + current.Index.ToString() + "]");
            }

            return string.Join("/", segments);
        }

        /// <summary>
        /// Only indices are used. The first segment is matched against all body parts, and each
        /// later segment only against the children of the previous match. For "Root[0]/Child[5]",
        /// the part with index 0 is found, then its child with index 5. Any malformed segment or
        /// failed lookup returns null.
        /// </summary>
        public static BodyPartRecord Resolve(Pawn pawn, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            string[] segments = path.Split('/');
            BodyPartRecord current = null;

            foreach (string segment in segments)
            {
                int startIndex = segment.LastIndexOf('[');
                int endIndex = segment.LastIndexOf(']');
                // At least one character must precede '[' and at least one must sit between the
                // brackets, so "[3]" and "A[]" both fail.
                if (startIndex <= 0 || endIndex <= startIndex + 1)
                {
                    return null;
                }

                if (!int.TryParse(segment.Substring(startIndex + 1, endIndex - startIndex - 1), out int index))
                {
                    return null;
                }

                if (current == null)
                {
                    current = pawn.RaceProps.body.AllParts.FirstOrDefault(part => part.Index == index);
                }
                else
                {
                    current = current.parts.FirstOrDefault(part => part.Index == index);
                }

                if (current == null)
                {
                    return null;
                }
            }

            return current;
        }

        /// <summary>
        /// If the path fails, the first part whose def name matches case-insensitively and whose
        /// index equals the stored index is used. Failing that, the first part with that def name
        /// in AllParts order is used. With an empty fallback name the result is Resolve's, which
        /// may be null.
        /// </summary>
        public static BodyPartRecord ResolveBestEffort(Pawn pawn, string path, string fallbackPartDefName, int fallbackPartIndex)
        {
            BodyPartRecord resolved = Resolve(pawn, path);
            if (resolved != null || string.IsNullOrWhiteSpace(fallbackPartDefName))
            {
                return resolved;
            }

            BodyPartRecord exactFallback = pawn.RaceProps.body.AllParts.FirstOrDefault(part =>
                string.Equals(part.def?.defName, fallbackPartDefName, StringComparison.OrdinalIgnoreCase)
                && (fallbackPartIndex < 0 || part.Index == fallbackPartIndex));
            if (exactFallback != null)
            {
                return exactFallback;
            }

            return pawn.RaceProps.body.AllParts.FirstOrDefault(part =>
                string.Equals(part.def?.defName, fallbackPartDefName, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal static class DryadRevivalSchedule
    {
        /// <summary>
        /// Days are clamped to at least 0.01 and the delay to at least one tick, and the sum is
        /// computed as long and capped at int.MaxValue. Example: 0.75 days is 45000 ticks, so at
        /// tick 1,000,000 the result is 1,045,000. A negative input becomes 0.01 days, which is 600
        /// ticks.
        /// </summary>
        public static int CalculateRevivalTick(int currentTick, float dormancyDays)
        {
            float clampedDays = Math.Max(0.01f, dormancyDays);
            int delayTicks = Math.Max(1, (int)Math.Round(clampedDays * GenDate.TicksPerDay));
            return (int)Math.Min(int.MaxValue, (long)currentTick + delayTicks);
        }

        /// <summary>
        /// A negative revivalTick means nothing is scheduled and is never due.
        /// </summary>
        public static bool IsRevivalDue(int currentTick, int revivalTick)
        {
            return revivalTick >= 0 && currentTick >= revivalTick;
        }
    }
}
