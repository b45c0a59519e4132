/*
 * Drives one dead pawn's revival from a heartwood gland hediff. Notify_PawnDied, a corpse hook or
 * PrimeExistingCorpse captures the faction and retained state, schedules a revival tick, adds a
 * dormancy marker and registers the pawn with DryadRevivalManager. On each call,
 * ProcessScheduledRevivalIfDue checks that the body still exists and is not desiccated. At the due
 * tick, AttemptRevival resurrects the pawn, restores its xenotype, state, faction and caravan or
 * trade group, and swaps the gland for an exhausted one. Every failed check goes through
 * CancelPendingRevival, which sets a permanent cancelled flag. DryadOffMapOriginState remembers a
 * living pawn's trade group so DryadWorldPawnState can put an unspawned revived pawn back into it.
 */
using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.AI.Group;

namespace DryadXenotypeRework
{
    /// <summary>
    /// Revival is single-use: once revivalConsumed or revivalCancelled is set, the scheduling,
    /// retention and revival paths return early; only the invalid-host check in Notify_PawnDied
    /// runs regardless.
    /// </summary>
    public sealed class HediffComp_DryadSeedRevival : HediffComp
    {
        /// <summary>
        /// -1 means no revival is scheduled; any value of 0 or more is the game tick at which
        /// revival becomes due.
        /// </summary>
        private int revivalTick = -1;
        private bool revivalConsumed;
        private bool revivalCancelled;
        /// <summary>
        /// True only around AttemptRevival's resurrection call, so OnResurrected can tell this
        /// component's own revival from an outside one.
        /// </summary>
        private bool revivalInProgress;
        /// <summary>
        /// Latched true once the player should hear about the pending revival, so a cancellation
        /// letter is still sent if the body later leaves the player's view.
        /// </summary>
        private bool notifyIfRevivalCancelled;
        private Faction revivalFaction;
        /// <summary>
        /// Separates "nothing captured" from "captured a null faction", since revivalFaction alone
        /// can legitimately be null.
        /// </summary>
        private bool revivalFactionCaptured;
        private DryadRevivalRetentionState retainedState;
        private DryadOffMapOriginState offMapOriginState;

        private HediffCompProperties_DryadSeedRevival Props
        {
            get { return (HediffCompProperties_DryadSeedRevival)props; }
        }

        public override void CompExposeData()
        {
            Scribe_Values.Look(ref revivalTick, "revivalTick", -1);
            Scribe_Values.Look(ref revivalConsumed, "revivalConsumed", false);
            Scribe_Values.Look(ref revivalCancelled, "revivalCancelled", false);
            Scribe_Values.Look(ref revivalInProgress, "revivalInProgress", false);
            Scribe_Values.Look(ref notifyIfRevivalCancelled, "notifyIfRevivalCancelled", false);
            Scribe_References.Look(ref revivalFaction, "revivalFaction");
            Scribe_Values.Look(ref revivalFactionCaptured, "revivalFactionCaptured", false);
            Scribe_Deep.Look(ref retainedState, "retainedState");
            Scribe_Deep.Look(ref offMapOriginState, "offMapOriginState");

            // Recomputed after loading; the call can only turn the saved flag on, never off.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                PrimeCancellationNotificationVisibility();
            }
        }

        public override void CompPostPostAdd(DamageInfo? dinfo)
        {
            base.CompPostPostAdd(dinfo);
            RefreshOffMapOriginSnapshot();
        }

        /// <summary>
        /// Only living, spawned pawns refresh the trade-lord snapshot, every 250 game ticks (for
        /// example at ticks 1000 and 1250), so after death the snapshot holds the last trade group
        /// the pawn was seen with.
        /// </summary>
        public override void CompPostTick(ref float severityAdjustment)
        {
            base.CompPostTick(ref severityAdjustment);
            if (Pawn == null || revivalConsumed || Find.TickManager == null)
            {
                return;
            }

            if (!Pawn.Spawned || Pawn.Dead)
            {
                return;
            }

            if (Find.TickManager.TicksGame % 250 == 0)
            {
                RefreshOffMapOriginSnapshot();
            }
        }

        public void OnPawnCorpseSpawned()
        {
            EnsureRevivalScheduled();
        }

