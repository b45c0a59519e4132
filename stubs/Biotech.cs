// Stand-in for the host's gene machinery: gene sets, genepacks, xenogerms, the extractor and
// assembler, implant surgery, reimplant ability and float-menu providers; not the game. Each
// method does the plain work its name says on the stand-in's pawns and gene trackers.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI.Group;

namespace Verse
{
    public struct AcceptanceReport
    {
        public bool Accepted { get; private set; }
        public string Reason { get; private set; }
        public static implicit operator AcceptanceReport(bool accepted) => new AcceptanceReport { Accepted = accepted };
        public static implicit operator AcceptanceReport(string reason) => new AcceptanceReport { Accepted = false, Reason = reason };
    }

    public class Gizmo { }

    public class Command_Action : Gizmo
    {
        public string defaultLabel;
        public Action action;
    }

    public class RecipeWorker
    {
        public RecipeDef recipe;
        public virtual bool AvailableOnNow(Thing thing, BodyPartRecord part = null) => true;
        public virtual void ApplyOnPawn(Pawn pawn, BodyPartRecord part, Pawn billDoer, List<Thing> ingredients, Bill bill) { }
    }

    public class FloatMenuContext
    {
        public List<Pawn> selectedPawns = new List<Pawn>();
        public Pawn FirstSelectedPawn => selectedPawns.FirstOrDefault();
    }
}

namespace RimWorld
{
    public class Bill { public Xenogerm xenogerm; }

    public class GeneSet
    {
        private readonly List<GeneDef> genes = new List<GeneDef>();
        public List<GeneDef> GenesListForReading => genes;
        public void AddGene(GeneDef gene) => genes.Add(gene);
        public bool CanAddGeneDuringGeneration(GeneDef gene) => !genes.Contains(gene);
    }

    public class Genepack : ThingWithComps
    {
        private GeneSet geneSet;
        public GeneSet GeneSet => geneSet;

        public void Initialize(List<GeneDef> genes)
        {
            geneSet = new GeneSet();
            foreach (GeneDef gene in genes) geneSet.AddGene(gene);
        }
    }

    public class Xenogerm : ThingWithComps
    {
        public GeneSet geneSet = new GeneSet();
        public Pawn targetPawn;
        public GeneSet GeneSet => geneSet;
        public void SetTargetPawn(Pawn newTarget) => targetPawn = newTarget;
        public bool ValidateTarget(LocalTargetInfo target, bool showMessages = true) => target.Pawn?.genes != null && !target.Pawn.Dead;
    }

    public class Building_GeneExtractor : ThingWithComps
    {
        private Pawn containedPawn;
        private Pawn ContainedPawn => containedPawn;

        public AcceptanceReport CanAcceptPawn(Pawn pawn) => containedPawn == null && pawn?.genes != null && pawn.genes.GenesListForReading.Count > 0;

        public void TryAcceptPawn(Pawn pawn)
        {
            if (CanAcceptPawn(pawn).Accepted) containedPawn = pawn;
        }

        /// <summary>Makes a genepack of one of the occupant's genes next to the extractor and releases the occupant.</summary>
        public void Finish()
        {
            List<Gene> genes = containedPawn.genes.GenesListForReading;
            Genepack genepack = (Genepack)ThingMaker.MakeThing(new ThingDef { defName = "Genepack", thingClass = typeof(Genepack), category = ThingCategory.Item });
            genepack.Initialize(new List<GeneDef> { genes[Rand.Range(0, genes.Count)].def });
            GenPlace.TryPlaceThing(genepack, Position, Map, ThingPlaceMode.Near);
            containedPawn = null;
        }

        private void Cancel() => containedPawn = null;
    }

    public class Building_GeneAssembler : ThingWithComps
    {
        public List<Genepack> genepacksToRecombine;
        public string xenotypeName;

        public void Start(List<Genepack> packs, string xenotypeName)
        {
            genepacksToRecombine = packs;
            this.xenotypeName = xenotypeName;
        }
    }

    public class Recipe_ImplantXenogerm : RecipeWorker
    {
        public override bool AvailableOnNow(Thing thing, BodyPartRecord part = null) => thing is Pawn pawn && pawn.genes != null;
        public override void ApplyOnPawn(Pawn pawn, BodyPartRecord part, Pawn billDoer, List<Thing> ingredients, Bill bill) => GeneUtility.ImplantXenogermItem(pawn, bill.xenogerm);
    }

    public static class GeneUtility
    {
        /// <summary>Picks up to three distinct genes from the loaded gene defs.</summary>
        public static GeneSet GenerateGeneSet(int? seed = null)
        {
            Random random = seed.HasValue ? new Random(seed.Value) : new Random();
            List<GeneDef> defs = DefDatabase<GeneDef>.AllDefsListForReading;
            GeneSet geneSet = new GeneSet();
            for (int i = 0; i < 3 && defs.Count > 0; i++)
            {
                GeneDef gene = defs[random.Next(defs.Count)];
                if (geneSet.CanAddGeneDuringGeneration(gene)) geneSet.AddGene(gene);
            }
            return geneSet;
        }

