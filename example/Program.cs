// The example start: does only the host's part. It constructs the mod on its folder, loads the
// shipped defs and keys with the stand-in host in stubs/, makes a game with a map, pawns and
// factions, then drives each of the mod's jobs through the host's own calls and prints the result.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DryadXenotypeRework;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

// Finds the mod folder, loads the core pack and the mod, then runs the numbered jobs 1 to 13 and
// prints each input and result through Job. Job 9 runs before 3, because the grove factions it
// generates supply the faction that MakePawn builds their members from. All jobs share one game:
// the settings saved in job 1 set the seed interval that job 13 waits on, and the player ideo made
// before job 9 carries the funeral precept counted in job 12. The save and load in job 12 replaces
// the game's objects, so the map and pawns used afterwards are fetched again after loading.
string modRoot = Directory.GetCurrentDirectory();
while (!File.Exists(Path.Combine(modRoot, "About", "About.xml")))
{
    // Climbs one folder at a time until one holds About/About.xml; at the filesystem root
    // GetDirectoryName returns null and the run stops with this exception.
    modRoot = Path.GetDirectoryName(modRoot) ?? throw new DirectoryNotFoundException("Run from inside the mod folder.");
}

// The config folder goes under the temp directory and is wiped first, so the settings read back in
// job 1 can only come from what this run wrote.
GenFilePaths.ConfigFolderPath = Path.Combine(Path.GetTempPath(), "dxr-example", "Config");
if (Directory.Exists(GenFilePaths.ConfigFolderPath)) Directory.Delete(GenFilePaths.ConfigFolderPath, true);

// 1. Mod start and settings page.
ModContentPack corePack = new ModContentPack(Path.Combine(modRoot, "stubs", "Core"), "ludeon.rimworld", typeof(Def).Assembly);
// The mod pack is given the mod's own assembly, the one that holds DryadXenotypeReworkMod and the
// DefOf class checked below.
ModContentPack modPack = new ModContentPack(modRoot, "dxr.dryadxenotyperework", typeof(DryadXenotypeReworkMod).Assembly);
// Mods must be loaded before play data: the defs and keyed strings counted in job 1 only exist
// after LoadAllPlayData.
LoadedModManager.LoadAllActiveMods(corePack, modPack);
PlayDataLoader.LoadAllPlayData();
int patchedMethods = Harmony.GetAllPatchedMethods().Count();
// Any public static field of the mod's DefOf class that is still null after loading had no def of
// its name, and is counted as unbound.
int unbound = typeof(DryadXenotypeReworkDefOf).GetFields().Count(f => f.GetValue(null) == null);
Job(1, "mod constructed on " + modPack.FolderName + ", defs and keys loaded",
    $"{patchedMethods} patched methods, {DefDatabase<Def>.AllDefs.Count()} defs, {LanguageDatabase.Keyed.Count} keys, {unbound} unbound DefOf fields, {Log.Warnings.Count} warnings, {Log.Errors.Count} errors");
// Single throws unless exactly one loaded handle is a DryadXenotypeReworkMod.
Mod modHandle = LoadedModManager.ModHandles.OfType<DryadXenotypeReworkMod>().Single();
// Preset answers for the settings page's widgets, keyed by their labels: the slider comes back as
// 3 days and the checkbox as ticked.
Listing_Standard.UserInput["Days between dryad seeds"] = 3;
Listing_Standard.UserInput["Create both grove factions"] = true;
modHandle.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 400f));
modHandle.WriteSettings();
// A second construction reads the settings file just written, so the seedIntervalDays printed next
// shows what survived the save; the patched-method count shows whether patching repeated.
new DryadXenotypeReworkMod(modPack);
Job(1, "settings page: seed interval slider set to 3 days, saved, mod constructed again",
    $"read back seedIntervalDays = {DryadXenotypeReworkMod.Settings.seedIntervalDays}; patched methods still {Harmony.GetAllPatchedMethods().Count()}");

