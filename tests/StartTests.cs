/*
 * Checks mod start-up on a fresh game. Data must load with no warnings or errors, and every DefOf
 * field must resolve. Constructing the mod a second time must not add Harmony patches, and
 * settings written through the settings page must hold their values. The seed-interval slider is
 * checked for clamping, and renamed def names must redirect to defs that exist.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;
using Xunit;
using static DryadXenotypeRework.Tests.TestStart;

namespace DryadXenotypeRework.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartLoadsDataAppliesPatchesOnceAndKeepsSettings()
        {
            NewGame();
            Assert.Equal(0, LoadWarnings);
            Assert.Equal(0, LoadErrors);
            // Reads every static field by reflection; a null value means the def that field names
            // was not found at load.
            Assert.All(typeof(DryadXenotypeReworkDefOf).GetFields(), field => Assert.NotNull(field.GetValue(null)));
            MethodInfo backCompat = AccessTools.Method(typeof(BackCompatibility), nameof(BackCompatibility.BackCompatibleDefName));
            // Counted before a second mod instance is built, so the later comparison shows the
            // constructor adds no patches twice.
            int patchedMethods = Harmony.GetAllPatchedMethods().Count();

            // Settings are edited through the settings page, written out, and then a second mod
            // instance is built on the same pack. The asserted values are the written ones, while
            // the unedited themed-biome flag stays true.
            EditSettings(("Days between dryad seeds", 7), ("Dryad enclave settlement weight", 2.5f), ("Create both grove factions", false));
            LoadedModManager.ModHandles.OfType<DryadXenotypeReworkMod>().First().WriteSettings();
            new DryadXenotypeReworkMod(ModPack);

            Assert.Equal(patchedMethods, Harmony.GetAllPatchedMethods().Count());
            // Exactly one prefix sits on BackCompatibleDefName, so the redirect is not registered
            // once per construction.
            Assert.Single(Harmony.GetPatchInfo(backCompat).Prefixes);
            Assert.Equal(7, DryadXenotypeReworkMod.Settings.seedIntervalDays);
            Assert.Equal(2.5f, DryadXenotypeReworkMod.Settings.friendlyGroveSettlementWeight);
            Assert.False(DryadXenotypeReworkMod.Settings.requireGroveFactionsAtWorldStart);
            Assert.True(DryadXenotypeReworkMod.Settings.restrictGroveSettlementsToThemedBiomes);
        }

        [Fact]
        public void SeedIntervalSliderKeepsToOneToSixtyDays()
        {
            NewGame();
            // Values outside the slider's range are clamped: 90 becomes 60 and 0 becomes 1.
            EditSettings(("Days between dryad seeds", 90));
            Assert.Equal(60, DryadXenotypeReworkMod.Settings.seedIntervalDays);
            EditSettings(("Days between dryad seeds", 0));
            Assert.Equal(1, DryadXenotypeReworkMod.Settings.seedIntervalDays);
        }

        [Fact]
        public void OldDefNamesResolveToTheirNewDefs()
        {
            NewGame();
            (Type type, string oldName, string newName)[] renames =
            {
                (typeof(ThingDef), "DXR_HeartwoodResin", "Neutroamine"),
                (typeof(ThingDef), "DXR_DryadOrgan", "DXR_HeartwoodScaffold"),
                (typeof(ThingDef), "DXR_DryadicOrgan", "DXR_DryadicGraftCore"),
                (typeof(RecipeDef), "Make_DXR_DryadOrgan", "Make_DXR_HeartwoodScaffold"),
                (typeof(RecipeDef), "Make_DXR_DryadicOrgan", "Make_DXR_DryadicGraftCore"),
                (typeof(XenotypeDef), "DXR_WildDryad", "DXR_Dryad")
            };
            // Each old name must map to its new name, and the new def must exist, so a redirect
            // never points at an absent def.
            foreach ((Type type, string oldName, string newName) in renames)
            {
                Assert.Equal(newName, BackCompatibility.BackCompatibleDefName(type, oldName));
                Assert.NotNull(DefRegistry.Find(type, newName));
            }

            // Only the def type each rename belongs to is redirected; anything else passes through.
            Assert.Equal("DXR_DryadOrgan", BackCompatibility.BackCompatibleDefName(typeof(RecipeDef), "DXR_DryadOrgan"));
            // A redirect applies only to its own def type: the same old name under RecipeDef, and
            // an unrelated name, come back unchanged.
            Assert.Equal("Steel", BackCompatibility.BackCompatibleDefName(typeof(ThingDef), "Steel"));
        }
    }
}