        /// <summary>
        /// An ineligible host is cancelled and has the implant stripped even if revival was already
        /// consumed or cancelled. A non-null retainedState means this death was already handled, so
        /// a second call does nothing.
        /// </summary>
        public override void Notify_PawnDied(DamageInfo? dinfo, Hediff culprit = null)
        {
            base.Notify_PawnDied(dinfo, culprit);

            if (Pawn != null && !DryadAgeUtility.CanCarryDryadXenotype(Pawn))
            {
                CancelPendingRevival(DryadRevivalCancelReason.InvalidHost, clearRetentionState: true, removeDormancyMarkerImmediately: true);
                DryadAgeUtility.EnsureNoChildHeartwoodImplant(Pawn, notifyCancellation: false);
                return;
            }

            if (revivalConsumed || revivalCancelled || Pawn == null || retainedState != null)
            {
                return;
            }

            // Captured first so it records the faction at death; later calls in the same cycle
            // keep this value.
            CaptureRevivalFactionIfNeeded();
            retainedState = new DryadRevivalRetentionState();
            retainedState.Capture(Pawn, parent.def, Props.dormancyHediff);
            // The dormancy letter requires revivalTick >= 0, so scheduling must come before it.
            EnsureRevivalScheduled();
            TrySendDormancyLetter();
        }

        /// <summary>
        /// Unlike the other cancellations, the dormancy marker removal is queued through
        /// DryadRevivalManager rather than done here.
        /// </summary>
        public void OnPawnCorpseDestroyed()
        {
            CancelPendingRevival(DryadRevivalCancelReason.BodyDestroyed, clearRetentionState: true, removeDormancyMarkerImmediately: false);
            retainedState = null;
        }

        /// <summary>
        /// When revivalInProgress is set, the resurrection is this component's own, so it is marked
        /// consumed and retained state and trade origin are left for AttemptRevival to use.
        /// Otherwise revival stays available: trade origin, retained state and faction are cleared
        /// so the next death captures them fresh.
        /// </summary>
        public void OnResurrected()
        {
            RemoveDormancyMarker();
            revivalTick = -1;
            DryadRevivalManager.Unregister(Pawn);

            if (revivalInProgress)
            {
                revivalConsumed = true;
                revivalInProgress = false;
                return;
            }

            offMapOriginState?.ClearTradeLordOrigin();
            retainedState = null;
            revivalFaction = null;
            revivalFactionCaptured = false;
        }

        /// <summary>
        /// Brings an already-dead pawn into the same scheduled state Notify_PawnDied would, but
        /// reuses any existing retained state and sends no dormancy letter.
        /// </summary>
        public void PrimeExistingCorpse()
        {
            if (Pawn == null || !Pawn.Dead || revivalConsumed || revivalCancelled)
            {
                return;
            }

            if (retainedState == null)
            {
                CaptureRevivalFactionIfNeeded();
                retainedState = new DryadRevivalRetentionState();
                retainedState.Capture(Pawn, parent.def, Props.dormancyHediff);
            }

            PrimeCancellationNotificationVisibility();
            EnsureRevivalScheduled();
        }

        internal bool ShouldRemainRegistered
        {
            // A cancelled revival has revivalTick -1, so it also reads false here.
            get { return revivalTick >= 0 && !revivalConsumed && Pawn != null && Pawn.Dead; }
        }

        internal bool ShouldSuppressFuneralUntilResolved
        {
            // Stays true for a dead, eligible host until revival happens or is cancelled, even
            // before a tick is scheduled.
            get { return !revivalConsumed && !revivalCancelled && Pawn != null && Pawn.Dead && DryadAgeUtility.CanCarryDryadXenotype(Pawn); }
        }

