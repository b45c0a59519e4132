/*
 * Each test builds a fresh game, kills a pawn carrying a dryad seed hediff, advances time and
 * checks what follows: the letters sent, hediffs, faction, relations, memories of nearby pawns,
 * funeral obligations and behaviour across save and load. The helpers make an ideo with funeral
 * precepts and install it as the player's primary ideo, spawn seeded pawns, and read back letter
 * labels, memory def names and the count of active ritual obligations. Timing rests on
 * DormancyTicks: a test ticks one short of it to see the corpse still held, then 250 more ticks to
 * see the result.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;
using static DryadXenotypeRework.Tests.TestStart;

namespace DryadXenotypeRework.Tests
{
    public class SeedRevivalTests
    {
        /// <summary>
        /// Length of dormancy these tests expect. A revival check runs from just before this mark
        /// to up to 250 ticks past it, so the wake-up is only pinned to that window, not to an
        /// exact tick.
        /// </summary>
        private const int DormancyTicks = 45000;

        /// <summary>
        /// The two funeral precepts are what Obligations later counts, so a death under this ideo
        /// can raise a funeral obligation. Setting it as the primary ideo makes the player colony
        /// follow it.
        /// </summary>
        private static Ideo PlayerIdeo(string meme)
        {
            Ideo ideo = new Ideo();
            ideo.memes.Add(DefDatabase<MemeDef>.GetNamed(meme));
            ideo.AddPrecept(PreceptDefOf.Funeral);
            ideo.AddPrecept(PreceptDefOf.FuneralNoCorpse);
            Player.ideos.PrimaryIdeo = ideo;
            return ideo;
        }

        /// <summary>
        /// Adds up active obligations across every ritual precept. The tests expect 0 while a seed
        /// holds the corpse and at least 1 once the death is final.
        /// </summary>
        private static int Obligations(Ideo ideo) => ideo.PreceptsListForReading.OfType<Precept_Ritual>().Sum(r => r.activeObligations.Count);

        /// <summary>
        /// Labels come back in stack order, so assertions on the first or last entry check the
        /// order the letters were sent in.
        /// </summary>
        private static List<string> Letters() => Find.LetterStack.LettersListForReading.Select(l => (string)l.label).ToList();

        private static string[] Memories(Pawn pawn) => pawn.needs.mood.thoughts.memories.Memories.Select(m => m.def.defName).ToArray();

        /// <summary>
        /// Defaults to the Dryad xenotype, the DXR_DryadSeedImplant hediff and, through MakePawn,
        /// the player faction. A null ideo is assigned as given.
        /// </summary>
        private static Pawn Seeded(Map map, int x, Ideo ideo, XenotypeDef xenotype = null, HediffDef seed = null, Faction faction = null)
        {
            Pawn pawn = Spawn(MakePawn(xenotype ?? Dryad, faction: faction), map, x);
            pawn.Ideo = ideo;
            AddHediff(pawn, seed ?? DryadXenotypeReworkDefOf.DXR_DryadSeedImplant);
            return pawn;
        }

        [Fact]
        public void SeededPawnGoesDormantThenWakesAsADryad()
        {
            Map map = NewGame();
            Ideo ideo = PlayerIdeo("TreeConnection");
            Pawn sleeper = Seeded(map, 10, ideo, XenotypeDefOf.Baseliner);
            BodyPartRecord leftHand = Part(sleeper, "Hand", BodyPartGroupDefOf.LeftHand);
            AddHediff(sleeper, HostHediff("MissingBodyPart"), leftHand);
            Pawn spouse = Spawn(MakePawn(null), map, 12);
            Pawn neighbour = Spawn(MakePawn(null), map, 14);
            spouse.Ideo = neighbour.Ideo = ideo;
            sleeper.relations.AddDirectRelation(PawnRelationDefOf.Spouse, spouse);

            // A seeded death sends "Dryad seed dormant" before the ordinary death letter and adds
            // the dormant seed hediff. No funeral obligation is raised yet.
            sleeper.Kill(null);
            CompRottable rot = sleeper.Corpse.GetComp<CompRottable>();
            Assert.Equal(new[] { "Dryad seed dormant", "Death: " + sleeper.LabelShort }, Letters());
            Assert.True(Has(sleeper, DryadXenotypeReworkDefOf.DXR_DryadDormantSeed));
            Assert.Equal(0, Obligations(ideo));

            // One tick before dormancy ends the pawn is still dead, and the corpse's rot progress
            // has been held at zero the whole time.
            Tick(DormancyTicks - 1);
            Assert.True(sleeper.Dead);
            Assert.Equal(0f, rot.rotProgress);
            Assert.Equal("Held by a dormant seed", rot.CompInspectStringExtra());

            // This reaches 45249 ticks in total. By then the baseliner has woken as a female
            // Dryad, although MakePawn forces male. It keeps the player faction, its spouse and
            // the missing hand on the same body part record. The seed has been replaced by the
            // exhausted gland; sorting names descending puts "MissingBodyPart" before "DXR_…".
            Tick(250);
            Assert.False(sleeper.Dead);
            Assert.Equal(Dryad, sleeper.genes.Xenotype);
            Assert.Equal(Gender.Female, sleeper.gender);
            Assert.Same(Player, sleeper.Faction);
            Assert.True(sleeper.Spawned);
            Assert.Equal(
                new[] { "MissingBodyPart", "DXR_ExhaustedHeartwoodGland" },
                sleeper.health.hediffSet.hediffs.Select(h => h.def.defName).OrderByDescending(n => n));
            Assert.Same(leftHand, sleeper.health.hediffSet.GetFirstHediffOfDef(HostHediff("MissingBodyPart")).Part);
            Assert.True(sleeper.relations.DirectRelationExists(PawnRelationDefOf.Spouse, spouse));
            Assert.Equal("Dryad reawakened", Letters().Last());
            // The spouse gets the loved-one and bonded-opinion memories and the neighbour the
            // unsettled and uneasy ones. Both also get the TreeSacred memory, because the ideo
            // holds the TreeConnection meme.
            Assert.Equal(new[] { "DXR_DryadReawakeningLovedOne", "DXR_DryadReawakeningBondedOpinion", "DXR_DryadReawakeningTreeSacred" }, Memories(spouse));
            Assert.Equal(new[] { "DXR_DryadReawakeningUnsettled", "DXR_DryadReawakeningUneasyOpinion", "DXR_DryadReawakeningTreeSacred" }, Memories(neighbour));
            Assert.Equal(10, spouse.relations.OpinionOf(sleeper));

            // The gland is spent: a second death stays a death.
            sleeper.Kill(null);
            // Nothing holds the corpse this time, so the pawn is still dead after a full dormancy
            // and the funeral obligation appears.
            Tick(DormancyTicks + 250);
            Assert.True(sleeper.Dead);
            Assert.Equal(1, Obligations(ideo));
        }

        [Fact]
        public void IdeologyDecidesTheBelieversMemory()
        {
            // HumanPrimacy is added to every ideo. The first two cases therefore check that their
            // own meme decides the believer's last memory over HumanPrimacy.
            foreach ((string meme, string thought) in new[] { ("FleshPurity", "FleshProfaned"), ("NaturePrimacy", "NatureRenewal"), ("HumanPrimacy", "HumanityDiminished") })
            {
                Map map = NewGame();
                Ideo ideo = PlayerIdeo(meme);
                ideo.memes.Add(DefDatabase<MemeDef>.GetNamed("HumanPrimacy"));
                Pawn sleeper = Seeded(map, 10, ideo);
                Pawn believer = Spawn(MakePawn(null), map, 14);
                believer.Ideo = ideo;
                sleeper.Kill(null);
                Tick(DormancyTicks + 250);
                Assert.Equal("DXR_DryadReawakening" + thought, Memories(believer).Last());
            }
        }

        [Fact]
        public void EachCancellationSendsItsLetterAndReleasesTheFuneral()
        {
            // Each case uses the DXR_CorpseSeedAnchor seed. "child" sets age 12 before death.
            // "lost" despawns the corpse and clears its holder so the body is nowhere.
            // "desiccated" sets rot progress to 30 days of ticks.
            foreach ((string way, string reason) in new[]
            {
                ("destroyed", "the body was destroyed."),
                ("lost", "the body was lost."),
                ("desiccated", "the body has dried out."),
                ("child", "the body is too young to carry a dryad.")
            })
            {
                Map map = NewGame();
                Ideo ideo = PlayerIdeo("TreeConnection");
                Pawn victim = Seeded(map, 10, ideo, seed: DryadXenotypeReworkDefOf.DXR_CorpseSeedAnchor);
                if (way == "child")
                {
                    victim.ageTracker.AgeBiologicalYearsFloat = 12f;
                }

                victim.Kill(null);
                Corpse corpse = victim.Corpse;
                switch (way)
                {
                    case "destroyed":
                        corpse.Destroy();
                        break;
                    case "lost":
                        corpse.DeSpawn();
                        victim.parentHolder = null;
                        break;
                    case "desiccated":
                        corpse.GetComp<CompRottable>().rotProgress = 30 * GenDate.TicksPerDay;
                        break;
                }

                Tick(DormancyTicks + 250);
                Assert.True(victim.Dead);
                Letter failed = Find.LetterStack.LettersListForReading.Single(letter => letter.label == "Dryad seed failed");
                Assert.Equal($"The heartwood seed in {victim.LabelShort} will not wake: {reason}", (string)failed.text);
                // After a failed seed the dormant hediff is gone and the funeral obligation has
                // been raised. One hediff remains, except in the child case, where none does.
                Assert.True(Obligations(ideo) > 0, way);
                Assert.False(Has(victim, DryadXenotypeReworkDefOf.DXR_DryadDormantSeed));
                Assert.Equal(way == "child" ? 0 : 1, victim.health.hediffSet.hediffs.Count);
            }
        }

        /// <summary>
        /// Capture takes the pawn with both other arguments null. The scar is removed only after
        /// capture, so Restore has to rebuild it from the retained copy as permanent and not
        /// bleeding.
        /// </summary>
        [Fact]
        public void RetainedScarIsRestoredPermanent()
        {
            Map map = NewGame();
            Pawn pawn = Spawn(MakePawn(Dryad), map, 10);
            Hediff scar = AddHediff(pawn, HostHediff("Cut"), Part(pawn, "Hand", BodyPartGroupDefOf.LeftHand));
            ((HediffWithComps)scar).TryGetComp<HediffComp_GetsPermanent>().IsPermanent = true;
            var retained = new DryadRevivalRetentionState();
            retained.Capture(pawn, null, null);

            // The host can drop a scar on resurrection; the retained copy must come back as a scar.
            pawn.health.RemoveHediff(scar);
            retained.Restore(pawn);
            Hediff restored = pawn.health.hediffSet.GetFirstHediffOfDef(HostHediff("Cut"));
            Assert.True(restored.IsPermanent());
            Assert.Equal(0f, restored.BleedRate);
        }

        /// <summary>
        /// Two revivals are pending: a player-faction Dryad with no ideo, and a baseliner in the
        /// Wrath of the Grove faction carrying the encounter anchor. After 10000 ticks the game is
        /// saved and loaded, and the pawns are re-read from the loaded map's corpses. The first
        /// check lands at 44750 total ticks (still dead) and the second at 45250 (alive), with each
        /// pawn keeping its own faction.
        /// </summary>
        [Fact]
        public void PendingRevivalSurvivesSaveAndLoad()
        {
            Map map = NewGame();
            Pawn sleeper = Seeded(map, 10, null);
            Faction wrath = Find.FactionManager.Add(DefDatabase<FactionDef>.GetNamed("DXR_WrathOfTheGrove"));
            Seeded(map, 20, null, XenotypeDefOf.Baseliner, DryadXenotypeReworkDefOf.DXR_DryadSeedEncounterAnchor, wrath).Kill(null);
            sleeper.Kill(null);
            Tick(10000);
            string save = Path.GetTempFileName();
            GameDataSaveLoader.SaveGame(save);
            GameDataSaveLoader.LoadGame(save);

            List<Corpse> corpses = Find.Maps[0].things.OfType<Corpse>().ToList();
            Assert.All(corpses, corpse => Assert.Equal("Held by a dormant seed", corpse.GetComp<CompRottable>().CompInspectStringExtra()));
            List<Pawn> loaded = corpses.Select(corpse => corpse.InnerPawn).ToList();
            Tick(DormancyTicks - 10000 - 250);
            Assert.All(loaded, pawn => Assert.True(pawn.Dead));
            Tick(500);
            Assert.All(loaded, pawn => Assert.False(pawn.Dead));
            Assert.All(loaded, pawn => Assert.Equal(Dryad, pawn.genes.Xenotype));
            Assert.All(loaded, pawn => Assert.True(Has(pawn, DryadXenotypeReworkDefOf.DXR_ExhaustedHeartwoodGland)));
            Assert.Equal(new[] { "DXR_WrathOfTheGrove", "PlayerColony" }, loaded.Select(pawn => pawn.Faction.def.defName).OrderBy(n => n));
        }
    }
}
