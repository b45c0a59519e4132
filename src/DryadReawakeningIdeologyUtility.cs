/*
 * Gives a believer a memory about a revived pawn, chosen from the believer's ideology memes when
 * Ideology is active. Meme and thought defs are looked up by name on first use and cached in
 * static fields; a lookup that fails stays null and is retried next time.
 */
using RimWorld;
using Verse;

namespace DryadXenotypeRework
{
    internal static class DryadReawakeningIdeologyUtility
    {
        private static MemeDef fleshPurity;
        private static MemeDef treeConnection;
        private static MemeDef naturePrimacy;
        private static MemeDef humanPrimacy;
        private static ThoughtDef fleshProfanedThought;
        private static ThoughtDef treeSacredThought;
        private static ThoughtDef natureRenewalThought;
        private static ThoughtDef humanityDiminishedThought;

        internal static void TryApplyIdeologyMemory(Pawn recipient, Pawn revivedPawn)
        {
            // Pawns without an ideology get nothing.
            if (!ModsConfig.IdeologyActive || !(recipient.Ideo is Ideo ideo))
            {
                return;
            }

            ThoughtDef thought = BestThoughtFor(ideo);
            if (thought == null)
            {
                return;
            }

            // The revived pawn is passed as the other pawn the memory is about; missing needs,
            // mood or memory trackers skip it quietly.
            recipient.needs?.mood?.thoughts?.memories?.TryGainMemory(thought, revivedPawn);
        }

        private static ThoughtDef BestThoughtFor(Ideo ideo)
        {
            // These memes are only loaded when Ideology is active, so detect
            // memes before calling Meme.HasMeme to avoid missing-def exceptions.
            // Priority is deliberate: direct flesh hostility outranks plant
            // reverence, which outranks generic naturism and humanism.
            if (HasMeme(ideo, ref fleshPurity, "FleshPurity"))
            {
                // The first meme found decides: if its thought def is missing, null comes back and
                // lower memes are not tried. For example, an ideology with both TreeConnection and
                // HumanPrimacy gets only the tree-sacred thought.
                return GetThought(ref fleshProfanedThought, "DXR_DryadReawakeningFleshProfaned");
            }

            if (HasMeme(ideo, ref treeConnection, "TreeConnection"))
            {
                return GetThought(ref treeSacredThought, "DXR_DryadReawakeningTreeSacred");
            }

            if (HasMeme(ideo, ref naturePrimacy, "NaturePrimacy"))
            {
                return GetThought(ref natureRenewalThought, "DXR_DryadReawakeningNatureRenewal");
            }

            if (HasMeme(ideo, ref humanPrimacy, "HumanPrimacy"))
            {
                return GetThought(ref humanityDiminishedThought, "DXR_DryadReawakeningHumanityDiminished");
            }

            return null;
        }

        /// <summary>
        /// Caches the def through the ref field, so later calls skip the database lookup.
        /// </summary>
        private static bool HasMeme(Ideo ideo, ref MemeDef meme, string defName)
        {
            if (meme == null)
            {
                meme = DefDatabase<MemeDef>.GetNamedSilentFail(defName);
            }

            return meme != null && ideo.HasMeme(meme);
        }

        private static ThoughtDef GetThought(ref ThoughtDef thought, string defName)
        {
            if (thought == null)
            {
                thought = DefDatabase<ThoughtDef>.GetNamedSilentFail(defName);
            }

            return thought;
        }
    }
}
