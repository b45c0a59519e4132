/*
 * Tunes the two grove factions from mod settings and keeps their settlements on themed biomes. The
 * settlement weight and start counts are written straight into the faction defs, once after all
 * defs load and again just before world factions are generated, so a settings change reaches the
 * next world. For settlement placement, prefixes on both overloads of the settlement tile finder
 * wrap the caller's tile validator with a biome check read from a def extension. The restriction
 * switch is read when each tile is tested, not when the validator is attached.
 */
using Verse;
using RimWorld;
using RimWorld.Planet;
using System.Collections.Generic;
using HarmonyLib;

namespace DryadXenotypeRework
{
    public sealed class DryadGroveBiomeExtension : DefModExtension
    {
        /// <summary>
        /// Biomes that a faction's settlements may use; null or empty means any biome.
        /// </summary>
        public List<BiomeDef> allowedSettlementBiomes;
    }

    internal static class DryadGroveFactionUtility
    {
        private const string FriendlyFactionDefName = "DXR_DryadEnclave";
        private const string HostileFactionDefName = "DXR_WrathOfTheGrove";

        public static void ApplyRaritySettings()
        {
            // A faction def missing from the database is skipped by the private overload.
            ApplyRaritySettings(GetGroveFactionDef(FriendlyFactionDefName), DryadXenotypeReworkMod.Settings.friendlyGroveSettlementWeight);
            ApplyRaritySettings(GetGroveFactionDef(HostileFactionDefName), DryadXenotypeReworkMod.Settings.hostileGroveSettlementWeight);
        }

        public static bool AllowsSettlementTile(Faction faction, PlanetTile tile)
        {
            // A tile passes when the faction or its def is null, the restriction setting is off,
            // or the def lists no biomes; otherwise only a listed primary biome passes.
            FactionDef def = faction?.def;
            if (def == null || !DryadXenotypeReworkMod.Settings.restrictGroveSettlementsToThemedBiomes)
            {
                return true;
            }

            List<BiomeDef> allowedBiomes = def.GetModExtension<DryadGroveBiomeExtension>()?.allowedSettlementBiomes;
            if (allowedBiomes == null || allowedBiomes.Count == 0)
            {
                return true;
            }

            BiomeDef biome = Find.WorldGrid[tile].PrimaryBiome;
            return biome != null && allowedBiomes.Contains(biome);
        }

        public static bool HasAnyAllowedSettlementBiome(FactionDef factionDef)
        {
            List<BiomeDef> allowedBiomes = factionDef.GetModExtension<DryadGroveBiomeExtension>()?.allowedSettlementBiomes;
            // Also returns true when there is no world grid yet, so nothing can be checked.
            if (allowedBiomes == null || allowedBiomes.Count == 0 || Find.WorldGrid == null)
            {
                return true;
            }

            // Scans every world tile until one has a listed primary biome, so a biome list that
            // matches nowhere on this world returns false and the faction is left unrestricted.
            for (int i = 0; i < Find.WorldGrid.TilesCount; i++)
            {
                BiomeDef biome = Find.WorldGrid[i].PrimaryBiome;
                if (biome != null && allowedBiomes.Contains(biome))
                {
                    return true;
                }
            }

            return false;
        }

        private static void ApplyRaritySettings(FactionDef factionDef, float settlementGenerationWeight)
        {
            if (factionDef == null)
            {
                return;
            }

            factionDef.settlementGenerationWeight = settlementGenerationWeight;
            // With the setting on, each grove faction is both required and created once at world
            // start; with it off, neither happens; at most one can be configured either way.
            int requiredAtStart = DryadXenotypeReworkMod.Settings.requireGroveFactionsAtWorldStart ? 1 : 0;
            factionDef.requiredCountAtGameStart = requiredAtStart;
            factionDef.startingCountAtWorldCreation = requiredAtStart;
            factionDef.maxConfigurableAtWorldCreation = 1;
        }

        private static FactionDef GetGroveFactionDef(string defName)
        {
            return DefDatabase<FactionDef>.GetNamedSilentFail(defName);
        }
    }

    [HarmonyPatch(typeof(PlayDataLoader), nameof(PlayDataLoader.LoadAllPlayData))]
    internal static class DryadGroveFactionPlayDataPatch
    {
        [HarmonyPostfix]
        private static void ApplySettingsAfterDefsLoad()
        {
            DryadGroveFactionUtility.ApplyRaritySettings();
        }
    }

    [HarmonyPatch(typeof(FactionGenerator), nameof(FactionGenerator.GenerateFactionsIntoWorldLayer))]
    internal static class DryadGroveFactionGenerationPatch
    {
        [HarmonyPrefix]
        private static void ApplySettingsBeforeWorldFactionGeneration()
        {
            DryadGroveFactionUtility.ApplyRaritySettings();
        }
    }

    [HarmonyPatch(
        typeof(TileFinder),
        nameof(TileFinder.RandomSettlementTileFor),
        new[] { typeof(Faction), typeof(bool), typeof(System.Predicate<PlanetTile>) })]
    internal static class DryadGroveFactionSettlementTilePatch
    {
        [HarmonyPrefix]
        private static void RestrictGroveSettlementBiome(Faction faction, ref System.Predicate<PlanetTile> extraValidator)
        {
            AddGroveBiomeValidator(faction, ref extraValidator);
        }

        // Leaves the validator alone for factions without the extension or whose biomes exist
        // nowhere on the world.
        internal static void AddGroveBiomeValidator(Faction faction, ref System.Predicate<PlanetTile> extraValidator)
        {
            FactionDef factionDef = faction?.def;
            if (factionDef == null
                || factionDef.GetModExtension<DryadGroveBiomeExtension>() == null
                || !DryadGroveFactionUtility.HasAnyAllowedSettlementBiome(factionDef))
            {
                return;
            }

            // Captures the old validator so the new one chains it: a null old validator counts as
            // passing, and a tile the old one rejects fails before the biome test runs.
            System.Predicate<PlanetTile> previousValidator = extraValidator;
            extraValidator = tile =>
                (previousValidator?.Invoke(tile) ?? true)
                && DryadGroveFactionUtility.AllowsSettlementTile(faction, tile);
        }
    }

    [HarmonyPatch(
        typeof(TileFinder),
        nameof(TileFinder.RandomSettlementTileFor),
        new[] { typeof(PlanetLayer), typeof(Faction), typeof(bool), typeof(System.Predicate<PlanetTile>) })]
    internal static class DryadGroveFactionLayerSettlementTilePatch
    {
        [HarmonyPrefix]
        private static void RestrictGroveSettlementBiome(Faction faction, ref System.Predicate<PlanetTile> extraValidator)
        {
            DryadGroveFactionSettlementTilePatch.AddGroveBiomeValidator(faction, ref extraValidator);
        }
    }
}
