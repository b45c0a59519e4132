/*
 * Starts the two parts that had no caller: the gene that carries DryadSeedProductionExtension
 * produces its seed once per configured interval, and using a dryad seed quickens the user's
 * dormant heartwood gland.
 */
using RimWorld;
using Verse;

namespace DryadXenotypeRework
{
    /// <summary>
    /// Holds its own countdown, drawn from the extension's configured interval, and drops one seed
    /// next to the pawn each time it runs out.
    /// </summary>
    public class Gene_DryadSeedProduction : Gene
    {
        /// <summary>
        /// -1 means no countdown yet; it is saved with the gene, so a loaded game keeps counting
        /// where it stopped.
        /// </summary>
        private int ticksUntilSeed = -1;

        private DryadSeedProductionExtension Extension => def.GetModExtension<DryadSeedProductionExtension>();

        public override void Tick()
        {
            base.Tick();
            DryadSeedProductionExtension extension = Extension;
            // While the pawn is unspawned or dead the countdown holds its value.
            if (extension?.thingDef == null || pawn == null || !pawn.Spawned || pawn.Dead)
            {
                return;
            }

            if (ticksUntilSeed < 0)
            {
                ticksUntilSeed = extension.GetConfiguredSpawnIntervalTicks().RandomInRange;
            }

            // Counts down before testing: a roll of 3 gives 2, 1, then 0, so the seed comes on the
            // third counting tick.
            if (--ticksUntilSeed > 0)
            {
                return;
            }

            Thing seed = ThingMaker.MakeThing(extension.thingDef);
            // If no nearby cell takes the seed, the next attempt comes after retryIntervalTicks
            // instead of a full interval.
            ticksUntilSeed = GenPlace.TryPlaceThing(seed, pawn.Position, pawn.Map, ThingPlaceMode.Near)
                ? extension.GetConfiguredSpawnIntervalTicks().RandomInRange
                : extension.retryIntervalTicks;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref ticksUntilSeed, "ticksUntilSeed", -1);
        }
    }

    public class CompUseEffect_QuickenHeartwoodGland : CompUseEffect
    {
        public override void DoEffect(Pawn usedBy)
        {
            DryadHeartwoodQuickeningUtility.TryQuickenDormantGland(
                usedBy,
                DryadXenotypeReworkDefOf.DXR_DormantHeartwoodGland,
                DryadXenotypeReworkDefOf.DXR_DryadSeedImplant);
        }
    }
}
