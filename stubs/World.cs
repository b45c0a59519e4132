// Stand-in for the host's game, maps, world, factions, ideologies, ticking, letters and messages;
// not the game. Everything is plain lists so the mod's effects can be read back.
using System;
using Verse;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse.AI.Group;

namespace Verse
{
    public enum ProgramState { Entry, MapInitializing, Playing }

    public static class Current
    {
        public static Game Game { get; set; }
        public static ProgramState ProgramState { get; set; } = ProgramState.Entry;
    }

    public static class ModsConfig
    {
        /// <summary>
        /// Ideology and Biotech count as active and Anomaly as inactive until a caller sets them,
        /// whatever is installed; RimWorld reports the expansions that are actually loaded.
        /// </summary>
        public static bool IdeologyActive { get; set; } = true;
        public static bool BiotechActive { get; set; } = true;
        public static bool AnomalyActive { get; set; }
    }

    public static class Rand
    {
        /// <summary>
        /// The generator starts from a fixed seed, so runs repeat unless Seed is set. RimWorld's
        /// Rand also offers PushState and PopState, which this stub lacks.
        /// </summary>
        private static Random random = new Random(42);
        public static int Seed { set => random = new Random(value); }
        public static float Value => (float)random.NextDouble();
        public static int Int => random.Next();
        public static bool Chance(float chance) => Value < chance;
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
        public static int RangeInclusive(int min, int max) => random.Next(min, max + 1);
        public static float Range(float min, float max) => min + (max - min) * Value;
    }

    public class Game : IExposable
    {
        public TickManager tickManager = new TickManager();
        public World world = new World();
        public List<Map> maps = new List<Map>();
        public List<GameComponent> components = new List<GameComponent>();
        public LetterStack letterStack = new LetterStack();
        public WindowStack windowStack = new WindowStack();