        /// <summary>
        /// A missing or destroyed corpse cancels only when the pawn is not a tracked dead world
        /// pawn; such world pawns keep their schedule without a body. Desiccation cancels whatever
        /// the due time, so it is checked before IsRevivalDue.
        /// </summary>
        internal void ProcessScheduledRevivalIfDue(int currentTick)
        {
            if (revivalConsumed || revivalTick < 0 || Pawn == null || !Pawn.Dead)
            {
                return;
            }

            Corpse corpse = Pawn.Corpse;
            if (corpse == null || corpse.Destroyed)
            {
                if (!DryadWorldPawnState.IsTrackedDeadWorldPawn(Pawn))
                {
                    CancelPendingRevival(DryadRevivalCancelReason.BodyLost, clearRetentionState: true, removeDormancyMarkerImmediately: true);
                    return;
                }
            }
            else if (RotStage.Dessicated == corpse.GetRotStage())
            {
                CancelPendingRevival(DryadRevivalCancelReason.Dessicated, clearRetentionState: true, removeDormancyMarkerImmediately: true);
                return;
            }

            if (!DryadRevivalSchedule.IsRevivalDue(currentTick, revivalTick))
            {
                return;
            }

            AttemptRevival();
        }

        private void EnsureRevivalScheduled()
        {
            // revivalTick >= 0 makes scheduling idempotent: the first call fixes the due tick and
            // later calls return.
            if (revivalConsumed || revivalCancelled || revivalTick >= 0 || Pawn == null || !Pawn.Dead || Find.TickManager == null)
            {
                return;
            }

            if (!DryadAgeUtility.CanCarryDryadXenotype(Pawn))
            {
                CancelPendingRevival(DryadRevivalCancelReason.InvalidHost, clearRetentionState: true, removeDormancyMarkerImmediately: true);
                DryadAgeUtility.EnsureNoChildHeartwoodImplant(Pawn, notifyCancellation: false);
                return;
            }

            CaptureRevivalFactionIfNeeded();
            // The due tick is derived by DryadRevivalSchedule from the current game tick and
            // Props.dormancyDays.
            revivalTick = DryadRevivalSchedule.CalculateRevivalTick(Find.TickManager.TicksGame, Props.dormancyDays);
            PrimeCancellationNotificationVisibility();
            EnsureDormancyMarker();
            DryadRevivalManager.Register(Pawn);
        }

        private void AttemptRevival()
        {
            if (Pawn == null)
            {
                return;
            }

            // Eligibility is checked again here, not only at death, so a host that no longer
            // qualifies at the due tick is cancelled instead of revived.
            if (!DryadAgeUtility.CanCarryDryadXenotype(Pawn))
            {
                CancelPendingRevival(DryadRevivalCancelReason.InvalidHost, clearRetentionState: true, removeDormancyMarkerImmediately: true);
                DryadAgeUtility.EnsureNoChildHeartwoodImplant(Pawn, notifyCancellation: false);
                return;
            }

            CaptureRevivalFactionIfNeeded();
            // Restored before reading caravan and trade lord so ShouldNotifyPlayer sees the
            // captured faction; applied again after TryResurrect so the captured faction is what
            // remains afterwards.
            RestoreRevivalFaction(Pawn);

            // Caravan, trade lord and notification are all read before resurrection, so they
            // describe where the dead pawn was.
            Caravan originalCaravan = CaravanUtility.GetCaravan(Pawn);
            Lord originalTradeLord = offMapOriginState?.ResolveActiveTradeLord(Pawn);
            bool notifyPlayer = ShouldNotifyPlayer(Pawn, originalCaravan);
            // Set just before TryResurrect so OnResurrected marks the revival consumed rather than
            // clearing retained state.
            revivalInProgress = true;

            ResurrectionParams resurrectionParams = new ResurrectionParams
            {
                restoreMissingParts = true,
                removeDiedThoughts = true,
                gettingScarsChance = 0f,
                canKidnap = false,
                canTimeoutOrFlee = false,
                canSteal = false
            };

            // On failure only the in-progress flag is reset; revivalTick and registration stay as
            // they were, so the revival remains scheduled.
            if (!ResurrectionUtility.TryResurrect(Pawn, resurrectionParams))
            {
                revivalInProgress = false;
                return;
            }

            RestoreRevivalFaction(Pawn);

            // A host that still qualifies gets the target xenotype and the female adult look; one
            // that no longer qualifies goes through EnsureNoChildDryad instead.
            if (Props.targetXenotype != null && Pawn.genes != null)
            {
                if (DryadAgeUtility.CanCarryDryadXenotype(Pawn))
                {
                    Pawn.genes.SetXenotype(Props.targetXenotype);
                    DryadVisualUtility.EnsureDryadFemaleAndAdultBodyType(Pawn);
                }
                else
                {
                    DryadAgeUtility.EnsureNoChildDryad(Pawn, Props.targetXenotype);
                }
            }

            // Retained state from death is applied after the xenotype change.
            retainedState?.Restore(Pawn);

            // A pawn revived off the map is handed to PromoteResurrectedWorldPawn with the
            // caravan, trade lord and faction captured earlier.
            if (!Pawn.Spawned && Find.WorldPawns != null)
            {
                DryadWorldPawnState.PromoteResurrectedWorldPawn(
                    Pawn,
                    originalCaravan,
                    originalTradeLord,
                    offMapOriginState,
                    revivalFaction,
                    revivalFactionCaptured);
            }

            DryadReawakeningMemoryUtility.ApplyReawakeningMemories(
                Pawn,
                originalCaravan);
            // Clears every revival field so the component reads as finished;
            // ReplaceQuickenedGlandWithExhausted removes this component's own hediff from the
            // pawn.
            revivalConsumed = true;
            revivalTick = -1;
            revivalInProgress = false;
            notifyIfRevivalCancelled = false;
            RemoveDormancyMarker();
            ReplaceQuickenedGlandWithExhausted();
            retainedState = null;
            revivalFaction = null;
            revivalFactionCaptured = false;
            DryadRevivalManager.Unregister(Pawn);

            if (notifyPlayer)
            {
                TrySendReawakeningLetter();
            }
        }

