// Stand-in for the host's def classes and DefOf holders that the mod reads; not the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RimWorld;
using Verse;

namespace Verse
{
    public class ThingDef : Def
    {
        public Type thingClass;
        public RaceProperties race;
        public List<Tool> tools;
        public List<CompProperties> comps = new List<CompProperties>();
        public ThingCategory category;
        public int stackLimit = 1;
        public GraphicData graphicData;
        /// <summary>
        /// Always 0 in this stub, while the game takes a thing's altitude from its def's altitude
        /// layer.
        /// </summary>
        public float Altitude => 0f;
    }

    /// <summary>Only names the texture; nothing is drawn.</summary>
    public class GraphicData
    {
        public string texPath;
        public Type graphicClass;
    }

    public class Graphic_Single { }

    public class RaceProperties
    {
        public bool humanlike;
        public bool animal;
        public bool hasGenders = true;
        public BodyDef body;
        public ThingDef bloodDef;
        public ThingDef bloodSmearDef;
        public bool Humanlike => humanlike;
        public bool Animal => animal;
        public ThingDef BloodDef => bloodDef;
        public ThingDef BloodSmearDef => bloodSmearDef;
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public List<HediffCompProperties> comps;
        public float initialSeverity = 1f;
        public bool isBad;
    }

    public class HediffCompProperties
    {
        public Type compClass;
    }

    public class GeneDef : Def
    {
        public Type geneClass = typeof(Gene);
    }

    public class BodyPartDef : Def { }
    public class BodyPartGroupDef : Def { }
    public class ToolCapacityDef : Def { }
    public class MessageTypeDef : Def { }
    public class LetterDef : Def { }

    public class PawnKindDef : Def
    {
        public ThingDef race;
    }

    public class ThingDefCountClass
    {
        public ThingDef thingDef;
        public int count = 1;
    }

    public class RecipeDef : Def
    {
        public float workAmount;
        public List<ThingDefCountClass> products;
    }

    public class BodyDef : Def
    {
        public BodyPartRecord corePart;
        private List<BodyPartRecord> allParts;

        public List<BodyPartRecord> AllParts
        {
            get
            {
                if (allParts == null)
                {
                    allParts = new List<BodyPartRecord>();
                    Collect(corePart, null);
                }
                return allParts;
            }
        }

        private void Collect(BodyPartRecord part, BodyPartRecord parent)
        {
            if (part == null) return;
            part.parent = parent;
            part.Index = allParts.Count;
            allParts.Add(part);
            foreach (BodyPartRecord child in part.parts) Collect(child, part);
        }
    }

    public class BodyPartRecord
    {
        public BodyPartDef def;
        public List<BodyPartRecord> parts = new List<BodyPartRecord>();
        public List<BodyPartGroupDef> groups = new List<BodyPartGroupDef>();
        public BodyPartRecord parent;
        public int Index { get; internal set; }
        public bool IsInGroup(BodyPartGroupDef group) => groups.Contains(group);
        public override string ToString() => def?.defName + "[" + Index + "]";
    }

    public class Tool
    {
        public string id;
        public string label;
        public string labelNoLocation;
        public List<ToolCapacityDef> capacities = new List<ToolCapacityDef>();
        public float power;
        public float cooldownTime;
        public BodyPartGroupDef linkedBodyPartsGroup;
        public bool alwaysTreatAsWeapon;
        public void PostLoad() { id ??= label; }
    }

    public struct IntRange
    {
        public int min, max;
        public IntRange(int min, int max) { this.min = min; this.max = max; }
        public int RandomInRange => Rand.RangeInclusive(min, max);
        public override string ToString() => min + "~" + max;
    }
}

namespace RimWorld
{
    public class XenotypeDef : Def
    {
        public List<GeneDef> genes = new List<GeneDef>();
        public bool inheritable;
    }

    public class ThoughtDef : Def
    {
        public Type thoughtClass;
        public float durationDays;
        public List<ThoughtStage> stages;
    }

    public class ThoughtStage
    {
        public string label;
        public string description;
        public float baseMoodEffect;
        public float baseOpinionOffset;
    }