        /// <summary>Creates one of each GameComponent subclass found in the host and the loaded mods.</summary>
        public Game()
        {
            IEnumerable<System.Reflection.Assembly> assemblies = LoadedModManager.RunningMods.SelectMany(m => m.assemblies)
                .Concat(new[] { typeof(Game).Assembly }).Distinct();
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(GameComponent)) && !t.IsAbstract))
            {
                components.Add((GameComponent)Activator.CreateInstance(type, this));
            }
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        public Map AddMap(int sizeX, int sizeZ, bool isPlayerHome)
        {
            Map map = new Map { Size = new IntVec3(sizeX, 1, sizeZ), isPlayerHome = isPlayerHome, uniqueID = maps.Count };
            maps.Add(map);
            return map;
        }

        public void ExposeData()
        {
            Scribe_Deep.Look(ref tickManager, "tickManager");
            Scribe_Deep.Look(ref world, "world");
            Scribe_Collections.Look(ref maps, "maps", LookMode.Deep);
            Scribe_Collections.Look(ref components, "components", LookMode.Deep, this);
        }
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void GameComponentTick() { }
        public virtual void LoadedGame() { }
        public virtual void ExposeData() { }
    }

    public class TickManager : IExposable
    {
        private int ticksGameInt;
        public int TicksGame => ticksGameInt;

        /// <summary>Ticks every spawned thing, rare-ticks them every 250 ticks, then ticks the game components.</summary>
        public void DoSingleTick()
        {
            ticksGameInt++;
            foreach (Map map in Find.Maps)
            {
                foreach (Thing thing in map.things.ToList())
                {
                    if (!thing.Spawned) continue;
                    thing.Tick();
                    // RimWorld ticks a thing only through the tick list matching its def's ticker
                    // type, and it spreads rare ticks across the 250-tick interval. Here every
                    // spawned thing gets Tick on every tick, and all of them get TickRare together
                    // on the same tick.
                    if (ticksGameInt % 250 == 0) thing.TickRare();
                }
            }
            foreach (GameComponent component in Current.Game.components.ToList()) component.GameComponentTick();
        }

        public void ExposeData() => Scribe_Values.Look(ref ticksGameInt, "ticksGame");
    }

    public static class Find
    {
        public static TickManager TickManager => Current.Game?.tickManager;
        public static List<Map> Maps => Current.Game?.maps ?? new List<Map>();
        public static World World => Current.Game?.world;
        public static WorldGrid WorldGrid => World?.grid;
        public static WorldPawns WorldPawns => World?.worldPawns;
        public static WorldObjectsHolder WorldObjects => World?.worldObjects;
        public static FactionManager FactionManager => World?.factionManager;
        public static LetterStack LetterStack => Current.Game?.letterStack;
        public static WindowStack WindowStack => Current.Game?.windowStack;
    }

    public class Map : IExposable, ILoadReferenceable, IThingHolder
    {
        public int uniqueID;
        public IntVec3 Size;
        public bool isPlayerHome;
        public List<Thing> things = new List<Thing>();
        public LordManager lordManager = new LordManager();

        public MapPawns mapPawns => new MapPawns(this);
        public ListerThings listerThings => new ListerThings(this);
        public IntVec3 Center => new IntVec3(Size.x / 2, 0, Size.z / 2);
        public bool IsPlayerHome => isPlayerHome;
        public string GetUniqueLoadID() => "Map_" + uniqueID;

        public void ExposeData()
        {
            Scribe_Values.Look(ref uniqueID, "uniqueID");
            Scribe_Values.Look(ref Size, "size");
            Scribe_Values.Look(ref isPlayerHome, "isPlayerHome");
            Scribe_Collections.Look(ref things, "things", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                foreach (Thing thing in things.ToList()) thing.SpawnSetup(this, true);
            }
        }
    }

    public class MapPawns
    {
        private readonly Map map;
        public MapPawns(Map map) { this.map = map; }
        public IReadOnlyList<Pawn> AllPawnsSpawned => map.things.OfType<Pawn>().ToList();
        public List<Pawn> SpawnedPawnsInFaction(Faction faction) => map.things.OfType<Pawn>().Where(p => p.Faction == faction).ToList();
        public List<Pawn> FreeHumanlikesOfFaction(Faction faction) => SpawnedPawnsInFaction(faction).Where(p => p.RaceProps.Humanlike && !p.IsSlave).ToList();
    }

    public enum ThingRequestGroup { Pawn, Corpse }

    public struct ThingRequest
    {
        public ThingRequestGroup group;
        public static ThingRequest ForGroup(ThingRequestGroup group) => new ThingRequest { group = group };
        public bool Accepts(Thing thing) => group == ThingRequestGroup.Pawn ? thing is Pawn : thing is Corpse;
    }

    public class ListerThings
    {
        private readonly Map map;
        public ListerThings(Map map) { this.map = map; }
        public List<Thing> ThingsInGroup(ThingRequestGroup group) => map.things.Where(t => ThingRequest.ForGroup(group).Accepts(t)).ToList();
    }

    public static class ThingOwnerUtility
    {
        /// <summary>Collects things held inside spawned holders (corpses), plus spawned things when asked.</summary>
        public static void GetAllThingsRecursively<T>(IThingHolder holder, ThingRequest request, List<T> outThings, bool allowUnreal = true, Predicate<IThingHolder> passCheck = null, bool alsoGetSpawnedThings = true) where T : Thing
        {
            // Only a Map holder yields anything. Even then, only spawned things and pawns lying
            // inside corpses are found, and allowUnreal is ignored. RimWorld walks every nested
            // thing holder recursively, such as inventories, containers and carried things.
            if (!(holder is Map map)) return;
            foreach (Thing thing in map.things)
            {
                if (alsoGetSpawnedThings && request.Accepts(thing) && thing is T spawned) outThings.Add(spawned);
                if (thing is Corpse corpse && corpse.InnerPawn is T inner && request.Accepts(inner) && (passCheck?.Invoke(corpse) ?? true)) outThings.Add(inner);
            }
        }
    }

    public static class CellFinder
    {
        public static bool TryFindRandomCellNear(IntVec3 root, Map map, int squareRadius, Predicate<IntVec3> validator, out IntVec3 result, int maxTries = -1)
        {
            // The search area here is a disc of that radius, and maxTries is ignored; in RimWorld
            // squareRadius marks a square around root.
            List<IntVec3> cells = GenRadial.RadialCellsAround(root, squareRadius, true).Where(c => c.InBounds(map) && (validator?.Invoke(c) ?? true)).ToList();
            result = cells.Count == 0 ? IntVec3.Invalid : cells[Rand.Range(0, cells.Count)];
            return cells.Count > 0;
        }

        public static IntVec3 RandomClosewalkCellNear(IntVec3 root, Map map, int radius, Predicate<IntVec3> extraValidator = null)
        {
            return TryFindRandomCellNear(root, map, radius, extraValidator, out IntVec3 result) ? result : root;
        }
    }

    public struct TargetInfo
    {
        public Thing Thing;
        public static implicit operator TargetInfo(Thing thing) => new TargetInfo { Thing = thing };
    }

    public struct LocalTargetInfo
    {
        public Thing Thing;
        public Pawn Pawn => Thing as Pawn;
        public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo { Thing = thing };
    }

    public class LookTargets
    {
        public List<object> targets = new List<object>();
        public LookTargets(Thing thing) { targets.Add(thing); }
        public LookTargets(WorldObject worldObject) { targets.Add(worldObject); }
        public object PrimaryTarget => targets.FirstOrDefault();
        public static implicit operator LookTargets(Thing thing) => new LookTargets(thing);
        public static implicit operator LookTargets(WorldObject worldObject) => new LookTargets(worldObject);
    }

    public class Message
    {
        public string text;
        public LookTargets lookTargets;
        public MessageTypeDef def;
        public bool historical;
    }

    public static class Messages
    {
        public static readonly List<Message> Received = new List<Message>();

        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true)
        {
            Received.Add(new Message { text = text, lookTargets = lookTargets, def = def, historical = historical });
        }

        public static void Message(string text, MessageTypeDef def, bool historical = true) => Message(text, null, def, historical);
    }

    public class Window { }

    public class WindowStack
    {
        public List<Window> Windows { get; } = new List<Window>();
        public void Add(Window window) => Windows.Add(window);
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;
        public FloatMenuOption(string label, Action action) { Label = label; this.action = action; }
        public FloatMenuOption(string label, Action action, Thing iconThing, Color iconColor) : this(label, action) { }
        public bool Disabled => action == null;
    }

    public class FloatMenu : Window
    {
        public List<FloatMenuOption> options;
        public FloatMenu(List<FloatMenuOption> options) { this.options = options; }
    }

    public class Dialog_MessageBox : Window
    {
        public string text;
        public Action confirmedAct;
        public static Dialog_MessageBox CreateConfirmation(TaggedString text, Action confirmedAct, bool destructive = false, string title = null)
            => new Dialog_MessageBox { text = text, confirmedAct = confirmedAct };
    }
}