        /// <summary>
        /// Runs only for living, spawned pawns; the origin state object is created on first use and
        /// then reused.
        /// </summary>
        private void RefreshOffMapOriginSnapshot()
        {
            if (Pawn == null || !Pawn.Spawned || Pawn.Dead)
            {
                return;
            }

            if (offMapOriginState == null)
            {
                offMapOriginState = new DryadOffMapOriginState();
            }

            offMapOriginState.CaptureTradeLordOrigin(Pawn);
        }

        /// <summary>
        /// Captures once per cycle; cancellation, an outside resurrection and a completed revival
        /// reset the flag so the next death captures again.
        /// </summary>
        private void CaptureRevivalFactionIfNeeded()
        {
            if (revivalFactionCaptured || Pawn == null)
            {
                return;
            }

            revivalFaction = Pawn.Faction;
            revivalFactionCaptured = true;
        }

        private void RestoreRevivalFaction(Pawn pawn)
        {
            DryadWorldPawnState.RestoreCapturedFaction(pawn, revivalFaction, revivalFactionCaptured);
        }

        /// <summary>
        /// The letter is sent before notifyIfRevivalCancelled is reset because that flag forces its
        /// delivery. notifyWasDeceased is read before revivalTick is cleared, so a pending tick
        /// counts even with no retained state. The cancelled flag then blocks every later
        /// scheduling and retention call.
        /// </summary>
        private void CancelPendingRevival(
            DryadRevivalCancelReason reason,
            bool clearRetentionState,
            bool removeDormancyMarkerImmediately = true)
        {
            Pawn funeralPawn = Pawn;
            bool notifyWasDeceased = revivalTick >= 0 || retainedState != null || Pawn?.Dead == true;
            if (!revivalConsumed && Pawn != null && notifyWasDeceased)
            {
                TrySendCancellationLetter(reason);
            }

            revivalTick = -1;
            revivalCancelled = true;
            notifyIfRevivalCancelled = false;
            if (removeDormancyMarkerImmediately)
            {
                RemoveDormancyMarker();
            }
            else
            {
                DryadRevivalManager.QueueDormancyMarkerRemoval(Pawn);
            }
            DryadRevivalManager.Unregister(Pawn);
            if (clearRetentionState)
            {
                retainedState = null;
            }

            // The captured faction is always dropped, even when retainedState is kept.
            revivalFaction = null;
            revivalFactionCaptured = false;
            if (!revivalConsumed && notifyWasDeceased)
            {
                DryadFuneralObligationUtility.NotifyRevivalNoLongerEligibleForFuneral(funeralPawn, reason);
            }
        }

        private void EnsureDormancyMarker()
        {
            if (Pawn == null || Props.dormancyHediff == null || Pawn.health.hediffSet.HasHediff(Props.dormancyHediff))
            {
                return;
            }

            Hediff hediff = HediffMaker.MakeHediff(Props.dormancyHediff, Pawn);
            Pawn.health.AddHediff(hediff);
        }

