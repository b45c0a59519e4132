/*
 * The seed anchor contract that DryadRevivalManager and the patches look for among a dead pawn's
 * hediffs, and the hediff class the seed hediff defs use to fulfil it. The hediff hands every
 * member and the host's corpse and resurrection notifications to its HediffComp_DryadSeedRevival.
 * Also holds the revival's cancellation reasons and the retained-hediff buckets.
 */
using Verse;

namespace DryadXenotypeRework
{
    internal interface IDryadSeedAnchor
    {
        bool ShouldRemainRegistered { get; }
        bool ShouldSuppressFuneralUntilResolved { get; }
        void ProcessScheduledRevivalIfDue(int currentTick);
        void PrimeExistingCorpse();
    }

    public class Hediff_DryadSeedAnchor : HediffWithComps, IDryadSeedAnchor
    {
        private HediffComp_DryadSeedRevival RevivalComp
        {
            get { return TryGetComp<HediffComp_DryadSeedRevival>(); }
        }

        bool IDryadSeedAnchor.ShouldRemainRegistered
        {
            get { return RevivalComp?.ShouldRemainRegistered == true; }
        }

        bool IDryadSeedAnchor.ShouldSuppressFuneralUntilResolved
        {
            get { return RevivalComp?.ShouldSuppressFuneralUntilResolved == true; }
        }

        void IDryadSeedAnchor.ProcessScheduledRevivalIfDue(int currentTick)
        {
            RevivalComp?.ProcessScheduledRevivalIfDue(currentTick);
        }

        void IDryadSeedAnchor.PrimeExistingCorpse()
        {
            RevivalComp?.PrimeExistingCorpse();
        }

        public override void Notify_PawnCorpseSpawned()
        {
            base.Notify_PawnCorpseSpawned();
            RevivalComp?.OnPawnCorpseSpawned();
        }

        public override void Notify_PawnCorpseDestroyed()
        {
            base.Notify_PawnCorpseDestroyed();
            RevivalComp?.OnPawnCorpseDestroyed();
        }

        public override void Notify_Resurrected()
        {
            base.Notify_Resurrected();
            RevivalComp?.OnResurrected();
        }
    }

    public enum DryadRevivalCancelReason
    {
        Generic,
        BodyDestroyed,
        BodyLost,
        Dessicated,
        InvalidHost
    }

    public enum DryadRetainedHediffBucket
    {
        Implant,
        MissingPart,
        PermanentInjury,
        Condition
    }

    /// <summary>
    /// Exhausted glands leave an ineligible host through this helper, the one path that removes
    /// them during invalid-host cleanup.
    /// </summary>
    internal static class ExhaustedHeartwoodGlandRemovalPatch
    {
        internal static void RemoveForInvalidHostCleanup(Pawn pawn, Hediff hediff)
        {
            pawn.health.RemoveHediff(hediff);
        }
    }
}
