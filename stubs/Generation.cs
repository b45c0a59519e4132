// Stand-in for the host's pawn generation and group making; not the game. A pawn is made from its
// kind's race, aged, given a faction and xenotype, then named, in the host's order.
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace RimWorld
{
    public struct PawnGenerationRequest
    {
        public PawnKindDef KindDef { get; set; }
        public Faction Faction { get; set; }
        public float? FixedBiologicalAge { get; set; }
        public XenotypeDef ForcedXenotype { get; set; }
        public Gender? FixedGender { get; set; }

        public PawnGenerationRequest(PawnKindDef kind, Faction faction = null) : this()
        {
            KindDef = kind;
            Faction = faction;
        }
    }

    public static class PawnGenerator
    {
        public static Pawn GeneratePawn(PawnGenerationRequest request)
        {
            Pawn pawn = (Pawn)ThingMaker.MakeThing(request.KindDef.race);
            pawn.kindDef = request.KindDef;
            pawn.gender = request.FixedGender ?? (Rand.Chance(0.5f) ? Gender.Male : Gender.Female);
            pawn.ageTracker.AgeBiologicalYearsFloat = request.FixedBiologicalAge ?? Rand.Range(15f, 60f);
            pawn.SetFaction(request.Faction);
            XenotypeDef xenotype = request.ForcedXenotype;
            if (request.Faction == null)
            {
                AdjustXenotypeForFactionlessPawn(pawn, ref xenotype);
            }
            pawn.genes.SetXenotypeDirect(xenotype ?? XenotypeDefOf.Baseliner);
            PawnBioAndNameGenerator.GiveAppropriateBioAndNameTo(pawn, request.Faction?.def, request, xenotype);
            return pawn;
        }

        /// <summary>A factionless pawn with no forced xenotype gets any loaded xenotype.</summary>
        private static void AdjustXenotypeForFactionlessPawn(Pawn pawn, ref XenotypeDef xenotype)
        {
            if (xenotype == null)
            {
                List<XenotypeDef> xenotypes = DefDatabase<XenotypeDef>.AllDefsListForReading;
                xenotype = xenotypes[Rand.Range(0, xenotypes.Count)];
            }
        }
    }

    public static class PawnBioAndNameGenerator
    {
        public static void GiveAppropriateBioAndNameTo(Pawn pawn, FactionDef factionType, PawnGenerationRequest request, XenotypeDef xenotype)
        {
            pawn.Name = new NameSingle((pawn.gender == Gender.Female ? "Ida" : "Ivo") + pawn.thingIDNumber);
            pawn.story.bodyType = pawn.gender == Gender.Female ? BodyTypeDefOf.Female : BodyTypeDefOf.Male;
        }
    }

    public class PawnGroupMakerParms
    {
        public PawnGroupKindDef groupKind;
        public Faction faction;
        public float points;
    }

    public static class PawnGroupMakerUtility
    {
        /// <summary>One member of the faction's basic kind per hundred points, made as the sequence is read.</summary>
        public static IEnumerable<Pawn> GeneratePawns(PawnGroupMakerParms parms, bool warnOnZeroResults = true)
        {
            return Enumerable.Range(0, System.Math.Max(1, (int)(parms.points / 100f)))
                .Select(_ => PawnGenerator.GeneratePawn(new PawnGenerationRequest(parms.faction.def.basicMemberKind, parms.faction)));
        }
    }
}
