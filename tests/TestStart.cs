// The host's part of the start, shared by the tests: the mod is constructed on the repository root
// with the stand-in core data from stubs/Core, its data is loaded once, and each test gets a new
// game with a world, the player faction and one home map.
using System.IO;
using System.Linq;
using DryadXenotypeRework;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DryadXenotypeRework.Tests
{
    internal static class TestStart
    {
        /// <summary>
        /// Assigned once in the static constructor, so every test sees the same pack and the same
        /// load counts.
        /// </summary>
        internal static readonly ModContentPack ModPack;
        /// <summary>
        /// Counted right after data loading, so these reflect load problems only and not anything
        /// logged by later tests.
        /// </summary>
        internal static readonly int LoadWarnings;
        internal static readonly int LoadErrors;

        static TestStart()
        {
            string root = System.AppContext.BaseDirectory;
            // Walks up from the test binaries until a folder holding About/About.xml is found. If
            // no ancestor has it, GetDirectoryName eventually returns null and Path.Combine
            // throws, failing the type initializer.
            while (!File.Exists(Path.Combine(root, "About", "About.xml")))
            {
                root = Path.GetDirectoryName(root);
            }

            // A unique temporary config folder per run keeps settings written by tests away from
            // any real config and from earlier runs.
            GenFilePaths.ConfigFolderPath = Path.Combine(Path.GetTempPath(), "dxr-tests-" + System.Guid.NewGuid().ToString("N"));
            // The core pack is passed ahead of the mod pack, under the core id.
            ModContentPack corePack = new ModContentPack(Path.Combine(root, "stubs", "Core"), "ludeon.rimworld", typeof(Def).Assembly);
            ModPack = new ModContentPack(root, "dxr.dryadxenotyperework", typeof(DryadXenotypeReworkMod).Assembly);
            LoadedModManager.LoadAllActiveMods(corePack, ModPack);
            PlayDataLoader.LoadAllPlayData();
            LoadWarnings = Log.Warnings.Count;
            LoadErrors = Log.Errors.Count;
        }

        internal static Faction Player => Faction.OfPlayer;

        internal static XenotypeDef Dryad => DryadXenotypeReworkDefOf.DXR_Dryad;

        /// <summary>Default settings, a fixed random seed, a world of forest and desert tiles, the player faction and a 40x40 home map.</summary>
        internal static Map NewGame()
        {
            // Settings are reset to these values on every new game because some tests change them.
            // Rand.Seed is fixed so that generation repeats from test to test.
            EditSettings(
                ("Days between dryad seeds", 15),
                ("Dryad enclave settlement weight", 1f),
                ("Wrath of the Grove settlement weight", 1f),
                ("Create both grove factions", true),
                ("Keep grove settlements", true));
            Rand.Seed = 1;
            Messages.Received.Clear();
            Current.Game = new Game();
            // Twelve tiles cycle through the first four biome defs by i % 4, so tiles 0, 4 and 8
            // share biome 0. At least four biome defs must be loaded.
            for (int i = 0; i < 12; i++)
            {
                Find.WorldGrid.tiles.Add(new Tile { biome = DefDatabase<BiomeDef>.AllDefsListForReading[i % 4] });
            }

            // The player faction is added and the state set to Playing before the map is made, so
            // the map and later pawns can use both.
            Find.FactionManager.Add(DefDatabase<FactionDef>.GetNamed("PlayerColony"));
            Current.ProgramState = ProgramState.Playing;
            return Current.Game.AddMap(40, 40, true);
        }

        /// <summary>Draws the settings page with the given user edits, keyed by the start of each control's label.</summary>
        internal static void EditSettings(params (string label, object value)[] edits)
        {
            foreach ((string label, object value) in edits)
            {
                // Values are matched to controls by the start of their label when the page is
                // drawn.
                Listing_Standard.UserInput[label] = value;
            }

            LoadedModManager.ModHandles.OfType<DryadXenotypeReworkMod>().First().DoSettingsWindowContents(new UnityEngine.Rect(0f, 0f, 600f, 400f));
            // Cleared after drawing so a later draw does not apply these edits again.
            Listing_Standard.UserInput.Clear();
        }

        internal static Pawn MakePawn(XenotypeDef xenotype, float age = 30f, Faction faction = null)
        {
            faction ??= Player;
            // Pawns are always male, aged 30 by default and in the player faction when none is
            // given. A null xenotype forces none.
            return PawnGenerator.GeneratePawn(new PawnGenerationRequest(faction.def.basicMemberKind, faction)
            {
                ForcedXenotype = xenotype,
                FixedBiologicalAge = age,
                FixedGender = Gender.Male
            });
        }

        internal static Pawn Spawn(Pawn pawn, Map map, int x)
        {
            GenSpawn.Spawn(pawn, new IntVec3(x, 0, 20), map);
            return pawn;
        }

        internal static BodyPartRecord Part(Pawn pawn, string defName, BodyPartGroupDef group = null)
        {
            // Returns the first part with that def name, optionally limited to a group such as the
            // left hand. It throws if no part matches.
            return pawn.RaceProps.body.AllParts.First(p => p.def.defName == defName && (group == null || p.IsInGroup(group)));
        }

        internal static Hediff AddHediff(Pawn pawn, HediffDef def, BodyPartRecord part = null)
        {
            // With no part given, the hediff goes on the body's core part.
            part ??= pawn.RaceProps.body.corePart;
            Hediff hediff = HediffMaker.MakeHediff(def, pawn, part);
            pawn.health.AddHediff(hediff, part);
            return hediff;
        }

        internal static HediffDef HostHediff(string defName) => DefDatabase<HediffDef>.GetNamed(defName);

        internal static void Tick(int ticks)
        {
            for (int i = 0; i < ticks; i++)
            {
                // Runs one tick at a time, so each tick's work happens in order.
                Find.TickManager.DoSingleTick();
            }
        }

        internal static bool Has(Pawn pawn, HediffDef def) => pawn.health.hediffSet.HasHediff(def);
    }
}