    public enum ToStringNumberSense { Undefined, Absolute, Offset, Factor }

    public class StatDef : Def
    {
        public float defaultBaseValue;
        private StatWorker worker;

        public StatWorker Worker => worker ??= new StatWorker(this);

        public string ValueToString(float value, ToStringNumberSense sense = ToStringNumberSense.Absolute, bool finalized = true)
        {
            // Every stat prints as a plain number with up to two decimals, and finalized is
            // ignored; the game formats by the stat's own style, such as a percentage.
            string text = value.ToString("0.##", CultureInfo.InvariantCulture);
            return sense == ToStringNumberSense.Offset && value >= 0f ? "+" + text : text;
        }
    }

    public class FactionDef : Def
    {
        public bool isPlayer;
        public float settlementGenerationWeight;
        public int requiredCountAtGameStart;
        public int startingCountAtWorldCreation;
        public int maxConfigurableAtWorldCreation = -1;
        public PawnKindDef basicMemberKind;
    }

    public class BiomeDef : Def { }
    public class MemeDef : Def { }
    public class FurDef : Def { }
    public class BodyTypeDef : Def { }
    public class PawnGroupKindDef : Def { }

    public class PreceptDef : Def
    {
        public Type preceptClass = typeof(Precept);
        public string extraTextPawnDeathLetter;
    }

    public class PawnRelationDef : Def
    {
        public bool familyByBloodRelation;
        public bool reflexive;
    }

    public class MutantDef : Def
    {
        public ThingDef bloodDef;
        public ThingDef bloodSmearDef;
    }

    [DefOf] public static class XenotypeDefOf { public static XenotypeDef Baseliner; }
    [DefOf] public static class ThingDefOf { public static ThingDef Human, Filth_Blood, Filth_BloodSmear; }
    [DefOf] public static class HediffDefOf { public static HediffDef ShamblerCorpse; }
    [DefOf] public static class PreceptDefOf { public static PreceptDef Funeral, FuneralNoCorpse; }
    [DefOf] public static class MessageTypeDefOf { public static MessageTypeDef PositiveEvent, NeutralEvent, RejectInput, PawnDeath; }
    [DefOf] public static class LetterDefOf { public static LetterDef Death, NeutralEvent; }
    [DefOf] public static class PawnRelationDefOf { public static PawnRelationDef Spouse, Lover, Fiance; }
    [DefOf] public static class PawnGroupKindDefOf { public static PawnGroupKindDef Combat; }
    [DefOf] public static class BodyTypeDefOf { public static BodyTypeDef Female, Male; }
    [DefOf] public static class BodyPartDefOf { public static BodyPartDef Torso; }
    [DefOf] public static class BodyPartGroupDefOf { public static BodyPartGroupDef LeftHand, RightHand; }

    public struct StatRequest
    {
        public Thing Thing { get; private set; }
        public bool HasThing => Thing != null;
        public static StatRequest For(Thing thing) => new StatRequest { Thing = thing };
    }

    public class StatWorker
    {
        private StatDef stat;
        public StatWorker(StatDef stat) { this.stat = stat; }

        /// <summary>
        /// Returns the def's base value whatever the request, while the game adds the pawn's
        /// offsets and factors from genes, hediffs, gear and stat parts.
        /// </summary>
        public virtual float GetValueUnfinalized(StatRequest req, bool applyPostProcess = true) => stat.defaultBaseValue;

        public virtual string GetExplanationUnfinalized(StatRequest req, ToStringNumberSense numberSense)
        {
            // Only the base line is written; the game's explanation also lists each offset and
            // factor that applies.
            return "Base value: " + stat.ValueToString(stat.defaultBaseValue, numberSense);
        }
    }

    public static class StatExtension
    {
        /// <summary>
        /// Skips the finalizing step and caching of the game's GetStatValue, so no minimum, maximum
        /// or post-process curve is applied.
        /// </summary>
        public static float GetStatValue(this Thing thing, StatDef stat) => stat.Worker.GetValueUnfinalized(StatRequest.For(thing));
    }
}