namespace Verse.AI
{
    public enum PathEndMode { None, OnCell, Touch, ClosestTouch }
    public enum Danger { None, Some, Deadly }

    public static class ReachabilityUtility
    {
        /// <summary>Without pathing, anything on the pawn's own map counts as reachable.</summary>
        public static bool CanReach(this Pawn pawn, LocalTargetInfo dest, PathEndMode peMode, Danger maxDanger)
            => pawn.Spawned && dest.Thing?.MapHeld == pawn.Map;
    }
}

namespace Verse.AI.Group
{
    public class LordJob { }

    public class Lord : ILoadReferenceable
    {
        public LordJob LordJob;
        public Map Map;
        public Faction faction;
        public List<Pawn> ownedPawns = new List<Pawn>();
        public bool CanAddPawn(Pawn pawn) => !ownedPawns.Contains(pawn);
        public void AddPawn(Pawn pawn) => ownedPawns.Add(pawn);
        public string GetUniqueLoadID() => "Lord_" + GetHashCode();
    }

    public class LordManager
    {
        public List<Lord> lords = new List<Lord>();
        public Lord LordOf(Pawn pawn) => lords.FirstOrDefault(l => l.ownedPawns.Contains(pawn));
    }

    public class LordToil { }
    public class LordToilData { }
}

namespace RimWorld
{
    public static class GenDate { public const int TicksPerDay = 60000; }

    public class LordJob_TradeWithColony : LordJob { }