// 2. Old def names.
foreach ((Type type, string oldName) in new[] { (typeof(ThingDef), "DXR_HeartwoodResin"), (typeof(ThingDef), "DXR_DryadOrgan"), (typeof(ThingDef), "DXR_DryadicOrgan"), (typeof(RecipeDef), "Make_DXR_DryadOrgan"), (typeof(RecipeDef), "Make_DXR_DryadicOrgan"), (typeof(XenotypeDef), "DXR_WildDryad") })
{
    // Each old name is mapped to its current one, then looked up to show whether a def of the new
    // name was actually loaded.
    string newName = BackCompatibility.BackCompatibleDefName(type, oldName);
    Job(2, $"{type.Name} {oldName}", $"{newName} (loaded: {DefRegistry.Find(type, newName) != null})");
}

// The game: a world of forest and desert tiles, the player faction, the world-start factions, a home map.
Current.Game = new Game();
for (int i = 0; i < 12; i++)
{
    // i % 4 cycles through the first four loaded biomes, so 12 tiles give each of them three
    // tiles; fewer than four biome defs would throw here.
    Find.WorldGrid.tiles.Add(new Tile { biome = DefDatabase<BiomeDef>.AllDefsListForReading[i % 4] });
}
Faction player = Find.FactionManager.Add(DefDatabase<FactionDef>.GetNamed("PlayerColony"));
Ideo ideo = new Ideo();
ideo.memes.Add(DefDatabase<MemeDef>.GetNamed("TreeConnection"));
// The funeral precept gives job 12 its obligation count.
ideo.AddPrecept(PreceptDefOf.Funeral);
player.ideos.PrimaryIdeo = ideo;

// 9. Grove factions.
FactionGenerator.GenerateFactionsIntoWorldLayer(new PlanetLayer());
foreach (string groveName in new[] { "DXR_DryadEnclave", "DXR_WrathOfTheGrove" })
{
    FactionDef grove = DefDatabase<FactionDef>.GetNamed(groveName);
    IEnumerable<string> biomes = Find.WorldObjects.Settlements.Where(s => s.Faction.def == grove).Select(s => Find.WorldGrid[s.Tile].PrimaryBiome.defName);
    Job(9, $"{groveName}, restrict biomes on, require at start on",
        $"weight {grove.settlementGenerationWeight}, required {grove.requiredCountAtGameStart}, starting {grove.startingCountAtWorldCreation}, settlements on {string.Join(", ", biomes)}");
}
// First throws if world generation produced no faction of that def.
Faction enclave = Find.FactionManager.AllFactionsListForReading.First(f => f.def.defName == "DXR_DryadEnclave");
Faction wrath = Find.FactionManager.AllFactionsListForReading.First(f => f.def.defName == "DXR_WrathOfTheGrove");
Map map = Current.Game.AddMap(40, 40, true);
Current.ProgramState = ProgramState.Playing;

// A negative x leaves the pawn unspawned; otherwise it stands on row z = 20 at column x. The
// gender is always forced male, so job 3 can count any female as a change made after the request.
Pawn MakePawn(Faction faction, XenotypeDef xenotype, float age, int x)
{
    Pawn pawn = PawnGenerator.GeneratePawn(new PawnGenerationRequest(faction.def.basicMemberKind, faction) { ForcedXenotype = xenotype, FixedBiologicalAge = age, FixedGender = Gender.Male });
    if (x >= 0) GenSpawn.Spawn(pawn, new IntVec3(x, 0, 20), map);
    return pawn;
}
XenotypeDef dryad = DryadXenotypeReworkDefOf.DXR_Dryad;

// 3 and 5. Generated dryads.
List<Pawn> generated = Enumerable.Range(0, 200).Select(_ => MakePawn(enclave, dryad, 30f, -1)).ToList();
Job(3, "200 adult dryads generated with a fixed male gender", $"{generated.Count(p => p.gender == Gender.Female)} female");
Job(5, "the same 200 dryads", $"{generated.Count(p => p.health.hediffSet.HasHediff(DryadXenotypeReworkDefOf.DXR_ExhaustedHeartwoodGland))} carry an exhausted heartwood gland");

