// Stand-in for the host's things, pawns, corpses, filth and their trackers; not the game. Behaviour
// is kept plain (lists, flags, counters) so the mod's effects on them can be seen.
using System;
using Verse;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace Verse
{
    public interface IExposable { void ExposeData(); }
    public interface ILoadReferenceable { string GetUniqueLoadID(); }
    public interface IThingHolder { }
    public enum DestroyMode { Vanish, KillFinalize }
    public enum WipeMode { Vanish }
    public enum Gender { None, Male, Female }

    [Flags]
    public enum DevelopmentalStage { None = 0, Newborn = 1, Baby = 2, Child = 4, Adult = 8 }

    public static class DevelopmentalStageExtensions
    {
        public static bool Adult(this DevelopmentalStage stage) => (stage & DevelopmentalStage.Adult) != 0;
    }

    public struct DamageInfo { public float Amount; }
    public class DamageWorker { public class DamageResult { } }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static readonly IntVec3 Invalid = new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public bool Equals(IntVec3 other) => this == other;
        public override bool Equals(object obj) => obj is IntVec3 other && this == other;
        public override int GetHashCode() => (x * 397) ^ (z * 31) ^ y;
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
        public static IntVec3 FromString(string text)
        {
            string[] parts = text.Trim('(', ')').Split(',');
            return new IntVec3(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
        }
    }

    public struct Rot4 { public static Rot4 South => new Rot4(); }

    public static class GenGrid
    {
        public static bool InBounds(this IntVec3 c, Map map) => map != null && c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;
        /// <summary>
        /// Any in-bounds cell counts as walkable in this stub, unlike RimWorld, which asks the
        /// map's pathing grid.
        /// </summary>
        public static bool Walkable(this IntVec3 c, Map map) => c.InBounds(map);
        public static List<Thing> GetThingList(this IntVec3 c, Map map) => map.things.Where(t => t.Position == c).ToList();
    }

    public static class Vector3Utility
    {
        public static Vector3 WithY(this Vector3 v, float y) => new Vector3(v.x, y, v.z);
        public static float AngleFlat(this Vector3 v) => (float)(Math.Atan2(v.x, v.z) * 180.0 / Math.PI);
    }

    public class Thing : ILoadReferenceable, IExposable
    {
        private static int nextId = 1;
        public ThingDef def;
        /// <summary>
        /// Each instance takes the next id as soon as it is constructed in this stub, whereas in
        /// RimWorld thingIDNumber starts at -1 and ThingMaker.MakeThing hands out the id.
        /// </summary>
        public int thingIDNumber = nextId++;
        public IntVec3 positionInt = IntVec3.Invalid;
        private Map mapInt;
        private bool destroyed;
        public IThingHolder parentHolder;

        public IntVec3 Position { get => positionInt; set => positionInt = value; }
        public Map Map => mapInt;
        public bool Spawned => mapInt != null;
        public bool Destroyed => destroyed;
        public IThingHolder ParentHolder => Spawned ? mapInt : parentHolder;
        public Map MapHeld => Spawned ? mapInt : HolderThing?.MapHeld;
        public IntVec3 PositionHeld => Spawned ? positionInt : HolderThing?.PositionHeld ?? IntVec3.Invalid;
        public bool SpawnedOrAnyParentSpawned => Spawned || HolderThing?.SpawnedOrAnyParentSpawned == true;
        private Thing HolderThing => parentHolder as Thing ?? (parentHolder as Pawn_CarryTracker)?.pawn;
        public virtual string Label => def?.label ?? def?.defName;
        public virtual string LabelShort => Label;
        public string LabelCap => Label == null ? null : char.ToUpperInvariant(Label[0]) + Label.Substring(1);
        public string LabelShortCap => LabelShort == null ? null : char.ToUpperInvariant(LabelShort[0]) + LabelShort.Substring(1);
        public string LabelNoCount => Label;
        public string LabelIndefinite() => LabelShort;
        public Vector3 DrawPos => new Vector3(positionInt.x + 0.5f, 0f, positionInt.z + 0.5f);
        public string ThingID => (def?.defName ?? GetType().Name) + thingIDNumber;
        public string GetUniqueLoadID() => "Thing_" + ThingID;
        public override string ToString() => LabelShort;

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            mapInt = map;
            if (!map.things.Contains(this)) map.things.Add(this);
        }

        public virtual void DeSpawn()
        {
            mapInt?.things.Remove(this);
            mapInt = null;
        }

        /// <summary>
        /// Destroying a thing that is already destroyed just sets the flag again in this stub,
        /// whereas RimWorld logs an error and returns without destroying it twice.
        /// </summary>
        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (Spawned) DeSpawn();
            destroyed = true;
        }

        public virtual void Tick() { }
        public virtual void TickRare() { }

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref positionInt, "pos", IntVec3.Invalid);
            Scribe_Values.Look(ref destroyed, "destroyed");
            if (Scribe.mode == LoadSaveMode.LoadingVars) nextId = Math.Max(nextId, thingIDNumber + 1);
        }
    }

    public class ThingWithComps : Thing
    {
        public List<ThingComp> comps = new List<ThingComp>();
        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public void InitializeComps()
        {
            comps.Clear();
            foreach (CompProperties props in def?.comps ?? new List<CompProperties>())
            {
                ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
            }
        }

        public override void TickRare()
        {
            foreach (ThingComp comp in comps.ToList()) comp.CompTickRare();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars && comps.Count == 0) InitializeComps();
            foreach (ThingComp comp in comps) comp.PostExposeData();
        }
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;
        public virtual void CompTickRare() { }
        public virtual void CompTickInterval(int delta) { }
        public virtual string CompInspectStringExtra() => null;
        public virtual void PostExposeData() { }
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass ?? typeof(ThingWithComps));
            thing.def = def;
            (thing as ThingWithComps)?.InitializeComps();
            return thing;
        }
    }

    public static class GenSpawn
    {
        /// <summary>
        /// Rotation, wipe mode and forbidLetters are ignored, and whatever already stands on the
        /// cell is left alone; RimWorld's GenSpawn.Spawn sets the rotation and clears conflicting
        /// things according to the wipe mode.
        /// </summary>
        public static Thing Spawn(Thing thing, IntVec3 loc, Map map, Rot4 rot = default, WipeMode wipeMode = WipeMode.Vanish, bool respawningAfterLoad = false, bool forbidLetters = false)
        {
            thing.Position = loc;
            thing.SpawnSetup(map, respawningAfterLoad);
            return thing;
        }
    }

    public enum ThingPlaceMode { Direct, Near }

    public static class GenPlace
    {
        /// <summary>Places the thing on the nearest in-bounds cell within three cells; false when none is free of items.</summary>
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
        {
            foreach (IntVec3 cell in GenRadial.RadialCellsAround(center, mode == ThingPlaceMode.Near ? 3f : 0f, true))
            {
                if (cell.InBounds(map) && !cell.GetThingList(map).Any(t => t.def?.category == ThingCategory.Item))
                {
                    GenSpawn.Spawn(thing, cell, map);
                    return true;
                }
            }
            return false;
        }
    }

    public enum ThingCategory { None, Item, Filth, Pawn, Building }

    public static class GenRadial
    {
        public static IEnumerable<IntVec3> RadialCellsAround(IntVec3 center, float radius, bool useCenter)
        {
            int r = (int)Math.Ceiling(radius);
            List<IntVec3> cells = new List<IntVec3>();
            for (int dx = -r; dx <= r; dx++)
                for (int dz = -r; dz <= r; dz++)
                    if (dx * dx + dz * dz <= radius * radius && (useCenter || dx != 0 || dz != 0))
                        cells.Add(new IntVec3(center.x + dx, 0, center.z + dz));
            return cells.OrderBy(c => (c.x - center.x) * (c.x - center.x) + (c.z - center.z) * (c.z - center.z));
        }
    }

    public class CompProperties_Rottable : CompProperties
    {
        public float daysToRotStart = 2.5f;
        public float daysToDessicated = 25f;
        public CompProperties_Rottable() { compClass = typeof(CompRottable); }
    }

    public class Corpse : ThingWithComps, IThingHolder
    {
        private Pawn innerPawn;

        public Pawn InnerPawn
        {
            get => innerPawn;
            set { innerPawn = value; if (value != null) value.parentHolder = this; }
        }

        public Corpse()
        {
            comps.Add(new CompRottable { parent = this, props = new CompProperties_Rottable() });
        }

        public override string Label => "corpse of " + innerPawn?.LabelShort;

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            if (!respawningAfterLoad)
            {
                foreach (Hediff hediff in innerPawn.health.hediffSet.hediffs.ToList()) hediff.Notify_PawnCorpseSpawned();
            }
        }

        public override void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            base.Destroy(mode);
            foreach (Hediff hediff in innerPawn.health.hediffSet.hediffs.ToList()) hediff.Notify_PawnCorpseDestroyed();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref innerPawn, "innerContainer");
            if (innerPawn != null) innerPawn.parentHolder = this;
        }
    }

    public class Filth : Thing
    {
        public List<string> sources = new List<string>();
        public Vector3? overrideDrawPosition;
        public float overrideRotation;

        public void SetOverrideDrawPositionAndRotation(Vector3 drawPos, float rotation)
        {
            overrideDrawPosition = drawPos;
            overrideRotation = rotation;
        }
    }

    public enum FilthSourceFlags { None = 0 }

    public static class FilthMaker
    {
        public static bool TryMakeFilth(IntVec3 c, Map map, ThingDef filthDef, int count = 1, FilthSourceFlags additionalFlags = FilthSourceFlags.None, bool shouldPropagate = true)
            => Make(c, map, filthDef, null, out _);

        public static bool TryMakeFilth(IntVec3 c, Map map, ThingDef filthDef, string source, int count = 1, FilthSourceFlags additionalFlags = FilthSourceFlags.None)
            => Make(c, map, filthDef, new[] { source }, out _);

        public static bool TryMakeFilth(IntVec3 c, Map map, ThingDef filthDef, IEnumerable<string> sources, FilthSourceFlags additionalFlags = FilthSourceFlags.None)
            => Make(c, map, filthDef, sources, out _);

        public static bool TryMakeFilth(IntVec3 c, Map map, ThingDef filthDef, out Filth outFilth, string source, FilthSourceFlags additionalFlags = FilthSourceFlags.None, bool shouldPropagate = true)
            => Make(c, map, filthDef, new[] { source }, out outFilth);

        public static bool TryMakeFilth(IntVec3 c, Map map, ThingDef filthDef, out Filth outFilth, int count = 1, FilthSourceFlags additionalFlags = FilthSourceFlags.None, bool shouldPropagate = true)
            => Make(c, map, filthDef, null, out outFilth);

        /// <summary>
        /// Count, flags and shouldPropagate are ignored here. An existing filth of the same def is
        /// reused unchanged, and a new one only ever goes on c. RimWorld thickens existing filth
        /// once per count and can spread filth to nearby cells.
        /// </summary>
        private static bool Make(IntVec3 c, Map map, ThingDef filthDef, IEnumerable<string> sources, out Filth outFilth)
        {
            outFilth = null;
            if (filthDef == null || !c.InBounds(map)) return false;
            outFilth = c.GetThingList(map).OfType<Filth>().FirstOrDefault(f => f.def == filthDef)
                ?? (Filth)GenSpawn.Spawn(ThingMaker.MakeThing(filthDef), c, map);
            if (sources != null) outFilth.sources.AddRange(sources.Where(s => s != null));
            return true;
        }
    }
}
