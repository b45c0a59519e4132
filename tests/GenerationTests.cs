/*
 * Checks how dryads are generated and kept valid. Generated dryads are female adults, children
 * cannot hold the xenotype, loaded children lose seed implants, some generated dryads come with an
 * exhausted gland, and hostile grove raids seed some of their adult baseliners. Rates are checked
 * over large samples within ranges, so random generation can pass without a fixed seed. Age 18 is
 * the border used all through these tests.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;
using static DryadXenotypeRework.Tests.TestStart;

namespace DryadXenotypeRework.Tests
{
    public class GenerationTests
    {
        private static HediffDef Exhausted => DryadXenotypeReworkDefOf.DXR_ExhaustedHeartwoodGland;
        private static HediffDef SeedImplant => DryadXenotypeReworkDefOf.DXR_DryadSeedImplant;

        [Fact]
        public void GeneratedDryadsAreFemaleOthersKeepTheirGender()
        {
            NewGame();
            Assert.Equal(Gender.Female, MakePawn(Dryad).gender);
            // A pawn made without a xenotype comes out male, so the female result for dryads comes
            // from the xenotype and not from the helper.
            Assert.Equal(Gender.Male, MakePawn(null).gender);
        }

        [Fact]
        public void ChildrenCannotTakeTheDryadXenotype()
        {
            NewGame();
            Pawn generatedChild = MakePawn(Dryad, age: 10f);
            // Asking for a dryad at age 10 gives a baseliner child with no hediffs at all, so no
            // seed implant or gland is added.
            Assert.Equal(XenotypeDefOf.Baseliner, generatedChild.genes.Xenotype);
            Assert.Empty(generatedChild.health.hediffSet.hediffs);

            Pawn justUnder = MakePawn(null, age: 17.9f);
            justUnder.genes.SetXenotype(Dryad);
            // 17.9 is just under the age limit and 18 is exactly on it, which pins the limit as
            // inclusive at 18.
            Assert.Equal(XenotypeDefOf.Baseliner, justUnder.genes.Xenotype);
            Pawn adult = MakePawn(null, age: 18f);
            adult.genes.SetXenotype(Dryad);
            Assert.Equal(Dryad, adult.genes.Xenotype);
        }

        [Fact]
        public void LoadedChildrenLoseSeedImplantsAndRevert()
        {
            Map map = NewGame();
            Pawn child = Spawn(MakePawn(null, age: 12f), map, 5);
            // SetXenotypeDirect is used to avoid the age check that SetXenotype applies, which
            // sets up a child dryad that could only exist in a save.
            child.genes.SetXenotypeDirect(Dryad);
            AddHediff(child, SeedImplant);
            AddHediff(child, Exhausted);
            Pawn adult = Spawn(MakePawn(Dryad), map, 7);
            AddHediff(adult, SeedImplant);
            string save = System.IO.Path.GetTempFileName();

            GameDataSaveLoader.SaveGame(save);
            // Saving and then loading sends both pawns through the load-time check, and the adult
            // serves as a control that must keep its implant and xenotype.
            GameDataSaveLoader.LoadGame(save);

            List<Pawn> pawns = Find.Maps[0].mapPawns.AllPawnsSpawned.ToList();
            // The pawns are matched by age after loading because the references from before the
            // load no longer point to the loaded pawns.
            Pawn loadedChild = pawns.Single(p => p.ageTracker.AgeBiologicalYearsFloat < 18f);
            Pawn loadedAdult = pawns.Single(p => p.ageTracker.AgeBiologicalYearsFloat >= 18f);
            Assert.Equal(XenotypeDefOf.Baseliner, loadedChild.genes.Xenotype);
            Assert.Empty(loadedChild.health.hediffSet.hediffs);
            Assert.True(Has(loadedAdult, SeedImplant));
            Assert.Equal(Dryad, loadedAdult.genes.Xenotype);
        }

        [Fact]
        public void AboutOneGeneratedDryadInSevenCarriesAnExhaustedGland()
        {
            NewGame();
            List<Pawn> dryads = Enumerable.Range(0, 2000).Select(_ => MakePawn(Dryad)).ToList();
            double share = dryads.Count(p => Has(p, Exhausted)) / 2000.0;
            // About one in seven is roughly 0.143, and the range 0.12 to 0.18 allows for sampling
            // noise over 2000 pawns.
            Assert.InRange(share, 0.12, 0.18);
            // Every exhausted gland sits on the body's core part.
            Assert.All(dryads.Where(p => Has(p, Exhausted)), p => Assert.Same(p.RaceProps.body.corePart, p.health.hediffSet.GetFirstHediffOfDef(Exhausted).Part));
            Assert.DoesNotContain(Enumerable.Range(0, 300).Select(_ => MakePawn(null)), p => Has(p, Exhausted));
        }

        [Fact]
        public void HostileGroveCombatGroupsSeedAQuarterOfAdultBaseliners()
        {
            NewGame();
            // Factions are generated into a new planet layer so that the grove factions exist
            // before their groups are made.
            FactionGenerator.GenerateFactionsIntoWorldLayer(new RimWorld.Planet.PlanetLayer());
            Faction wrath = Find.FactionManager.AllFactionsListForReading.Single(f => f.def.defName == "DXR_WrathOfTheGrove");
            Faction enclave = Find.FactionManager.AllFactionsListForReading.Single(f => f.def.defName == "DXR_DryadEnclave");
            List<Pawn> Group(Faction faction, PawnGroupKindDef kind) =>
                PawnGroupMakerUtility.GeneratePawns(new PawnGroupMakerParms { groupKind = kind, faction = faction, points = 200000f }).ToList();

            List<Pawn> raiders = Group(wrath, PawnGroupKindDefOf.Combat);
            List<Pawn> eligible = raiders.Where(p => p.ageTracker.AgeBiologicalYearsFloat >= 18f).ToList();
            // The implant share is counted only among adults of 18 or over, and 0.22 to 0.28 is
            // the window around a quarter.
            Assert.InRange(eligible.Count(p => Has(p, SeedImplant)) / (double)eligible.Count, 0.22, 0.28);
            Assert.DoesNotContain(raiders, p => p.ageTracker.AgeBiologicalYearsFloat < 18f && Has(p, SeedImplant));
            // The friendly enclave's combat groups and the Wrath's trader groups get no implants,
            // so seeding happens only in the hostile faction's combat groups.
            Assert.DoesNotContain(Group(enclave, PawnGroupKindDefOf.Combat), p => Has(p, SeedImplant));
            Assert.DoesNotContain(Group(wrath, DefDatabase<PawnGroupKindDef>.GetNamed("Trader")), p => Has(p, SeedImplant));
        }
    }
}