    public class Faction : IExposable, ILoadReferenceable
    {
        public FactionDef def;
        public int loadID;
        public string Name;
        public FactionIdeosTracker ideos = new FactionIdeosTracker();
        public static Faction OfPlayer => Find.FactionManager?.OfPlayer;
        public bool IsPlayer => def.isPlayer;
        public string GetUniqueLoadID() => "Faction_" + loadID;
        public override string ToString() => Name ?? def?.defName;

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref loadID, "loadID");
            Scribe_Values.Look(ref Name, "name");
        }
    }

    public class FactionIdeosTracker
    {
        public Ideo PrimaryIdeo;
        /// <summary>
        /// Only the primary ideo counts here; RimWorld's FactionIdeosTracker.Has also accepts the
        /// faction's minor ideos.
        /// </summary>
        public bool Has(Ideo ideo) => ideo != null && ideo == PrimaryIdeo;
    }

    public class FactionManager : IExposable
    {
        private List<Faction> allFactions = new List<Faction>();
        public List<Faction> AllFactionsListForReading => allFactions;
        public Faction OfPlayer => allFactions.FirstOrDefault(f => f.def.isPlayer);

        public Faction Add(FactionDef def)
        {
            Faction faction = new Faction { def = def, loadID = allFactions.Count, Name = def.label };
            allFactions.Add(faction);
            return faction;
        }

        public void ExposeData() => Scribe_Collections.Look(ref allFactions, "allFactions", LookMode.Deep);
    }

    public class Ideo
    {
        public List<MemeDef> memes = new List<MemeDef>();
        private readonly List<Precept> precepts = new List<Precept>();
        public bool HasMeme(MemeDef meme) => memes.Contains(meme);
        public Precept GetPrecept(PreceptDef def) => precepts.FirstOrDefault(p => p.def == def);
        public List<Precept> PreceptsListForReading => precepts;

        public Precept AddPrecept(PreceptDef def)
        {
            Precept precept = (Precept)Activator.CreateInstance(def.preceptClass);
            precept.def = def;
            precept.ideo = this;
            precepts.Add(precept);
            return precept;
        }
    }

    public class Precept
    {
        public PreceptDef def;
        public Ideo ideo;
    }

    public class Precept_Ritual : Precept
    {
        public List<RitualObligation> activeObligations = new List<RitualObligation>();
        public List<RitualObligation> completedObligations = new List<RitualObligation>();
        public void AddObligation(RitualObligation obligation) => activeObligations.Add(obligation);
    }

    public class RitualObligation
    {
        public Precept_Ritual precept;
        public TargetInfo targetA, targetB, targetC;
        public bool expires;
        public bool sendLetter = true;

        public RitualObligation(Precept_Ritual precept, TargetInfo targetA, bool expires)
        {
            this.precept = precept;
            this.targetA = targetA;
            this.expires = expires;
        }
    }

    public class Letter
    {
        public TaggedString label;
        public TaggedString text;
        public LetterDef def;
        public LookTargets lookTargets;
    }

    public class LetterStack
    {
        public List<Letter> LettersListForReading { get; } = new List<Letter>();

        public void ReceiveLetter(TaggedString label, TaggedString text, LetterDef textLetterDef, LookTargets lookTargets = null, Faction relatedFaction = null, Quest quest = null)
        {
            LettersListForReading.Add(new Letter { label = label, text = text, def = textLetterDef, lookTargets = lookTargets });
        }
    }

    public class Quest { }

    public class QuestPart_LendColonistsToFaction
    {
        public Quest quest;
        public Faction lendColonistsToFaction;
        public List<Pawn> LentColonistsListForReading { get; } = new List<Pawn>();
    }

    /// <summary>The stand-in runs no quests.</summary>
    public static class QuestUtility
    {
        public static IEnumerable<T> GetAllQuestPartsOfType<T>() => Enumerable.Empty<T>();
        public static bool IsBorrowedByAnyFaction(this Pawn pawn) => false;
    }

    /// <summary>The stand-in has no kidnapping.</summary>
    public static class KidnapUtility
    {
        public static bool IsKidnapped(this Pawn pawn) => false;
    }

    public static class HealthUtility
    {
        /// <summary>
        /// The damage info and hediff are ignored, so the text never names a cause of death;
        /// RimWorld's version uses them to add one.
        /// </summary>
        public static TaggedString GetDiedLetterText(Pawn pawn, DamageInfo? dinfo, Hediff hediff) => "PawnDied".Translate(pawn.Named("PAWN"));
    }

    public class Hediff_DeathRefusal : HediffWithComps { }

    public class ResurrectionParams
    {
        public bool restoreMissingParts = true;
        public bool removeDiedThoughts = true;
        public float gettingScarsChance;
        public bool canKidnap = true;
        public bool canTimeoutOrFlee = true;
        public bool canSteal = true;
    }

    public static class ResurrectionUtility
    {
        /// <summary>
        /// Brings a dead pawn back where its corpse lay: fresh injuries heal (missing parts too when
        /// asked), the corpse is emptied and every hediff hears Notify_Resurrected.
        /// </summary>
        public static bool TryResurrect(Pawn pawn, ResurrectionParams parms = null)
        {
            // Of the parameters, only restoreMissingParts has any effect in this stub. RimWorld's
            // TryResurrect also acts on the others, for example removing died thoughts when asked
            // and rolling for scars with gettingScarsChance.
            if (pawn == null || !pawn.Dead) return false;
            parms ??= new ResurrectionParams();
            Corpse corpse = pawn.Corpse;
            Map map = corpse?.MapHeld;
            IntVec3 position = corpse?.PositionHeld ?? IntVec3.Invalid;
            pawn.health.SetAlive();
            foreach (Hediff hediff in pawn.health.hediffSet.hediffs.ToList())
            {
                if ((hediff is Hediff_Injury && !hediff.IsPermanent()) || (parms.restoreMissingParts && hediff is Hediff_MissingPart))
                {
                    pawn.health.hediffSet.hediffs.Remove(hediff);
                }
            }
            if (corpse != null)
            {
                if (corpse.Spawned) corpse.DeSpawn();
                pawn.parentHolder = null;
            }
            if (map != null)
            {
                if (Find.WorldPawns.Contains(pawn)) Find.WorldPawns.RemovePawn(pawn);
                GenSpawn.Spawn(pawn, position, map);
            }
            foreach (Hediff hediff in pawn.health.hediffSet.hediffs.ToList()) hediff.Notify_Resurrected();
            return true;
        }
    }

    public static class TileFinder
    {
        public static PlanetTile RandomSettlementTileFor(Faction faction, bool mustBeAutoChoosable = false, Predicate<PlanetTile> extraValidator = null)
            => RandomTile(extraValidator);

        public static PlanetTile RandomSettlementTileFor(PlanetLayer layer, Faction faction, bool mustBeAutoChoosable = false, Predicate<PlanetTile> extraValidator = null)
            => RandomTile(extraValidator);

        private static PlanetTile RandomTile(Predicate<PlanetTile> validator)
        {
            WorldGrid grid = Find.WorldGrid;
            List<PlanetTile> candidates = new List<PlanetTile>();
            for (int i = 0; i < grid.TilesCount; i++)
            {
                // Any tile with a biome and no settlement qualifies. The faction, layer and
                // mustBeAutoChoosable arguments are ignored. RimWorld uses them and also keeps new
                // settlements a distance away from existing ones.
                if (grid[i].PrimaryBiome != null && !Find.WorldObjects.AnySettlementAt(i) && (validator?.Invoke(i) ?? true)) candidates.Add(i);
            }
            return candidates.Count == 0 ? PlanetTile.Invalid : candidates[Rand.Range(0, candidates.Count)];
        }
    }

    public static class FactionGenerator
    {
        /// <summary>Creates each non-player faction def's world-start count, each with one settlement.</summary>
        public static void GenerateFactionsIntoWorldLayer(PlanetLayer layer, List<FactionDef> factions = null)
        {
            // Each faction gets exactly one settlement and no leader, relations or ideo;
            // RimWorld's generator sets those up and places settlements across the world.
            foreach (FactionDef def in factions ?? DefDatabase<FactionDef>.AllDefs.Where(d => !d.isPlayer).ToList())
            {
                for (int i = 0; i < def.startingCountAtWorldCreation; i++)
                {
                    Faction faction = Find.FactionManager.Add(def);
                    PlanetTile tile = TileFinder.RandomSettlementTileFor(layer, faction);
                    if (tile.Valid) Find.WorldObjects.Settlements.Add(new Settlement { Tile = tile, faction = faction });
                }
            }
        }
    }
}