        public static void ImplantXenogermItem(Pawn pawn, Xenogerm xenogerm)
        {
            // Only adds each gene as a xenogene and destroys the item; in the game implanting a
            // xenogerm replaces the pawn's existing xenogenes and leaves the pawn in a
            // xenogermination coma.
            foreach (GeneDef gene in xenogerm.GeneSet.GenesListForReading) pawn.genes.AddGene(gene, true);
            xenogerm.Destroy();
        }

        /// <summary>Copies the caster's genes into the recipient as xenogenes.</summary>
        public static void ReimplantXenogerm(Pawn caster, Pawn recipient)
        {
            // The caster gets no hediff here, unlike the game, where reimplanting leaves the
            // caster with the XenogermReplicating hediff that PawnWouldDieFromReimplanting checks
            // for.
            foreach (Gene gene in caster.genes.GenesListForReading) recipient.genes.AddGene(gene.def, true);
        }

        /// <summary>Without a job system the absorbing job is carried out at once.</summary>
        public static void GiveReimplantJob(Pawn pawn, Pawn targPawn) => ReimplantXenogerm(targPawn, pawn);

        public static bool CanAbsorbXenogerm(Pawn pawn) => pawn?.genes != null && !pawn.Dead;
        public static bool SameXenotype(Pawn p1, Pawn p2) => p1.genes.Xenotype == p2.genes.Xenotype;
        public static bool PawnWouldDieFromReimplanting(Pawn caster) => caster.health.hediffSet.hediffs.Any(h => h.def.defName == "XenogermReplicating");
    }

    public class Ability { public Pawn pawn; }

    public class AbilityComp { public Ability parent; }

    public class CompAbilityEffect : AbilityComp
    {
        public virtual bool Valid(LocalTargetInfo target, bool throwMessages = false) => true;
        public virtual IEnumerable<Gizmo> CompGetGizmosExtra() { yield break; }
        public virtual void Apply(LocalTargetInfo target, LocalTargetInfo dest) { }
    }

    public class CompAbilityEffect_ReimplantXenogerm : CompAbilityEffect
    {
        public override bool Valid(LocalTargetInfo target, bool throwMessages = false) => GeneUtility.CanAbsorbXenogerm(target.Pawn);

        /// <summary>The force command opens a menu of the caster's map's colonists, each giving the absorbing job.</summary>
        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            Pawn caster = parent.pawn;
            yield return new Command_Action
            {
                defaultLabel = "ForceXenogermImplantation".Translate(),
                action = () => Find.WindowStack.Add(new FloatMenu(caster.Map.mapPawns.SpawnedPawnsInFaction(Faction.OfPlayer)
                    .Where(p => p != caster)
                    .Select(p => new FloatMenuOption(p.LabelShort, () => GeneUtility.GiveReimplantJob(p, caster))).ToList()))
            };
        }

        public override void Apply(LocalTargetInfo target, LocalTargetInfo dest) => GeneUtility.ReimplantXenogerm(parent.pawn, target.Pawn);

        public static bool PawnIdeoCanAcceptReimplant(Pawn implanter, Pawn implantee)
            => implantee.Ideo?.PreceptsListForReading.Any(p => p.def.defName == "XenogermReimplant_Forbidden") != true;
    }

    public class FloatMenuOptionProvider_Xenogerm
    {
        /// <summary>Offers the selected pawn to absorb the clicked pawn's xenogerm.</summary>
        public FloatMenuOption GetSingleOptionFor(Pawn clickedPawn, FloatMenuContext context)
        {
            Pawn absorber = context.FirstSelectedPawn;
            if (absorber == null || absorber == clickedPawn || !GeneUtility.CanAbsorbXenogerm(absorber))
            {
                return null;
            }
            return new FloatMenuOption("AbsorbXenogerm".Translate(clickedPawn.Named("PAWN")), () => GeneUtility.GiveReimplantJob(absorber, clickedPawn));
        }
    }

    public class LordToilData_ReimplantXenogerm : LordToilData { public Pawn target; }

    public class LordToil_ReimplantXenogerm : LordToil
    {
        public LordToilData_ReimplantXenogerm Data = new LordToilData_ReimplantXenogerm();

        public IEnumerable<FloatMenuOption> ExtraFloatMenuOptions(Pawn requester, Pawn current)
        {
            if (requester == Data.target)
            {
                yield return new FloatMenuOption("AcceptXenogerm".Translate(requester.Named("PAWN")), () => GeneUtility.ReimplantXenogerm(requester, current));
            }
        }
    }
}