        private void RemoveDormancyMarker()
        {
            if (Pawn == null || Props.dormancyHediff == null)
            {
                return;
            }

            Hediff hediff = Pawn.health.hediffSet.GetFirstHediffOfDef(Props.dormancyHediff);
            if (hediff != null)
            {
                Pawn.health.RemoveHediff(hediff);
            }
        }

        /// <summary>
        /// The exhausted gland goes on the same part as this hediff, or on the torso if this hediff
        /// has no part, and is never added twice. Removing parent detaches this component's hediff,
        /// so nothing afterwards may rely on it being attached.
        /// </summary>
        private void ReplaceQuickenedGlandWithExhausted()
        {
            if (Pawn == null || Props.exhaustedHediff == null)
            {
                return;
            }

            BodyPartRecord part = parent.Part ?? FindTorso(Pawn);
            if (!Pawn.health.hediffSet.HasHediff(Props.exhaustedHediff))
            {
                Hediff hediff = HediffMaker.MakeHediff(Props.exhaustedHediff, Pawn, part);
                Pawn.health.AddHediff(hediff, part);
            }

            Pawn.health.RemoveHediff(parent);
        }

        private void TrySendDormancyLetter()
        {
            // Needs a scheduled tick and a pawn visible to the player; off-map deaths outside the
            // player faction and caravans get no letter.
            if (Pawn == null || revivalTick < 0 || !ShouldNotifyPlayer(Pawn, CaravanUtility.GetCaravan(Pawn)))
            {
                return;
            }

            ReceivePlayerLetter(
                "DXR_LetterLabel_DryadDormancy".Translate(),
                "DXR_LetterText_DryadDormancy".Translate(),
                GetLetterLookTarget(Pawn));
        }

        private void TrySendReawakeningLetter()
        {
            if (Pawn == null)
            {
                return;
            }

            ReceivePlayerLetter(
                "DXR_LetterLabel_DryadReawakening".Translate(),
                "DXR_LetterText_DryadReawakening".Translate(),
                GetLetterLookTarget(Pawn));
        }

        private void TrySendCancellationLetter(DryadRevivalCancelReason reason)
        {
            SendCancellationLetter(Pawn, reason, notifyIfRevivalCancelled);
        }

        private bool ShouldNotifyCancellation(Pawn pawn)
        {
            return notifyIfRevivalCancelled || ShouldNotifyPlayer(pawn, CaravanUtility.GetCaravan(pawn));
        }

        /// <summary>
        /// Static entry points for callers that hold a dead pawn but no component; they never force
        /// delivery, so the pawn must pass ShouldNotifyPlayer.
        /// </summary>
        internal static void TrySendCancellationLetterForUnanchoredPawn(Pawn pawn)
        {
            if (pawn?.Dead != true)
            {
                return;
            }

            SendCancellationLetter(pawn, DryadRevivalCancelReason.Generic, forceNotify: false);
        }

        internal static void TrySendCancellationLetterForInvalidHost(Pawn pawn)
        {
            if (pawn?.Dead != true)
            {
                return;
            }

            SendCancellationLetter(pawn, DryadRevivalCancelReason.InvalidHost, forceNotify: false);
        }

        /// <summary>
        /// forceNotify skips the visibility test; the pawn is passed as PAWN and the translated
        /// reason text as REASON.
        /// </summary>
        private static void SendCancellationLetter(Pawn pawn, DryadRevivalCancelReason reason, bool forceNotify)
        {
            if (pawn == null ||
                (!forceNotify && !ShouldNotifyPlayer(pawn, CaravanUtility.GetCaravan(pawn))))
            {
                return;
            }

            ReceivePlayerLetter(
                "DXR_LetterLabel_DryadRevivalCancelled".Translate(),
                "DXR_LetterText_DryadRevivalCancelled".Translate(
                    pawn.Named("PAWN"),
                    GetCancellationReasonKey(reason).Translate().Named("REASON")),
                GetLetterLookTarget(pawn));
        }

