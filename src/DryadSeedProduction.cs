/*
 * Defines XML-configurable data for seed spawning and for the revival hediff comp. The seed
 * extension picks its spawn interval from mod settings, and the comp properties bind
 * HediffComp_DryadSeedRevival as the comp class.
 */
using System;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;

namespace DryadXenotypeRework
{
    public sealed class DryadSeedProductionExtension : DefModExtension
    {
        public ThingDef thingDef;
        /// <summary>
        /// The default range is 14 to 16 days.
        /// </summary>
        public IntRange spawnIntervalTicks = new IntRange(840000, 960000);
        public int retryIntervalTicks = 250;

        /// <summary>
        /// A setting of 15 returns the XML range unchanged. Any other value gives one day either
        /// side, with the lower bound at least 1 and the upper bound at most 60. Example: a setting
        /// of 1 gives 1 to 2 days (60000 to 120000 ticks).
        /// </summary>
        public IntRange GetConfiguredSpawnIntervalTicks()
        {
            int configuredDays = DryadXenotypeReworkMod.Settings.seedIntervalDays;
            if (configuredDays == 15)
            {
                return spawnIntervalTicks;
            }

            int lowerBound = Math.Max(1, configuredDays - 1);
            int upperBound = Math.Min(60, configuredDays + 1);
            return new IntRange(lowerBound * GenDate.TicksPerDay, upperBound * GenDate.TicksPerDay);
        }
    }

    public sealed class HediffCompProperties_DryadSeedRevival : HediffCompProperties
    {
        public HediffDef dormancyHediff;
        public XenotypeDef targetXenotype;
        public HediffDef exhaustedHediff;
        /// <summary>
        /// Fractional days, such as the default 0.75.
        /// </summary>
        public float dormancyDays = 0.75f;

        public HediffCompProperties_DryadSeedRevival()
        {
            compClass = typeof(HediffComp_DryadSeedRevival);
        }
    }
}