namespace RimWorld.Planet
{
    public struct PlanetTile
    {
        public int tileId;
        public static readonly PlanetTile Invalid = new PlanetTile { tileId = -1 };
        public bool Valid => tileId >= 0;
        public static implicit operator PlanetTile(int id) => new PlanetTile { tileId = id };
        public static implicit operator int(PlanetTile tile) => tile.tileId;
        public override string ToString() => tileId.ToString();
    }

    public class PlanetLayer { }

    public class Tile
    {
        public BiomeDef biome;
        public BiomeDef PrimaryBiome => biome;
    }

    public class WorldGrid : IExposable
    {
        public List<Tile> tiles = new List<Tile>();
        public int TilesCount => tiles.Count;
        public Tile this[PlanetTile tile] => tiles[tile.tileId];

        public void ExposeData()
        {
            List<BiomeDef> biomes = tiles.Select(t => t.biome).ToList();
            Scribe_Collections.Look(ref biomes, "biomes", LookMode.Def);
            if (Scribe.mode == LoadSaveMode.LoadingVars) tiles = biomes.Select(b => new Tile { biome = b }).ToList();
        }
    }

    public class World : IExposable
    {
        public WorldGrid grid = new WorldGrid();
        public FactionManager factionManager = new FactionManager();
        public WorldPawns worldPawns = new WorldPawns();
        public WorldObjectsHolder worldObjects = new WorldObjectsHolder();

