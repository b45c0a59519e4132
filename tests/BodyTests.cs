/*
 * Checks how the dryad xenotype changes a pawn's body: stat offsets from natural dryad parts,
 * melee tools tied to natural hands, and blood filth turned into sap. Each test starts a fresh
 * game through the shared TestStart helpers, spawns a dryad and sometimes a baseliner for
 * contrast, then damages or alters the dryad and reads the result back. Filth and seed positions
 * show that the last argument to Spawn sets the pawn's x coordinate.
 */
using System.Linq;
using RimWorld;
using Verse;
using Xunit;
using static DryadXenotypeRework.Tests.TestStart;

namespace DryadXenotypeRework.Tests
{
    public class BodyTests
    {
        /// <summary>
        /// Looks a stat up by defName, so a missing or misspelt def fails inside the lookup rather
        /// than at an assertion.
        /// </summary>
        private static StatDef Stat(string defName) => DefDatabase<StatDef>.GetNamed(defName);

        /// <summary>
        /// Builds the unfinalized explanation text for a stat, which holds the per-source offset
        /// lines that the tests search for the dryad anatomy entry.
        /// </summary>
        private static string Explain(Pawn pawn, StatDef stat) => stat.Worker.GetExplanationUnfinalized(StatRequest.For(pawn), ToStringNumberSense.Absolute);

        [Fact]
        public void NaturalDryadPartsOffsetStatsAndExplainIt()
        {
            // A baseliner is spawned next to the dryad as a control, so any offset that leaks to
            // pawns without the xenotype is caught.
            Map map = NewGame();
            Pawn dryad = Spawn(MakePawn(Dryad), map, 5);
            Pawn baseliner = Spawn(MakePawn(null), map, 7);

            Assert.Equal(1.03f, dryad.GetStatValue(Stat("ImmunityGainSpeed")), 4);
            Assert.Equal(0.14f, dryad.GetStatValue(Stat("ToxicResistance")), 4);
            Assert.Equal(1.19f, dryad.GetStatValue(Stat("SocialImpact")), 4);
            // The anatomy line must be the last line of the explanation, so its text and its place
            // after the other entries are both checked.
            Assert.EndsWith("\nNatural dryad anatomy: +0.14", Explain(dryad, Stat("ToxicResistance")));
            Assert.Equal(0f, baseliner.GetStatValue(Stat("ToxicResistance")));
            Assert.DoesNotContain("dryad", Explain(baseliner, Stat("ToxicResistance")));

            // A lost lung and an added arm (which carries the hand below it) no longer count.
            AddHediff(dryad, HostHediff("MissingBodyPart"), Part(dryad, "Lung"));
            // The arm gets an added-part hediff placed straight on the first Arm record, so the
            // code under test has to ignore every natural part beneath it and not only the arm
            // itself.
            dryad.health.AddHediff(new Hediff_AddedPart { def = HostHediff("MissingBodyPart") }, dryad.RaceProps.body.AllParts.First(p => p.def.defName == "Arm"));
            // Losing the lung and the arm takes toxic resistance from 0.14 to 0.11 (0.03 less) and
            // social impact from 1.19 to 1.18 (0.01 less).
            Assert.Equal(0.11f, dryad.GetStatValue(Stat("ToxicResistance")), 4);
            Assert.Equal(1.18f, dryad.GetStatValue(Stat("SocialImpact")), 4);
        }

        [Fact]
        public void BranchToolsFollowNaturalHandsAndXenotype()
        {
            Map map = NewGame();
            Pawn dryad = Spawn(MakePawn(Dryad), map, 5);
            // Fists have no tool id, so the label stands in for them, while branch tools are named
            // by their id.
            string[] Tools(Pawn pawn) => pawn.verbTracker.AllVerbs.Select(v => v.tool.id ?? v.tool.label).ToArray();

            // The natural branches come after the two fists, one per hand.
            Assert.Equal(new[] { "left fist", "right fist", "DXR_NaturalLeftBranch", "DXR_NaturalRightBranch" }, Tools(dryad));
            // When every tool is available, the right branch is the one chosen for melee.
            Assert.Equal("DXR_NaturalRightBranch", dryad.meleeVerbs.TryGetMeleeVerb().tool.id);

            BodyPartRecord leftHand = Part(dryad, "Hand", BodyPartGroupDefOf.LeftHand);
            Hediff lost = AddHediff(dryad, HostHediff("MissingBodyPart"), leftHand);
            // Losing the left hand removes only the left branch, and both fists remain.
            Assert.Equal(new[] { "left fist", "right fist", "DXR_NaturalRightBranch" }, Tools(dryad));

            dryad.health.RemoveHediff(lost);
            // Removing the missing-part hediff brings the branch back, so the tools are recomputed
            // when a hand hediff is removed as well as when one is added.
            Assert.Contains("DXR_NaturalLeftBranch", Tools(dryad));

            // A heart condition lies above no hand, so the cached verbs stay as they were.
            dryad.verbTracker.AllVerbs.Clear();
            AddHediff(dryad, HostHediff("MissingBodyPart"), Part(dryad, "Heart"));
            // An empty list here shows that no recache ran, since a recache would have filled it
            // again.
            Assert.Empty(dryad.verbTracker.AllVerbs);

            dryad.genes.SetXenotype(XenotypeDefOf.Baseliner);
            Assert.Equal(new[] { "left fist", "right fist" }, Tools(dryad));
            // After the xenotype changes to baseliner, every branch is gone and the chosen melee
            // verb is a fist, which has no id.
            Assert.Null(dryad.meleeVerbs.TryGetMeleeVerb().tool.id);
        }

        [Fact]
        public void DryadsBleedSapWhereverBloodIsMade()
        {
            Map map = NewGame();
            Pawn dryad = Spawn(MakePawn(Dryad), map, 5);
            Pawn baseliner = Spawn(MakePawn(null), map, 15);
            // Joins the defNames of every filth on a given x column in order, so the assertions
            // see both the kind and the order in which filth was made.
            string FilthAt(int x) => string.Join(",", map.things.OfType<Filth>().Where(f => f.Position.x == x).Select(f => f.def.defName));

            dryad.health.DropBloodFilth();
            dryad.health.DropBloodSmear();
            baseliner.health.DropBloodFilth();
            Assert.Equal("DXR_Filth_DryadSap,DXR_Filth_DryadSapSmear", FilthAt(5));
            // The baseliner's blood is left unchanged, so the sap swap depends on the pawn and not
            // on the filth call.
            Assert.Equal("Filth_Blood", FilthAt(15));

            // Other game code making blood on a dryad's cell, or naming her as the source, makes sap.
            FilthMaker.TryMakeFilth(new IntVec3(5, 0, 21), map, ThingDefOf.Filth_Blood, dryad.LabelIndefinite());
            FilthMaker.TryMakeFilth(dryad.Position, map, ThingDefOf.Filth_BloodSmear);
            Assert.Equal("DXR_Filth_DryadSap,DXR_Filth_DryadSapSmear,DXR_Filth_DryadSap", FilthAt(5));
            // Naming only the baseliner as the source, on a cell away from any dryad, leaves
            // ordinary blood.
            FilthMaker.TryMakeFilth(new IntVec3(30, 0, 30), map, ThingDefOf.Filth_Blood, new[] { baseliner.LabelIndefinite() });
            Assert.Equal("Filth_Blood", FilthAt(30));
        }
    }
}