// 4. Children.
Pawn child = MakePawn(enclave, dryad, 10f, -1);
Job(4, "dryad generated at age 10", $"xenotype {child.genes.Xenotype.defName}, hediffs [{string.Join(", ", child.health.hediffSet.hediffs.Select(h => h.def.defName))}]");
Pawn teen = MakePawn(player, null, 16f, -1);
teen.genes.SetXenotype(dryad);
Job(4, "SetXenotype(DXR_Dryad) on a 16-year-old", $"xenotype {teen.genes.Xenotype.defName}");

// 6. Hostile grove combat groups.
foreach (Faction faction in new[] { wrath, enclave })
{
    // 20000 points asks for a large group, so the implant count covers many members of each grove
    // faction.
    List<Pawn> group = PawnGroupMakerUtility.GeneratePawns(new PawnGroupMakerParms { groupKind = PawnGroupKindDefOf.Combat, faction = faction, points = 20000f }).ToList();
    Job(6, $"combat group of {group.Count} for {faction.def.defName}", $"{group.Count(p => p.health.hediffSet.HasHediff(DryadXenotypeReworkDefOf.DXR_DryadSeedImplant))} got DXR_DryadSeedImplant");
}

// 7 and 8. Anatomy stats and branch tools.
Pawn sylva = MakePawn(player, dryad, 30f, 10);
foreach (string statName in new[] { "ImmunityGainSpeed", "ToxicResistance", "SocialImpact" })
{
    StatDef stat = DefDatabase<StatDef>.GetNamed(statName);
    // Line breaks in the explanation become " | " so each stat prints on one line.
    Job(7, $"dryad {sylva.LabelShort}, {statName}", $"{sylva.GetStatValue(stat)}; explanation: {stat.Worker.GetExplanationUnfinalized(StatRequest.For(sylva), ToStringNumberSense.Absolute).Replace("\n", " | ")}");
}
// Lists the label of the tool behind each of the pawn's verbs.
string Verbs(Pawn pawn) => string.Join(", ", pawn.verbTracker.AllVerbs.Select(v => v.tool.label));
Job(8, "dryad verbs", Verbs(sylva));
// The left hand is the Hand part in the LeftHand group; marking it missing shows whether its
// tool's verb is dropped.
BodyPartRecord leftHand = sylva.RaceProps.body.AllParts.First(p => p.def.defName == "Hand" && p.IsInGroup(BodyPartGroupDefOf.LeftHand));
sylva.health.AddHediff(HediffMaker.MakeHediff(DefDatabase<HediffDef>.GetNamed("MissingBodyPart"), sylva, leftHand), leftHand);
Job(8, "left hand lost", Verbs(sylva));
Pawn baseliner = MakePawn(player, null, 30f, 12);
Job(8, "baseliner verbs", Verbs(baseliner));

// 10. Gene machinery.
GeneSet geneSet = GeneUtility.GenerateGeneSet(7);
Job(10, "gene set generated from every loaded gene", string.Join(", ", geneSet.GenesListForReading.Select(g => g.defName)));
Building_GeneExtractor extractor = (Building_GeneExtractor)GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("GeneExtractor")), new IntVec3(30, 0, 30), map);
Job(10, "gene extractor offered the dryad", $"accepted {extractor.CanAcceptPawn(sylva).Accepted}");
Genepack genepack = new Genepack();
genepack.Initialize(new List<GeneDef> { DryadXenotypeReworkDefOf.DXR_SapBlood });
Job(10, "genepack initialized with DXR_SapBlood", "holds " + string.Join(", ", genepack.GeneSet.GenesListForReading.Select(g => g.defName)));
// Adding the gene once more makes the pack list DXR_SapBlood twice when the assembler receives it.
genepack.GeneSet.AddGene(DryadXenotypeReworkDefOf.DXR_SapBlood);
Building_GeneAssembler assembler = (Building_GeneAssembler)GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("GeneAssembler")), new IntVec3(34, 0, 30), map);
assembler.Start(new List<Genepack> { genepack }, "sapkin");
// Last throws if no message has been received by this point.
Job(10, "assembler started with a pack holding DXR_SapBlood", $"started {assembler.genepacksToRecombine != null}; message: {Messages.Received.Last().text}");
Xenogerm xenogerm = (Xenogerm)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Xenogerm"));
xenogerm.SetTargetPawn(sylva);
// LastOrDefault and ?. keep this line from throwing when there is no message or no target.
Job(10, "xenogerm targeted at the dryad", "target " + (xenogerm.targetPawn?.LabelShort ?? "none") + "; message: " + Messages.Received.LastOrDefault()?.text);
// The dryad is the selected pawn and the baseliner the clicked one, so the option asks the dryad
// to absorb the baseliner's xenogerm; a null action means the option is shown disabled.
FloatMenuOption absorb = new FloatMenuOptionProvider_Xenogerm().GetSingleOptionFor(baseliner, new FloatMenuContext { selectedPawns = { sylva } });
Job(10, "dryad selected, baseliner clicked: absorb option", absorb?.Label + (absorb?.action == null ? " (disabled)" : ""));