        /// <summary>
        /// One-way latch that can set the flag but never clears it, and only while the pawn is
        /// dead. Example: a corpse on the home map at scheduling latches true, so a later
        /// cancellation still sends a letter after the body is carried off.
        /// </summary>
        private void PrimeCancellationNotificationVisibility()
        {
            if (notifyIfRevivalCancelled || Pawn?.Dead != true)
            {
                return;
            }

            notifyIfRevivalCancelled = ShouldNotifyPlayer(Pawn, CaravanUtility.GetCaravan(Pawn));
        }

        /// <summary>
        /// BodyDestroyed, BodyLost, Dessicated and InvalidHost have their own keys; Generic and any
        /// other value fall back to the generic key.
        /// </summary>
        private static string GetCancellationReasonKey(DryadRevivalCancelReason reason)
        {
            switch (reason)
            {
                case DryadRevivalCancelReason.BodyDestroyed:
                    return "DXR_LetterText_DryadRevivalCancelled_BodyDestroyed";
                case DryadRevivalCancelReason.BodyLost:
                    return "DXR_LetterText_DryadRevivalCancelled_BodyLost";
                case DryadRevivalCancelReason.Dessicated:
                    return "DXR_LetterText_DryadRevivalCancelled_Dessicated";
                case DryadRevivalCancelReason.InvalidHost:
                    return "DXR_LetterText_DryadRevivalCancelled_InvalidHost";
                default:
                    return "DXR_LetterText_DryadRevivalCancelled_Generic";
            }
        }

        /// <summary>
        /// Visible when the pawn is in the player faction, its caravan belongs to the player, or
        /// the map holding the pawn or its corpse is a player home; with no map it returns false.
        /// </summary>
        private static bool ShouldNotifyPlayer(Pawn pawn, Caravan originalCaravan)
        {
            if (pawn.Faction == Faction.OfPlayer)
            {
                return true;
            }

            if (originalCaravan?.Faction == Faction.OfPlayer)
            {
                return true;
            }

            Map map = pawn.MapHeld ?? pawn.Corpse?.MapHeld;
            if (map == null)
            {
                return false;
            }

            return map.IsPlayerHome;
        }

        /// <summary>
        /// Points at the corpse while it still exists, otherwise at the pawn.
        /// </summary>
        private static LookTargets GetLetterLookTarget(Pawn pawn)
        {
            Corpse corpse = pawn.Corpse;
            if (corpse != null && !corpse.Destroyed)
            {
                return new LookTargets(corpse);
            }

            return new LookTargets(pawn);
        }

