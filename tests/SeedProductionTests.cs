/*
 * Checks the timed dropping of dryad seeds, how a dryad with no room to drop one tries again, that
 * the timer is saved, and what using a seed does. TicksUntilFirstSeed drives the game one tick at
 * a time and measures the wait, so the tests check timing in ticks and compare it against windows
 * measured in days. Seeds appear next to the dryad; a baseliner spawned alongside must produce
 * none.
 */
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;
using static DryadXenotypeRework.Tests.TestStart;

namespace DryadXenotypeRework.Tests
{
    public class SeedProductionTests
    {
        private static ThingDef SeedDef => DryadXenotypeReworkDefOf.DXR_DryadSeed;

        /// <summary>
        /// Ticks the game until a seed exists anywhere on the first map or limit ticks have passed,
        /// and returns the ticks used; a result equal to limit means no seed appeared.
        /// </summary>
        private static int TicksUntilFirstSeed(int limit)
        {
            int start = Find.TickManager.TicksGame;
            while (!Find.Maps[0].things.Any(t => t.def == SeedDef) && Find.TickManager.TicksGame - start < limit)
            {
                Find.TickManager.DoSingleTick();
            }
            return Find.TickManager.TicksGame - start;
        }

        [Fact]
        public void DryadsDropSeedsAtTheConfiguredInterval()
        {
            Map map = NewGame();
            Spawn(MakePawn(null), map, 30);
            Spawn(MakePawn(Dryad), map, 10);
            int defaultTicks = TicksUntilFirstSeed(17 * GenDate.TicksPerDay);
            // The default wait falls between 14 and 16 days, a window around 15 days.
            Assert.InRange(defaultTicks, 14 * GenDate.TicksPerDay, 16 * GenDate.TicksPerDay);
            // Single also shows that the baseliner at x = 30 dropped nothing.
            Thing seed = map.things.Single(t => t.def == SeedDef);
            Assert.Equal(new IntVec3(10, 0, 20), seed.Position);

            map = NewGame();
            EditSettings(("Days between dryad seeds", 2));
            Spawn(MakePawn(Dryad), map, 10);
            // With the interval set to 2 days, the first seed comes between 1 and 3 days, so the
            // setting scales the timer.
            Assert.InRange(TicksUntilFirstSeed(4 * GenDate.TicksPerDay), 1 * GenDate.TicksPerDay, 3 * GenDate.TicksPerDay);
        }

        [Fact]
        public void CrowdedDryadRetriesUntilThereIsRoom()
        {
            Map map = NewGame();
            EditSettings(("Days between dryad seeds", 1));
            Pawn dryad = Spawn(MakePawn(Dryad), map, 10);
            // Every cell within radius 3 of the dryad, her own cell included, gets an item, which
            // leaves no free cell for a seed.
            foreach (IntVec3 cell in GenRadial.RadialCellsAround(dryad.Position, 3f, true))
            {
                GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Neutroamine")), cell, map);
            }

            Tick(2 * GenDate.TicksPerDay);
            Assert.DoesNotContain(map.things, t => t.def == SeedDef);
            // Freeing one cell gives the seed exactly one place to go.
            map.things.First(t => t.Position == new IntVec3(12, 0, 21)).DeSpawn();
            // A seed within 250 ticks shows that the dryad retries soon after a failed drop
            // instead of waiting a full interval.
            Assert.InRange(TicksUntilFirstSeed(400), 1, 250);
            Assert.Equal(new IntVec3(12, 0, 21), map.things.Single(t => t.def == SeedDef).Position);
        }

        [Fact]
        public void SeedTimerIsSaved()
        {
            int[] results = new int[2];
            for (int run = 0; run < 2; run++)
            {
                Map map = NewGame();
                EditSettings(("Days between dryad seeds", 20));
                Spawn(MakePawn(Dryad), map, 10);
                Tick(GenDate.TicksPerDay);
                if (run == 1)
                {
                    string save = Path.GetTempFileName();
                    GameDataSaveLoader.SaveGame(save);
                    GameDataSaveLoader.LoadGame(save);
                    // After loading, the random seed is set to a fixed value, so a timer rolled
                    // again at load would probably give a different wait from the run that was not
                    // saved.
                    Rand.Seed = 99;
                }
                results[run] = TicksUntilFirstSeed(22 * GenDate.TicksPerDay);
            }

            // Equal waits show that the time already spent on the timer survived the save.
            Assert.Equal(results[0], results[1]);
        }

        [Fact]
        public void UsingASeedQuickensADormantGland()
        {
            Map map = NewGame();
            HediffDef dormant = DryadXenotypeReworkDefOf.DXR_DormantHeartwoodGland;
            HediffDef quickened = DryadXenotypeReworkDefOf.DXR_DryadSeedImplant;
            // Spawns a seed, has the pawn use it, and requires that the seed is used up every
            // time, even when nothing else happens.
            Pawn Use(Pawn pawn)
            {
                ThingWithComps seed = (ThingWithComps)GenSpawn.Spawn(ThingMaker.MakeThing(SeedDef), new IntVec3(1, 0, 1), map);
                seed.GetComp<CompUsable>().UsedBy(pawn);
                Assert.True(seed.Destroyed);
                return pawn;
            }

            Pawn adult = Spawn(MakePawn(null), map, 10);
            BodyPartRecord heart = Part(adult, "Heart");
            AddHediff(adult, dormant, heart);
            Use(adult);
            Assert.Equal(new[] { quickened }, adult.health.hediffSet.hediffs.Select(h => h.def));
            // The quickened implant stays on the heart, where the dormant gland had been.
            Assert.Same(heart, adult.health.hediffSet.hediffs[0].Part);
            Assert.Equal($"{adult.LabelShort}'s heartwood gland has quickened.", Messages.Received.Single().text);
            Assert.Same(MessageTypeDefOf.PositiveEvent, Messages.Received.Single().def);

            Pawn child = Spawn(MakePawn(null, age: 15f), map, 12);
            AddHediff(child, dormant);
            Pawn noGland = Spawn(MakePawn(null), map, 14);
            Pawn both = Spawn(MakePawn(null), map, 16);
            AddHediff(both, quickened);
            AddHediff(both, dormant);
            Use(child);
            Use(noGland);
            Use(both);
            // A child of 15 keeps the dormant gland, a pawn with no gland gains nothing, and a
            // pawn that already has the implant just loses the dormant one.
            Assert.Equal(new[] { dormant }, child.health.hediffSet.hediffs.Select(h => h.def));
            Assert.Empty(noGland.health.hediffSet.hediffs);
            Assert.Equal(new[] { quickened }, both.health.hediffSet.hediffs.Select(h => h.def));
            // Only the adult's quickening gave a message; the other three uses gave none.
            Assert.Single(Messages.Received);
        }
    }
}