// 11. Sap filth.
sylva.health.DropBloodFilth();
baseliner.health.DropBloodFilth();
Job(11, "dryad and baseliner bleed", string.Join(", ", map.things.OfType<Filth>().Select(f => f.def.defName)));

// 12. Seed revival.
Pawn revived = MakePawn(player, dryad, 30f, 20);
revived.Ideo = ideo;
BodyPartRecord torso = revived.RaceProps.body.corePart;
revived.health.AddHediff(HediffMaker.MakeHediff(DryadXenotypeReworkDefOf.DXR_DryadSeedImplant, revived, torso), torso);
Pawn spouse = MakePawn(player, null, 30f, 22);
spouse.Ideo = ideo;
revived.relations.AddDirectRelation(PawnRelationDefOf.Spouse, spouse);
DryadRevivalManager manager = Current.Game.GetComponent<DryadRevivalManager>();
// Reads the manager's private pendingPawns list by reflection; it is read afresh on each call, so
// it follows the manager stored in the variable at that moment.
List<Pawn> Pending() => (List<Pawn>)typeof(DryadRevivalManager).GetField("pendingPawns", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(manager);
revived.Kill(null);
// The corpse is kept before ticking, so its rot can be read once the revival has run.
Corpse corpse = revived.Corpse;
Job(12, $"dryad {revived.LabelShort} with a seed implant killed at tick {Find.TickManager.TicksGame}",
    $"letters [{string.Join(" | ", Find.LetterStack.LettersListForReading.Select(l => l.label))}], dormant marker {revived.health.hediffSet.HasHediff(DryadXenotypeReworkDefOf.DXR_DryadDormantSeed)}, registered {Pending().Contains(revived)}, funeral obligations {((Precept_Ritual)ideo.GetPrecept(PreceptDefOf.Funeral)).activeObligations.Count}");
// 30000 ticks is half of the 60000-tick day.
for (int i = 0; i < 30000; i++) Find.TickManager.DoSingleTick();
Job(12, "half a day later", $"corpse rot {corpse.GetComp<CompRottable>().rotProgress}, inspect: {corpse.GetComp<CompRottable>().CompInspectStringExtra()}");
string savePath = Path.Combine(Path.GetTempPath(), "dxr-example", "save.xml");
GameDataSaveLoader.SaveGame(savePath);
GameDataSaveLoader.LoadGame(savePath);
// Loading replaces the game, so the map, the manager and the pending pawn are taken again from the
// loaded game.
map = Find.Maps[0];
manager = Current.Game.GetComponent<DryadRevivalManager>();
// Single throws unless exactly one revival survived the save.
revived = Pending().Single();
// The spouse is found again by label among the loaded map's pawns and given the ideo object built
// before the save.
spouse = map.mapPawns.AllPawnsSpawned.First(p => p.LabelShort == spouse.LabelShort);
spouse.Ideo = ideo;
Job(12, "game saved and loaded", $"pending revivals: {string.Join(", ", Pending().Select(p => p.LabelShort))}");
while (revived.Dead && Find.TickManager.TicksGame < 60000) Find.TickManager.DoSingleTick();
Job(12, $"ticked to {Find.TickManager.TicksGame}",
    $"dead {revived.Dead}, xenotype {revived.genes.Xenotype.defName}, faction {revived.Faction}, hediffs [{string.Join(", ", revived.health.hediffSet.hediffs.Select(h => h.def.defName))}], spouse kept {revived.relations.DirectRelationExists(PawnRelationDefOf.Spouse, spouse)}");
Job(12, "reawakening", $"letter \"{Find.LetterStack.LettersListForReading.Last().label}\", spouse memories [{string.Join(", ", spouse.needs.mood.thoughts.memories.Memories.Select(m => m.def.defName))}]");
// Each case kills a fresh dryad carrying a corpse seed anchor and takes away one condition the
// revival needs; the last letter's text shows how it was cancelled.
foreach (string way in new[] { "body destroyed", "body lost", "desiccated", "invalid host" })
{
    Pawn victim = MakePawn(player, dryad, 30f, 25);
    victim.health.AddHediff(HediffMaker.MakeHediff(DryadXenotypeReworkDefOf.DXR_CorpseSeedAnchor, victim, torso), torso);
    // At 12 the body is too young to count as a host.
    if (way == "invalid host") victim.ageTracker.AgeBiologicalYearsFloat = 12f;
    victim.Kill(null);
    if (way == "body destroyed") victim.Corpse.Destroy();
    // The corpse leaves the map and the pawn's holder is cleared, so the body can no longer be
    // found.
    if (way == "body lost") { victim.Corpse.DeSpawn(); victim.parentHolder = null; }
    // 30 days' worth of rot ticks marks the corpse as fully rotted.
    if (way == "desiccated") victim.Corpse.GetComp<CompRottable>().rotProgress = 30 * GenDate.TicksPerDay;
    // 250 ticks gives the anchor's scheduled check time to run before the letter is read.
    for (int i = 0; i < 250; i++) Find.TickManager.DoSingleTick();
    Job(12, "dryad with a corpse seed killed, " + way, Find.LetterStack.LettersListForReading.Last().text);
}

// 13. Seed production and quickening.
Pawn producer = MakePawn(player, dryad, 30f, 30);
int start = Find.TickManager.TicksGame;
// A seed counts as this dryad's only when within three columns of it.
Thing SeedNearProducer() => map.things.FirstOrDefault(t => t.def == DryadXenotypeReworkDefOf.DXR_DryadSeed && Math.Abs(t.Position.x - producer.Position.x) <= 3);
while (SeedNearProducer() == null && Find.TickManager.TicksGame - start < 10 * GenDate.TicksPerDay) Find.TickManager.DoSingleTick();
Thing seed = SeedNearProducer();
Job(13, $"dryad {producer.LabelShort}, seedIntervalDays {DryadXenotypeReworkMod.Settings.seedIntervalDays}",
    $"seed produced after {(Find.TickManager.TicksGame - start) / (float)GenDate.TicksPerDay:0.00} days at {seed?.Position}");
Pawn sleeper = MakePawn(player, null, 30f, 32);
sleeper.health.AddHediff(HediffMaker.MakeHediff(DryadXenotypeReworkDefOf.DXR_DormantHeartwoodGland, sleeper, torso), torso);
((ThingWithComps)seed).GetComp<CompUsable>().UsedBy(sleeper);
Job(13, $"{sleeper.LabelShort} with a dormant gland uses the seed",
    $"hediffs [{string.Join(", ", sleeper.health.hediffSet.hediffs.Select(h => h.def.defName))}], message \"{Messages.Received.Last().text}\", seed destroyed {seed.Destroyed}");

Console.WriteLine($"Done: {Log.Warnings.Count} warnings, {Log.Errors.Count} errors.");

// Prints the job number and input, then the result on an indented line below.
static void Job(int number, string input, string result) => Console.WriteLine($"[job {number}] {input}\n         -> {result}");