        /// <summary>
        /// Returns the first body part whose def is Torso, or null when there is none; the
        /// exhausted gland is then added without a part.
        /// </summary>
        private static BodyPartRecord FindTorso(Pawn pawn)
        {
            List<BodyPartRecord> allParts = pawn.RaceProps?.body?.AllParts;
            if (allParts == null)
            {
                return null;
            }

            for (int i = 0; i < allParts.Count; i++)
            {
                if (allParts[i].def == BodyPartDefOf.Torso)
                {
                    return allParts[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Every letter is a NeutralEvent; with no letter stack, nothing is sent.
        /// </summary>
        private static void ReceivePlayerLetter(
            TaggedString label,
            TaggedString text,
            LookTargets lookTargets)
        {
            if (Find.LetterStack == null)
            {
                return;
            }

            Find.LetterStack.ReceiveLetter(label, text, LetterDefOf.NeutralEvent, lookTargets);
        }
    }

    /// <summary>
    /// Snapshot of the trade group a living pawn belonged to, with its map and the cell the pawn
    /// stood on, saved with the component.
    /// </summary>
    internal sealed class DryadOffMapOriginState : IExposable
    {
        private Lord tradeLord;
        private Map tradeMap;
        /// <summary>
        /// IntVec3.Invalid means no cell is recorded.
        /// </summary>
        private IntVec3 tradeRejoinCell = IntVec3.Invalid;

        public void ExposeData()
        {
            Scribe_References.Look(ref tradeLord, "tradeLord");
            Scribe_References.Look(ref tradeMap, "tradeMap");
            Scribe_Values.Look(ref tradeRejoinCell, "tradeRejoinCell", IntVec3.Invalid);
        }

        /// <summary>
        /// No lord manager clears the snapshot. Being outside a trade lord clears it only while
        /// spawned, so an unspawned pawn keeps the last trade group it was seen with.
        /// </summary>
        public void CaptureTradeLordOrigin(Pawn pawn)
        {
            LordManager lordManager = pawn.MapHeld?.lordManager;
            if (lordManager == null)
            {
                ClearTradeLordOrigin();
                return;
            }

            Lord lord = lordManager.LordOf(pawn);
            if (!(lord?.LordJob is LordJob_TradeWithColony))
            {
                if (pawn.Spawned)
                {
                    ClearTradeLordOrigin();
                }
                return;
            }

            tradeLord = lord;
            tradeMap = pawn.MapHeld;
            tradeRejoinCell = pawn.Position;
        }

        /// <summary>
        /// Returns the stored lord only while it is on the recorded map and still trading, and its
        /// faction matches the pawn's when both are known; otherwise it returns null without
        /// clearing anything.
        /// </summary>
        public Lord ResolveActiveTradeLord(Pawn pawn)
        {
            if (tradeLord == null || tradeMap == null)
            {
                return null;
            }

            if (tradeLord.Map != tradeMap || !(tradeLord.LordJob is LordJob_TradeWithColony))
            {
                return null;
            }

            if (pawn.Faction != null && tradeLord.faction != null && pawn.Faction != tradeLord.faction)
            {
                return null;
            }

            return tradeLord;
        }

        public Map TradeMap
        {
            get { return tradeMap; }
        }

        public IntVec3 TradeRejoinCell
        {
            get { return tradeRejoinCell; }
        }

        public void ClearTradeLordOrigin()
        {
            tradeLord = null;
            tradeMap = null;
            tradeRejoinCell = IntVec3.Invalid;
        }
    }

    /// <summary>
    /// Appearance helpers; each Ensure method returns true only when it changed something and marks
    /// render graphics dirty when it does.
    /// </summary>
    internal static class DryadVisualUtility
    {
        internal static bool IsDryadXenotype(XenotypeDef xenotype)
        {
            // Matches by defName string, so a null xenotype or any other def reads false.
            return xenotype?.defName == "DXR_Dryad";
        }

        internal static bool IsDryadPawn(Pawn pawn)
        {
            return IsDryadXenotype(pawn?.genes?.Xenotype);
        }

        internal static bool EnsureDryadFemale(Pawn pawn)
        {
            if (pawn == null || pawn.gender == Gender.Female || pawn.RaceProps?.hasGenders != true)
            {
                return false;
            }

            pawn.gender = Gender.Female;
            pawn.Drawer?.renderer?.SetAllGraphicsDirty();
            return true;
        }

        internal static bool EnsureDryadFemaleAndAdultBodyType(Pawn pawn)
        {
            // Gender is computed first into a local so the body-type call always runs; with the
            // order reversed, a gender change would short-circuit past it.
            bool genderChanged = EnsureDryadFemale(pawn);
            return EnsureAdultDryadBodyType(pawn) || genderChanged;
        }

        internal static bool EnsureAdultDryadBodyType(Pawn pawn)
        {
            // Only adults get the female body type; children and babies are left unchanged.
            if (pawn?.story == null || pawn.DevelopmentalStage != DevelopmentalStage.Adult)
            {
                return false;
            }

            BodyTypeDef targetBodyType = BodyTypeDefOf.Female;
            if (targetBodyType == null || pawn.story.bodyType == targetBodyType)
            {
                return false;
            }

            pawn.story.bodyType = targetBodyType;
            pawn.Drawer?.renderer?.SetAllGraphicsDirty();
            return true;
        }
    }

    internal static class DryadWorldPawnState
    {
        internal static bool IsTrackedDeadWorldPawn(Pawn pawn)
        {
            WorldPawns worldPawns = Find.WorldPawns;
            return pawn != null && pawn.Dead && !pawn.Spawned && worldPawns != null && worldPawns.Contains(pawn);
        }

        /// <summary>
        /// A false factionCaptured means nothing was captured, so nothing changes; a captured
        /// null faction is applied as null. Spawned pawns go through SetFaction, unspawned ones
        /// through SetFactionDirect.
        /// </summary>
        internal static void RestoreCapturedFaction(Pawn pawn, Faction capturedFaction, bool factionCaptured)
        {
            if (pawn == null || !factionCaptured || pawn.Faction == capturedFaction)
            {
                return;
            }

            if (pawn.Spawned)
            {
                pawn.SetFaction(capturedFaction);
                return;
            }

            pawn.SetFactionDirect(capturedFaction);
        }

        /// <summary>
        /// First tries rejoining the trade group on its map. Otherwise it re-registers the pawn as
        /// a kept-forever world pawn and adds it back to its caravan if that caravan still exists
        /// and lacks it. The faction is reapplied after each step that can move the pawn.
        /// </summary>
        internal static void PromoteResurrectedWorldPawn(
            Pawn pawn,
            Caravan originalCaravan = null,
            Lord originalTradeLord = null,
            DryadOffMapOriginState originState = null,
            Faction capturedFaction = null,
            bool factionCaptured = false)
        {
            WorldPawns worldPawns = Find.WorldPawns;
            if (pawn == null || worldPawns == null)
            {
                return;
            }

            RestoreCapturedFaction(pawn, capturedFaction, factionCaptured);
            if (TryRestoreToTradeLord(pawn, originalTradeLord, originState))
            {
                if (worldPawns.Contains(pawn))
                {
                    worldPawns.RemovePawn(pawn);
                }
                return;
            }

            // Removed first so PassToWorld adds it again with the KeepForever discard mode.
            if (worldPawns.Contains(pawn))
            {
                worldPawns.RemovePawn(pawn);
            }

            worldPawns.PassToWorld(pawn, PawnDiscardDecideMode.KeepForever);
            RestoreCapturedFaction(pawn, capturedFaction, factionCaptured);
            if (originalCaravan == null || originalCaravan.ContainsPawn(pawn))
            {
                return;
            }

            // A caravan no longer in the world object list is skipped.
            if (Find.WorldObjects?.Caravans?.Contains(originalCaravan) == true)
            {
                originalCaravan.AddPawn(pawn, false);
                RestoreCapturedFaction(pawn, capturedFaction, factionCaptured);
            }
        }

        /// <summary>
        /// Spawns the pawn on the trade map only if it is unspawned, the lord is still a trade job
        /// on a loaded map, the factions agree when both are known, and the lord accepts it; the
        /// snapshot is then cleared so it is not reused.
        /// </summary>
        private static bool TryRestoreToTradeLord(Pawn pawn, Lord originalTradeLord, DryadOffMapOriginState originState)
        {
            if (pawn.Spawned || originalTradeLord == null || !(originalTradeLord.LordJob is LordJob_TradeWithColony))
            {
                return false;
            }

            // Falls back to the recorded trade map if the lord reports no map.
            Map map = originalTradeLord.Map ?? originState?.TradeMap;
            if (map == null || !Find.Maps.Contains(map))
            {
                return false;
            }

            if (originalTradeLord.faction != null && pawn.Faction != null && originalTradeLord.faction != pawn.Faction)
            {
                return false;
            }

            if (!originalTradeLord.CanAddPawn(pawn))
            {
                return false;
            }

            IntVec3 rejoinCell = FindTradeLordRejoinCell(map, originState?.TradeRejoinCell ?? IntVec3.Invalid);
            GenSpawn.Spawn(pawn, rejoinCell, map, Rot4.South, WipeMode.Vanish, false, false);
            originalTradeLord.AddPawn(pawn);
            originState?.ClearTradeLordOrigin();
            return true;
        }

        /// <summary>
        /// Prefers the recorded cell if it is valid, in bounds and walkable; otherwise picks a
        /// random walkable cell within 8 cells of the map center, and then a close-walkable cell
        /// near the center.
        /// </summary>
        private static IntVec3 FindTradeLordRejoinCell(Map map, IntVec3 preferredCell)
        {
            if (preferredCell.IsValid && preferredCell.InBounds(map) && preferredCell.Walkable(map))
            {
                return preferredCell;
            }

            IntVec3 cell;
            if (CellFinder.TryFindRandomCellNear(
                map.Center,
                map,
                8,
                candidate => candidate.Walkable(map),
                out cell))
            {
                return cell;
            }

            return CellFinder.RandomClosewalkCellNear(map.Center, map, 8);
        }
    }
}
