/*
 * Checks that dryad genes and dryad pawns are kept out of every path that moves genes between
 * pawns: random gene sets, genepacks, the gene extractor and assembler, xenogerm implanting,
 * reimplanting, and the float menus that offer these actions. Every test starts with NewGame and
 * then reads refusals back through LastMessage, which takes the newest text captured in
 * Messages.Received. Where one test checks several refusals in turn, the captured messages are
 * cleared between them so that each assertion sees only its own call. Each refused case is paired
 * with an allowed one involving a non-dryad pawn or plain genes, so a check that blocks everything
 * would also fail.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;
using static DryadXenotypeRework.Tests.TestStart;

namespace DryadXenotypeRework.Tests
{
    public class GeneMachineryTests
    {
        /// <summary>
        /// The refusal text shown whenever a dryad is the giver or taker of a xenogerm; it is also
        /// checked as the suffix of float-menu labels.
        /// </summary>
        private const string DryadRejection = "dryads cannot give or take xenogerms";
        private static GeneDef SapBlood => DryadXenotypeReworkDefOf.DXR_SapBlood;
        private static GeneDef Sterile => DefDatabase<GeneDef>.GetNamed("Sterile");
        private static GeneDef FireWeakness => DefDatabase<GeneDef>.GetNamed("FireWeakness");

        /// <summary>
        /// Null when no message has been captured, so an expected refusal that never appeared fails
        /// as a mismatch against null.
        /// </summary>
        private static string LastMessage => Messages.Received.LastOrDefault()?.text;

        /// <summary>
        /// Spawns a building or item from its def at the fixed cell (30, 30), away from the pawns
        /// placed on low x coordinates.
        /// </summary>
        private static T Make<T>(string defName, Map map) where T : Thing
        {
            return (T)GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(defName)), new IntVec3(30, 0, 30), map);
        }

        /// <summary>
        /// Spawns a xenogerm and adds the genes straight to its gene set, so a germ can hold a
        /// dryad gene without going through any filtered creation path.
        /// </summary>
        private static Xenogerm Germ(Map map, params GeneDef[] genes)
        {
            Xenogerm germ = Make<Xenogerm>("Xenogerm", map);
            foreach (GeneDef gene in genes)
            {
                germ.GeneSet.AddGene(gene);
            }
            return germ;
        }

        [Fact]
        public void DryadGenesStayOutOfGeneSetsGenepacksExtractorAndAssembler()
        {
            Map map = NewGame();
            // Gene sets from 60 seeds should contain Sterile somewhere, which shows the sample is
            // wide enough for the absence of DXR_ genes to mean something.
            List<GeneDef> generated = Enumerable.Range(0, 60).SelectMany(seed => GeneUtility.GenerateGeneSet(seed).GenesListForReading).ToList();
            Assert.Contains(generated, gene => gene == Sterile);
            Assert.DoesNotContain(generated, gene => gene.defName.StartsWith("DXR_"));

            Genepack mixed = new Genepack();
            mixed.Initialize(new List<GeneDef> { SapBlood, Sterile });
            // Initializing with a dryad gene and Sterile keeps only Sterile.
            Assert.Equal(new[] { Sterile }, mixed.GeneSet.GenesListForReading);
            Genepack onlyDryad = new Genepack();
            onlyDryad.Initialize(new List<GeneDef> { SapBlood });
            // A genepack whose only gene was a dryad gene is still not left empty; it holds some
            // gene that is not from this mod.
            Assert.NotEmpty(onlyDryad.GeneSet.GenesListForReading);
            Assert.DoesNotContain(onlyDryad.GeneSet.GenesListForReading, gene => gene.defName.StartsWith("DXR_"));

            Building_GeneExtractor extractor = Make<Building_GeneExtractor>("GeneExtractor", map);
            Pawn dryad = Spawn(MakePawn(Dryad), map, 5);
            Pawn donor = Spawn(MakePawn(null), map, 7);
            // The second argument is false here, so the donor's gene is an endogene and the pawn
            // can be extracted.
            donor.genes.AddGene(FireWeakness, false);
            Assert.False(extractor.CanAcceptPawn(dryad).Accepted);
            Assert.True(extractor.CanAcceptPawn(donor).Accepted);

            // A donor who gains a dryad gene while inside is released without a genepack.
            extractor.TryAcceptPawn(donor);
            // The dryad gene is added after the donor went in, so the check has to happen when
            // extraction finishes and not only when the pawn is accepted.
            donor.genes.AddGene(SapBlood, true);
            extractor.Finish();
            Assert.Equal("Dryad genes are bound to the seed and cannot be extracted.", LastMessage);
            Assert.DoesNotContain(map.things, thing => thing is Genepack);
            // Accepting a new pawn afterwards shows the extractor was emptied and is not stuck
            // holding the donor.
            Assert.True(extractor.CanAcceptPawn(MakePawnWithGene()).Accepted);

            Building_GeneAssembler assembler = Make<Building_GeneAssembler>("GeneAssembler", map);
            Genepack locked = new Genepack();
            locked.Initialize(new List<GeneDef> { Sterile });
            // Adding the gene after Initialize gets around the genepack filter, which leaves a
            // genepack that carries a dryad gene for the assembler to catch.
            locked.GeneSet.AddGene(SapBlood);
            assembler.Start(new List<Genepack> { mixed, locked }, "sapkin");
            // A null recombine list shows that the assembler never started; the refusal covers the
            // whole batch even though the mixed genepack is clean.
            Assert.Null(assembler.genepacksToRecombine);
            Assert.Equal("Dryad genes are bound to the seed and cannot be assembled into a xenogerm.", LastMessage);
            assembler.Start(new List<Genepack> { mixed }, "sterile");
            // The same assembler accepts a batch with no dryad genes, and its xenotype name is
            // set.
            Assert.Equal("sterile", assembler.xenotypeName);
        }

        private static Pawn MakePawnWithGene()
        {
            Pawn pawn = MakePawn(null);
            pawn.genes.AddGene(FireWeakness, false);
            return pawn;
        }

        [Fact]
        public void XenogermImplantPathsRefuseDryadsAndDryadGenes()
        {
            Map map = NewGame();
            Pawn dryad = Spawn(MakePawn(Dryad), map, 5);
            Pawn baseliner = Spawn(MakePawn(null), map, 7);
            const string ImplantRejection = "Dryad genes are bound to the seed and cannot be implanted.";
            Recipe_ImplantXenogerm recipe = new Recipe_ImplantXenogerm();

            // The gene count is saved first so that any of the paths below adding genes to the
            // dryad would show up as a changed count.
            int dryadGenes = dryad.genes.GenesListForReading.Count;
            Xenogerm plain = Germ(map, FireWeakness);
            plain.SetTargetPawn(dryad);
            Assert.Null(plain.targetPawn);
            Assert.Equal(DryadRejection, LastMessage);
            Assert.False(plain.ValidateTarget(dryad, showMessages: false));
            Assert.False(recipe.AvailableOnNow(dryad));
            // The recipe is applied directly even though it is not available, with the baseliner
            // as the one carrying it out, to check that the apply step itself refuses.
            recipe.ApplyOnPawn(dryad, null, baseliner, null, new Bill { xenogerm = plain });
            GeneUtility.ImplantXenogermItem(dryad, plain);
            Assert.Equal(dryadGenes, dryad.genes.GenesListForReading.Count);
            // The refused germ is not destroyed by any of these calls.
            Assert.False(plain.Destroyed);

            Xenogerm locked = Germ(map, FireWeakness, SapBlood);
            // Cleared so the message that follows must come from this call and not the earlier
            // dryad refusal.
            Messages.Received.Clear();
            locked.SetTargetPawn(baseliner);
            Assert.Null(locked.targetPawn);
            Assert.Equal(ImplantRejection, LastMessage);
            Messages.Received.Clear();
            // Here the dryad does the implanting on a baseliner; the germ's dryad gene alone is
            // reason enough to refuse.
            recipe.ApplyOnPawn(baseliner, null, dryad, null, new Bill { xenogerm = locked });
            Assert.Equal(ImplantRejection, LastMessage);
            Messages.Received.Clear();
            GeneUtility.ImplantXenogermItem(baseliner, locked);
            Assert.Equal(ImplantRejection, LastMessage);
            Assert.Null(baseliner.genes.GetGene(SapBlood));

            // A baseliner target with a plain germ passes every check, even when the dryad is the
            // surgeon.
            Assert.True(recipe.AvailableOnNow(baseliner));
            plain.SetTargetPawn(baseliner);
            Assert.Same(baseliner, plain.targetPawn);
            recipe.ApplyOnPawn(baseliner, null, dryad, null, new Bill { xenogerm = plain });
            Assert.NotNull(baseliner.genes.GetGene(FireWeakness));
        }

        [Fact]
        public void ReimplantingAndItsMenusRefuseDryadsEitherWay()
        {
            Map map = NewGame();
            Pawn dryad = Spawn(MakePawn(Dryad), map, 5);
            Pawn caster = Spawn(MakePawnWithGene(), map, 7);
            Pawn absorber = Spawn(MakePawn(null), map, 9);

            Assert.False(GeneUtility.CanAbsorbXenogerm(dryad));
            // In both calls the dryad is the source of the xenogerm, so neither absorbing nor the
            // reimplant job should move genes.
            GeneUtility.ReimplantXenogerm(dryad, absorber);
            GeneUtility.GiveReimplantJob(dryad, caster);
            // A pawn from MakePawn(null) starts with no genes, so an empty list means nothing came
            // over from the dryad.
            Assert.Empty(absorber.genes.GenesListForReading);
            Assert.Null(caster.genes.GetGene(SapBlood));
            Assert.Equal(DryadRejection, LastMessage);

            CompAbilityEffect_ReimplantXenogerm ability = new CompAbilityEffect_ReimplantXenogerm { parent = new Ability { pawn = caster } };
            Assert.False(ability.Valid(dryad));
            // Apply is called with a default target info, so the refusal must come from the check
            // on the dryad and not from the target.
            ability.Apply(dryad, default);
            Assert.Null(dryad.genes.GetGene(FireWeakness));
            Assert.True(ability.Valid(absorber));
            ability.Apply(absorber, default);
            Assert.NotNull(absorber.genes.GetGene(FireWeakness));

            // The force command lists a dryad colonist disabled, with the reason.
            ((Command_Action)ability.CompGetGizmosExtra().Single()).action();
            List<FloatMenuOption> options = ((FloatMenu)Find.WindowStack.Windows.Last()).options;
            FloatMenuOption dryadOption = options.Single(o => o.Label.StartsWith(dryad.LabelCap));
            Assert.Equal(dryad.LabelCap + ": " + DryadRejection, dryadOption.Label);
            Assert.True(dryadOption.Disabled);

            // Absorbing is offered by right-clicking the giver with the absorber selected; with a
            // dryad as giver the option is shown disabled and gives the reason.
            FloatMenuOption absorb = new FloatMenuOptionProvider_Xenogerm().GetSingleOptionFor(dryad, new FloatMenuContext { selectedPawns = { absorber } });
            Assert.Equal($"Cannot absorb xenogerm from {dryad.LabelShort}: {DryadRejection}", absorb.Label);
            Assert.True(absorb.Disabled);
            Assert.False(new FloatMenuOptionProvider_Xenogerm().GetSingleOptionFor(caster, new FloatMenuContext { selectedPawns = { absorber } }).Disabled);

            // The toil's data target is the caster, and the options are asked for with the dryad
            // and then the absorber as the pawn choosing to accept.
            LordToil_ReimplantXenogerm toil = new LordToil_ReimplantXenogerm();
            toil.Data.target = caster;
            FloatMenuOption accept = toil.ExtraFloatMenuOptions(caster, dryad).Single();
            Assert.Equal($"Accept xenogerm from {caster.LabelShort}: {DryadRejection}", accept.Label);
            Assert.True(accept.Disabled);
            Assert.False(toil.ExtraFloatMenuOptions(caster, absorber).Single().Disabled);
        }
    }
}
