// Stand-in for the host's pawn with its health, gene, age, story, relation, need and verb
// trackers; not the game. Death, corpses and resurrection notify hediffs the way the host does.
using System;
using Verse;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace Verse
{
    public class Name
    {
        public string name;
        public bool Numerical => false;
        public string ToStringShort => name;
    }

    public class NameSingle : Name
    {
        public NameSingle(string name) { this.name = name; }
    }

    public class Pawn : ThingWithComps
    {
        public PawnKindDef kindDef;
        public Gender gender;
        public Name Name;
        public Pawn_AgeTracker ageTracker;
        public Pawn_HealthTracker health;
        public Pawn_GeneTracker genes;
        public Pawn_StoryTracker story;
        public Pawn_RelationsTracker relations;
        public Pawn_NeedsTracker needs;
        public VerbTracker verbTracker;
        public Pawn_MeleeVerbs meleeVerbs;
        public Pawn_PathFollower pather = new Pawn_PathFollower();
        public Pawn_DrawTracker Drawer = new Pawn_DrawTracker();
        public MutantTracker mutant;
        public Ideo Ideo;
        public bool isSlave;
        private Faction factionInt;

        public Pawn()
        {
            ageTracker = new Pawn_AgeTracker();
            health = new Pawn_HealthTracker(this);
            genes = new Pawn_GeneTracker(this);
            story = new Pawn_StoryTracker();
            relations = new Pawn_RelationsTracker(this);
            needs = new Pawn_NeedsTracker();
            verbTracker = new VerbTracker(this);
            meleeVerbs = new Pawn_MeleeVerbs(this);
        }

        public RaceProperties RaceProps => def?.race;
        public Faction Faction => factionInt;
        public Faction HomeFaction => factionInt;
        public bool Dead => health.Dead;
        public Corpse Corpse => parentHolder as Corpse;
        public bool IsSlave => isSlave;
        public bool IsFreeColonist => factionInt != null && factionInt == Faction.OfPlayer && RaceProps?.Humanlike == true && !isSlave;
        public bool IsFreeNonSlaveColonist => IsFreeColonist;
        public bool IsColonistPlayerControlled => Spawned && IsFreeColonist;
        public bool IsMutant => mutant != null;
        public bool IsCreepJoiner => false;
        public bool IsSubhuman => false;
        public string KindLabel => kindDef?.label;
        public DevelopmentalStage DevelopmentalStage => ageTracker.CurLifeStage;
        public List<Tool> Tools => def.tools;
        public override string Label => Name?.ToStringShort ?? base.Label;

        public void SetFaction(Faction newFaction, Pawn recruiter = null) => factionInt = newFaction;
        public void SetFactionDirect(Faction newFaction) => factionInt = newFaction;

        public override void Tick()
        {
            if (Dead) return;
            health.HealthTick();
            genes?.GeneTick();
        }

        /// <summary>
        /// Marks the pawn dead, tells its hediffs, leaves a corpse where it stood (or passes it to
        /// the world when it was not spawned), asks for a funeral and notifies the player.
        /// </summary>
        public void Kill(DamageInfo? dinfo, Hediff exactCulprit = null)
        {
            if (Dead) return;
            Map map = Map;
            IntVec3 position = Position;
            Caravan caravan = this.GetCaravan();
            health.SetDead();
            foreach (Hediff hediff in health.hediffSet.hediffs.ToList()) hediff.Notify_PawnDied(dinfo, exactCulprit);
            if (map != null)
            {
                DeSpawn();
                GenSpawn.Spawn(new Corpse { def = def, InnerPawn = this }, position, map);
            }
            else if (!Find.WorldPawns.Contains(this))
            {
                Find.WorldPawns.PassToWorld(this, PawnDiscardDecideMode.Decide);
            }

            if (Faction == Faction.OfPlayer && Ideo?.GetPrecept(PreceptDefOf.Funeral) is Precept_Ritual funeral)
            {
                funeral.AddObligation(new RitualObligation(funeral, Corpse != null ? (TargetInfo)Corpse : (TargetInfo)this, true));
            }
            health.NotifyPlayerOfKilled(dinfo, exactCulprit, caravan);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            string name = Name?.ToStringShort;
            Scribe_Values.Look(ref name, "name");
            if (Scribe.mode == LoadSaveMode.LoadingVars && name != null) Name = new NameSingle(name);
            Scribe_Defs.Look(ref kindDef, "kindDef");
            Scribe_Values.Look(ref gender, "gender");
            Scribe_Values.Look(ref isSlave, "isSlave");
            Scribe_References.Look(ref factionInt, "faction");
            Scribe_Deep.Look(ref ageTracker, "ageTracker");
            Scribe_Deep.Look(ref story, "story");
            Scribe_Deep.Look(ref health, "healthTracker", this);
            Scribe_Deep.Look(ref genes, "genes", this);
            Scribe_Deep.Look(ref relations, "social", this);
        }
    }

    public class Pawn_AgeTracker : IExposable
    {
        public float AgeBiologicalYearsFloat { get; set; } = 25f;

        public DevelopmentalStage CurLifeStage => AgeBiologicalYearsFloat < 3f ? DevelopmentalStage.Baby
            : AgeBiologicalYearsFloat < 13f ? DevelopmentalStage.Child : DevelopmentalStage.Adult;

        public void ExposeData()
        {
            float age = AgeBiologicalYearsFloat;
            Scribe_Values.Look(ref age, "ageBiological");
            AgeBiologicalYearsFloat = age;
        }
    }

    public class Pawn_StoryTracker : IExposable
    {
        public FurDef furDef;
        public BodyTypeDef bodyType;

        public void ExposeData()
        {
            Scribe_Defs.Look(ref furDef, "furDef");
            Scribe_Defs.Look(ref bodyType, "bodyType");
        }
    }

    public class Pawn_HealthTracker : IExposable
    {
        private Pawn pawn;
        public HediffSet hediffSet;
        private bool dead;
        private Vector3? lastSmearDropPos;

        public Pawn_HealthTracker(Pawn pawn)
        {
            this.pawn = pawn;
            hediffSet = new HediffSet(pawn);
        }

        public bool Dead => dead;
        internal void SetDead() => dead = true;
        internal void SetAlive() => dead = false;

        public void AddHediff(Hediff hediff, BodyPartRecord part = null, DamageInfo? dinfo = null, DamageWorker.DamageResult result = null)
        {
            hediff.pawn = pawn;
            if (part != null) hediff.Part = part;
            hediffSet.hediffs.Add(hediff);
            hediff.PostAdd(dinfo);
        }

        public void RemoveHediff(Hediff hediff)
        {
            if (hediffSet.hediffs.Remove(hediff)) hediff.PostRemoved();
        }

        /// <summary>Removes missing-part and injury hediffs on the part and everything below it.</summary>
        public void RestorePart(BodyPartRecord part, Hediff diffException = null, bool checkStateChange = true)
        {
            foreach (Hediff hediff in hediffSet.hediffs.ToList())
            {
                if (hediff != diffException && (hediff is Hediff_MissingPart || hediff is Hediff_Injury)
                    && HediffSet.IsSelfOrAncestor(part, hediff.Part))
                {
                    hediffSet.hediffs.Remove(hediff);
                }
            }
        }

        public void Notify_HediffChanged(Hediff hediff) { }

        public void HealthTick()
        {
            foreach (Hediff hediff in hediffSet.hediffs.ToList()) hediff.Tick();
        }

        public void DropBloodFilth()
        {
            if ((pawn.Spawned || pawn.ParentHolder is Pawn_CarryTracker) && pawn.SpawnedOrAnyParentSpawned && pawn.RaceProps.BloodDef != null)
            {
                FilthMaker.TryMakeFilth(pawn.PositionHeld, pawn.MapHeld, pawn.RaceProps.BloodDef, pawn.LabelIndefinite(), 1, FilthSourceFlags.None);
            }
        }

        public void DropBloodSmear()
        {
            if (pawn.RaceProps.BloodSmearDef == null) return;
            FilthMaker.TryMakeFilth(pawn.PositionHeld, pawn.MapHeld, pawn.RaceProps.BloodSmearDef, out Filth filth, pawn.LabelIndefinite(), FilthSourceFlags.None);
            if (filth != null)
            {
                filth.SetOverrideDrawPositionAndRotation(pawn.DrawPos, pawn.pather.lastMoveDirection);
                lastSmearDropPos = pawn.DrawPos;
            }
        }

        public void NotifyPlayerOfKilled(DamageInfo? dinfo, Hediff hediff, Caravan caravan)
        {
            TaggedString text = HealthUtility.GetDiedLetterText(pawn, dinfo, hediff);
            if (pawn.Faction != Faction.OfPlayer)
            {
                Messages.Message(text, pawn, MessageTypeDefOf.PawnDeath);
                return;
            }
            foreach (Precept precept in pawn.Ideo?.PreceptsListForReading ?? new List<Precept>())
            {
                if (!string.IsNullOrWhiteSpace(precept.def.extraTextPawnDeathLetter))
                {
                    text += "\n\n" + precept.def.extraTextPawnDeathLetter.Formatted(pawn.Named("PAWN"));
                }
            }
            Find.LetterStack.ReceiveLetter("Death".Translate() + ": " + pawn.LabelShortCap, text, LetterDefOf.Death, pawn);
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref dead, "dead");
            Scribe_Collections.Look(ref hediffSet.hediffs, "hediffs", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                foreach (Hediff hediff in hediffSet.hediffs)
                {
                    hediff.pawn = pawn;
                    hediff.ResolvePartAfterLoad();
                }
            }
        }
    }

    public class HediffSet
    {
        public Pawn pawn;
        public List<Hediff> hediffs = new List<Hediff>();

        public HediffSet(Pawn pawn) { this.pawn = pawn; }

        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);
        public bool HasHediff(HediffDef def) => GetFirstHediffOfDef(def) != null;
        public T GetFirstHediff<T>() where T : Hediff => hediffs.OfType<T>().FirstOrDefault();
        public bool HasBodyPart(BodyPartRecord part) => pawn.RaceProps?.body?.AllParts.Contains(part) == true;
        public bool PartIsMissing(BodyPartRecord part) => hediffs.Any(h => h is Hediff_MissingPart && IsSelfOrAncestor(h.Part, part));
        public bool PartOrAnyAncestorHasDirectlyAddedParts(BodyPartRecord part) => hediffs.Any(h => h is Hediff_AddedPart && IsSelfOrAncestor(h.Part, part));

        internal static bool IsSelfOrAncestor(BodyPartRecord ancestor, BodyPartRecord part)
        {
            for (BodyPartRecord current = part; current != null; current = current.parent)
            {
                if (current == ancestor) return true;
            }
            return false;
        }
    }

    public class Hediff : IExposable, ILoadReferenceable
    {
        private static int nextId = 1;
        public HediffDef def;
        public Pawn pawn;
        public int loadID = nextId++;
        public int ageTicks;
        private BodyPartRecord part;
        private int partIndex = -1;
        private float severityInt;

        public BodyPartRecord Part { get => part; set => part = value; }
        public virtual float Severity { get => severityInt; set => severityInt = value; }
        public virtual float BleedRate => 0f;
        public virtual bool IsCurrentlyLifeThreatening => false;
        public virtual bool CauseDeathNow() => false;
        public string Label => def.label;
        public string GetUniqueLoadID() => "Hediff_" + loadID;

        public virtual void PostAdd(DamageInfo? dinfo) { }
        public virtual void PostRemoved() { }
        public virtual void Tick() { ageTicks++; PostTick(); }
        public virtual void PostTick() { }
        public virtual void Notify_PawnDied(DamageInfo? dinfo, Hediff culprit = null) { }
        public virtual void Notify_PawnCorpseSpawned() { }
        public virtual void Notify_PawnCorpseDestroyed() { }
        public virtual void Notify_Resurrected() { }

        public virtual void CopyFrom(Hediff other)
        {
            severityInt = other.severityInt;
            ageTicks = other.ageTicks;
        }

        internal void ResolvePartAfterLoad()
        {
            if (partIndex >= 0) part = pawn.RaceProps.body.AllParts[partIndex];
        }

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref loadID, "loadID");
            Scribe_Values.Look(ref ageTicks, "ageTicks");
            Scribe_Values.Look(ref severityInt, "severity");
            if (Scribe.mode == LoadSaveMode.Saving) partIndex = part?.Index ?? -1;
            Scribe_Values.Look(ref partIndex, "part", -1);
            if (Scribe.mode == LoadSaveMode.LoadingVars) nextId = Math.Max(nextId, loadID + 1);
        }
    }

    public class HediffWithComps : Hediff
    {
        public List<HediffComp> comps = new List<HediffComp>();
        public T TryGetComp<T>() where T : HediffComp => comps.OfType<T>().FirstOrDefault();

        public void InitializeComps()
        {
            comps.Clear();
            foreach (HediffCompProperties props in def.comps ?? new List<HediffCompProperties>())
            {
                HediffComp comp = (HediffComp)Activator.CreateInstance(props.compClass);
                comp.props = props;
                comp.parent = this;
                comps.Add(comp);
            }
        }

        public override void PostAdd(DamageInfo? dinfo)
        {
            foreach (HediffComp comp in comps) comp.CompPostPostAdd(dinfo);
        }

        public override void PostTick()
        {
            float severityAdjustment = 0f;
            foreach (HediffComp comp in comps) comp.CompPostTick(ref severityAdjustment);
            Severity += severityAdjustment;
        }

        public override void Notify_PawnDied(DamageInfo? dinfo, Hediff culprit = null)
        {
            foreach (HediffComp comp in comps) comp.Notify_PawnDied(dinfo, culprit);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars) InitializeComps();
            foreach (HediffComp comp in comps) comp.CompExposeData();
        }
    }

    public class HediffComp
    {
        public HediffWithComps parent;
        public HediffCompProperties props;
        public Pawn Pawn => parent.pawn;
        public virtual void CompPostPostAdd(DamageInfo? dinfo) { }
        public virtual void CompPostTick(ref float severityAdjustment) { }
        public virtual void Notify_PawnDied(DamageInfo? dinfo, Hediff culprit = null) { }
        public virtual void CompExposeData() { }
    }

    public class HediffComp_GetsPermanent : HediffComp
    {
        public bool IsPermanent { get; set; }

        public override void CompExposeData()
        {
            bool isPermanent = IsPermanent;
            Scribe_Values.Look(ref isPermanent, "isPermanent");
            IsPermanent = isPermanent;
        }
    }

    public class Hediff_Injury : HediffWithComps
    {
        public bool destroysBodyParts;
        public override float BleedRate => this.IsPermanent() ? 0f : Severity * 0.1f;
    }

    public class Hediff_MissingPart : HediffWithComps
    {
        public HediffDef lastInjury;
        public bool IsFresh { get; set; }
    }

    public class Hediff_Implant : HediffWithComps { }
    public class Hediff_AddedPart : Hediff_Implant { }

    public static class HediffUtility
    {
        public static bool IsPermanent(this Hediff hediff) => (hediff as HediffWithComps)?.TryGetComp<HediffComp_GetsPermanent>()?.IsPermanent == true;
    }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord partRecord = null)
        {
            Hediff hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.Part = partRecord;
            hediff.Severity = def.initialSeverity;
            (hediff as HediffWithComps)?.InitializeComps();
            return hediff;
        }
    }

    public class Pawn_GeneTracker : IExposable
    {
        private Pawn pawn;
        private XenotypeDef xenotype;
        private List<Gene> endogenes = new List<Gene>();
        private List<Gene> xenogenes = new List<Gene>();

        public Pawn_GeneTracker(Pawn pawn) { this.pawn = pawn; }

        public XenotypeDef Xenotype => xenotype ?? XenotypeDefOf.Baseliner;
        public List<Gene> GenesListForReading => endogenes.Concat(xenogenes).ToList();
        public Gene GetGene(GeneDef def) => GenesListForReading.FirstOrDefault(g => g.def == def);

        public Gene AddGene(GeneDef def, bool xenogene)
        {
            Gene gene = (Gene)Activator.CreateInstance(def.geneClass ?? typeof(Gene));
            gene.def = def;
            gene.pawn = pawn;
            (xenogene ? xenogenes : endogenes).Add(gene);
            gene.PostAdd();
            return gene;
        }

        public void RemoveGene(Gene gene)
        {
            if (!endogenes.Remove(gene)) xenogenes.Remove(gene);
        }

        public void SetXenotype(XenotypeDef xenotype) => SetXenotypeDirect(xenotype);

        /// <summary>Replaces the xenogenes with the new xenotype's genes; generation calls it directly.</summary>
        public void SetXenotypeDirect(XenotypeDef xenotype)
        {
            xenogenes.Clear();
            this.xenotype = xenotype;
            foreach (GeneDef gene in xenotype.genes) AddGene(gene, !xenotype.inheritable);
        }

        public void GeneTick()
        {
            foreach (Gene gene in GenesListForReading) gene.Tick();
        }

        public void ExposeData()
        {
            Scribe_Defs.Look(ref xenotype, "xenotype");
            Scribe_Collections.Look(ref endogenes, "endogenes", LookMode.Deep);
            Scribe_Collections.Look(ref xenogenes, "xenogenes", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                foreach (Gene gene in GenesListForReading) gene.pawn = pawn;
            }
        }
    }

    public class Gene : IExposable
    {
        public GeneDef def;
        public Pawn pawn;
        public virtual bool Active => true;
        public virtual void PostAdd() { }
        public virtual void Tick() { }
        public virtual void ExposeData() => Scribe_Defs.Look(ref def, "def");
    }

    public class Pawn_RelationsTracker : IExposable
    {
        private Pawn pawn;
        private List<DirectPawnRelation> directRelations = new List<DirectPawnRelation>();

        public Pawn_RelationsTracker(Pawn pawn) { this.pawn = pawn; }

        public List<DirectPawnRelation> DirectRelations => directRelations;
        public DirectPawnRelation GetDirectRelation(PawnRelationDef def, Pawn other) => directRelations.FirstOrDefault(r => r.def == def && r.otherPawn == other);
        public bool DirectRelationExists(PawnRelationDef def, Pawn other) => GetDirectRelation(def, other) != null;

        public void AddDirectRelation(PawnRelationDef def, Pawn otherPawn)
        {
            directRelations.Add(new DirectPawnRelation(def, otherPawn, Find.TickManager?.TicksGame ?? 0));
            if (def.reflexive && otherPawn.relations != null && !otherPawn.relations.DirectRelationExists(def, pawn))
            {
                otherPawn.relations.directRelations.Add(new DirectPawnRelation(def, pawn, Find.TickManager?.TicksGame ?? 0));
            }
        }

        /// <summary>The sum of the opinion offsets of this pawn's memories about the other pawn.</summary>
        public int OpinionOf(Pawn other)
        {
            List<Thought_Memory> memories = pawn.needs?.mood?.thoughts?.memories?.Memories ?? new List<Thought_Memory>();
            return (int)memories.Where(m => m.otherPawn == other && m.def.stages != null && m.def.stages.Count > 0).Sum(m => m.def.stages[0].baseOpinionOffset);
        }

        public void CheckAppendBondedAnimalDiedInfo(ref TaggedString letterText, ref TaggedString letterLabel) { }

        public void ExposeData() => Scribe_Collections.Look(ref directRelations, "directRelations", LookMode.Deep);
    }

    public class DirectPawnRelation : IExposable
    {
        public PawnRelationDef def;
        public Pawn otherPawn;
        public int startTicks;

        public DirectPawnRelation() { }
        public DirectPawnRelation(PawnRelationDef def, Pawn otherPawn, int startTicks) { this.def = def; this.otherPawn = otherPawn; this.startTicks = startTicks; }

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_References.Look(ref otherPawn, "otherPawn");
            Scribe_Values.Look(ref startTicks, "startTicks");
        }
    }

    public class Pawn_NeedsTracker { public Need_Mood mood = new Need_Mood(); }
    public class Need_Mood { public ThoughtHandler thoughts = new ThoughtHandler(); }
    public class ThoughtHandler { public MemoryThoughtHandler memories = new MemoryThoughtHandler(); }

    public class MemoryThoughtHandler
    {
        public List<Thought_Memory> Memories { get; } = new List<Thought_Memory>();
        public void TryGainMemory(ThoughtDef def, Pawn otherPawn = null)
        {
            if (def != null) Memories.Add(new Thought_Memory { def = def, otherPawn = otherPawn });
        }
    }

    public class Thought_Memory
    {
        public ThoughtDef def;
        public Pawn otherPawn;
    }

    public class Thought_MemorySocial : Thought_Memory { }

    public class Verb { public Tool tool; }

    public class VerbTracker
    {
        private readonly Pawn pawn;
        private List<Verb> verbs;
        public VerbTracker(Pawn pawn) { this.pawn = pawn; }

        /// <summary>Verbs are built from the pawn's Tools on first use and kept until reset.</summary>
        public List<Verb> AllVerbs => verbs ??= (pawn.Tools ?? new List<Tool>()).Select(t => new Verb { tool = t }).ToList();
        public void VerbsNeedReinitOnLoad() => verbs = null;
    }

    public class Pawn_MeleeVerbs
    {
        private readonly Pawn pawn;
        private Verb curMeleeVerb;
        public Pawn_MeleeVerbs(Pawn pawn) { this.pawn = pawn; }
        public Verb TryGetMeleeVerb() => curMeleeVerb ??= pawn.verbTracker.AllVerbs.LastOrDefault();
        public void Notify_PawnDespawned() => curMeleeVerb = null;
    }

    public class Pawn_PathFollower { public float lastMoveDirection; }
    public class Pawn_DrawTracker { public PawnRenderer renderer = new PawnRenderer(); }

    public class PawnRenderer
    {
        public int graphicsDirtied;
        public void SetAllGraphicsDirty() => graphicsDirtied++;
    }

    public class MutantTracker { public MutantDef Def; }

    public class Pawn_CarryTracker : IThingHolder { public Pawn pawn; }
}
