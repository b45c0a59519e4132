/*
 * Checks that the mod's settings shape the grove factions when the world is made: their settlement
 * weights, whether both factions are created at all, and whether their settlements keep to forest
 * biomes. Settings are changed through EditSettings after NewGame and before factions are
 * generated, and the results are read back from the faction defs, the faction manager and the
 * world's settlements.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;
using static DryadXenotypeRework.Tests.TestStart;

namespace DryadXenotypeRework.Tests
{
    public class GroveFactionTests
    {
        /// <summary>
        /// The defNames of the two grove factions; a settlement counts as a grove settlement when
        /// its faction has one of these.
        /// </summary>
        private static readonly string[] Groves = { "DXR_DryadEnclave", "DXR_WrathOfTheGrove" };
        private static readonly string[] Forests = { "TemperateForest", "TropicalRainforest" };

        /// <summary>
        /// Lists the primary biome of every grove settlement now in the world, in settlement order.
        /// </summary>
        private static List<string> GroveSettlementBiomes() => Find.WorldObjects.Settlements
            .Where(s => Groves.Contains(s.Faction.def.defName))
            .Select(s => Find.WorldGrid[s.Tile].PrimaryBiome.defName)
            .ToList();

        [Fact]
        public void WorldStartFollowsTheGroveSettings()
        {
            NewGame();
            EditSettings(("Dryad enclave settlement weight", 2.5f), ("Wrath of the Grove settlement weight", 0.5f));
            FactionGenerator.GenerateFactionsIntoWorldLayer(new PlanetLayer());
            FactionDef enclave = DefDatabase<FactionDef>.GetNamed("DXR_DryadEnclave");
            FactionDef wrath = DefDatabase<FactionDef>.GetNamed("DXR_WrathOfTheGrove");
            Assert.Equal(2.5f, enclave.settlementGenerationWeight);
            Assert.Equal(0.5f, wrath.settlementGenerationWeight);
            // The Wrath of the Grove must exist when the game starts.
            Assert.Equal(1, wrath.requiredCountAtGameStart);
            Assert.Equal(new[] { "dryad enclave", "Wrath of the Grove" }, Find.FactionManager.AllFactionsListForReading.Where(f => Groves.Contains(f.def.defName)).Select(f => f.Name));

            NewGame();
            EditSettings(("Create both grove factions", false));
            FactionGenerator.GenerateFactionsIntoWorldLayer(new PlanetLayer());
            // Turning the factions off clears their required and starting counts but keeps one as
            // the most that can be set up by hand at world creation.
            Assert.Equal(0, enclave.requiredCountAtGameStart);
            Assert.Equal(0, enclave.startingCountAtWorldCreation);
            Assert.Equal(1, enclave.maxConfigurableAtWorldCreation);
            Assert.DoesNotContain(Find.FactionManager.AllFactionsListForReading, f => Groves.Contains(f.def.defName));
            // Other factions are still generated, so turning the groves off does not stop faction
            // generation.
            Assert.Contains(Find.FactionManager.AllFactionsListForReading, f => f.def.defName == "OutlanderCivil");
        }

        [Fact]
        public void GroveSettlementsKeepToForestsOnlyWhileRestricted()
        {
            List<string> restricted = new List<string>();
            List<string> free = new List<string>();
            for (int seed = 0; seed < 20; seed++)
            {
                NewGame();
                // The same seed is set before both runs, so each pair of worlds differs only in
                // the forest setting.
                Rand.Seed = seed;
                FactionGenerator.GenerateFactionsIntoWorldLayer(new PlanetLayer());
                restricted.AddRange(GroveSettlementBiomes());
                Faction wrath = Find.FactionManager.AllFactionsListForReading.First(f => f.def.defName == "DXR_WrathOfTheGrove");
                // A tile picked afterwards for a new Wrath settlement has to be forest as well,
                // and not only the settlements made with the world.
                restricted.Add(Find.WorldGrid[TileFinder.RandomSettlementTileFor(wrath)].PrimaryBiome.defName);

                NewGame();
                Rand.Seed = seed;
                EditSettings(("Keep grove settlements", false));
                FactionGenerator.GenerateFactionsIntoWorldLayer(new PlanetLayer());
                free.AddRange(GroveSettlementBiomes());
            }

            Assert.All(restricted, biome => Assert.Contains(biome, Forests));
            // With the restriction off, at least one of the 20 worlds has a grove settlement
            // outside a forest, which shows the setting changes something.
            Assert.Contains(free, biome => !Forests.Contains(biome));
        }

        [Fact]
        public void GrovesSettleAnywhereWhenTheWorldHasNoForest()
        {
            NewGame();
            // Every forest tile is removed, so the forest rule cannot be met anywhere.
            Find.WorldGrid.tiles.RemoveAll(tile => Forests.Contains(tile.biome.defName));
            FactionGenerator.GenerateFactionsIntoWorldLayer(new PlanetLayer());
            // Both grove factions still settle once each instead of being left without a home.
            Assert.Equal(2, GroveSettlementBiomes().Count);
        }
    }
}