        public void ExposeData()
        {
            Scribe_Deep.Look(ref grid, "grid");
            Scribe_Deep.Look(ref factionManager, "factionManager");
            Scribe_Deep.Look(ref worldPawns, "worldPawns");
        }
    }

    public enum PawnDiscardDecideMode { Decide, KeepForever, Discard }

    public class WorldPawns : IExposable
    {
        private List<Pawn> pawns = new List<Pawn>();
        public List<Pawn> AllPawnsAliveOrDead => pawns.ToList();
        public bool Contains(Pawn pawn) => pawns.Contains(pawn);
        /// <summary>
        /// The discard mode is ignored, so pawns stay until RemovePawn is called; RimWorld can
        /// later discard world pawns it decides are no longer needed.
        /// </summary>
        public void PassToWorld(Pawn pawn, PawnDiscardDecideMode discardMode = PawnDiscardDecideMode.Decide) { if (!pawns.Contains(pawn)) pawns.Add(pawn); }
        public void RemovePawn(Pawn pawn) => pawns.Remove(pawn);
        public void ExposeData() => Scribe_Collections.Look(ref pawns, "pawns", LookMode.Deep);
    }

    public class WorldObject
    {
        public Faction faction;
        public PlanetTile Tile;
        public Faction Faction => faction;
    }

    public class Settlement : WorldObject { }

    public class Caravan : WorldObject
    {
        private readonly List<Pawn> pawns = new List<Pawn>();
        public List<Pawn> PawnsListForReading => pawns;
        public bool ContainsPawn(Pawn pawn) => pawns.Contains(pawn);
        public void AddPawn(Pawn pawn, bool addCarriedPawnToWorldPawnsIfAny) { if (!pawns.Contains(pawn)) pawns.Add(pawn); }
    }

    public class WorldObjectsHolder
    {
        public List<Caravan> Caravans { get; } = new List<Caravan>();
        public List<Settlement> Settlements { get; } = new List<Settlement>();
        public bool AnySettlementAt(int tile) => Settlements.Any(s => s.Tile.tileId == tile);
    }

    public static class CaravanUtility
    {
        public static Caravan GetCaravan(this Pawn pawn) => Find.WorldObjects?.Caravans.FirstOrDefault(c => c.ContainsPawn(pawn));
    }
}
