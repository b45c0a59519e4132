/*
 * Gives code direct access to the mod's defs: RimWorld fills each static field with the def whose
 * defName matches the field name when it resolves DefOf classes.
 */
using RimWorld;
using Verse;

namespace DryadXenotypeRework
{
    [DefOf]
    public static class DryadXenotypeReworkDefOf
    {
        /// <summary>
        /// Each field name must equal a defName in the mod's defs for binding to find it.
        /// </summary>
        public static XenotypeDef DXR_Dryad;
        public static GeneDef DXR_SapBlood;
        public static ThingDef DXR_DryadSeed;
        public static ThingDef DXR_HeartwoodScaffold;
        public static ThingDef DXR_Filth_DryadSap;
        public static ThingDef DXR_Filth_DryadSapSmear;
        public static ThoughtDef DXR_DryadReawakeningUnsettled;
        public static ThoughtDef DXR_DryadReawakeningLovedOne;
        public static ThoughtDef DXR_DryadReawakeningRival;
        public static ThoughtDef DXR_DryadReawakeningUneasyOpinion;
        public static ThoughtDef DXR_DryadReawakeningBondedOpinion;
        public static ThoughtDef DXR_DryadReawakeningRivalOpinion;
        public static HediffDef DXR_CorpseSeedAnchor;
        public static HediffDef DXR_DormantHeartwoodGland;
        public static HediffDef DXR_DryadSeedImplant;
        public static HediffDef DXR_DryadDormantSeed;
        public static HediffDef DXR_ExhaustedHeartwoodGland;
        public static HediffDef DXR_DryadSeedEncounterAnchor;

        /// <summary>
        /// This call lets RimWorld report any use of these fields before they have been bound.
        /// </summary>
        static DryadXenotypeReworkDefOf()
        {
            DefOfHelper.EnsureInitializedInCtor(typeof(DryadXenotypeReworkDefOf));
        }
    }
}
