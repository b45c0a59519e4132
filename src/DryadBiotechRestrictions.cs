/*
 * Keeps dryad genes out of the gene machinery. Every gene whose defName starts with "DXR_" counts
 * as seed-locked. A pawn counts as a carrier if its xenotype defName is DXR_Dryad or it has any
 * such gene. The patches block at several layers: gene-set generation and genepack creation strip
 * the genes, the extractor refuses and cancels, the assembler refuses packs, and xenogerm
 * targeting, implant surgery, direct implanting and reimplant abilities and jobs refuse carriers
 * or germs holding the genes. Postfixes only turn an accepted result into a rejection, and
 * prefixes return false to skip the original after a message.
 */
using HarmonyLib;
using RimWorld;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI;
namespace DryadXenotypeRework
{
    internal static class DryadBiotechRestrictions
    {
        /// <summary>
        /// The prefix is compared ordinally, so the match is case-sensitive.
        /// </summary>
        private const string DryadGenePrefix = "DXR_";

        /// <summary>
        /// A null pawn or a pawn without a gene tracker returns false, so callers can pass a
        /// possibly null target.Pawn directly.
        /// </summary>
        internal static bool PawnIsSeedLockedDryadCarrier(Pawn pawn)
        {
            Pawn_GeneTracker genes = pawn?.genes;

            if (genes == null)
            {
                return false;
            }

            if (genes.Xenotype?.defName == "DXR_Dryad")
            {
                return true;
            }

            return PawnHasSeedLockedDryadGenes(pawn);
        }

        private static bool PawnHasSeedLockedDryadGenes(Pawn pawn)
        {
            List<Gene> genes = pawn?.genes?.GenesListForReading;

            if (genes == null)
            {
                return false;
            }

            for (int i = 0; i < genes.Count; i++)
            {
                if (IsSeedLockedDryadGene(genes[i].def))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// historical: false keeps the rejection out of the message history.
        /// </summary>
        internal static void RejectDryadXenogermUse(Pawn pawn)
        {
            Messages.Message(
                DryadXenogermUseRejection(),
                pawn,
                MessageTypeDefOf.RejectInput,
                historical: false);
        }

        internal static TaggedString DryadXenogermUseRejection()
        {
            return "DXR_BiotechReject_DryadXenogermUse".Translate();
        }

        internal static bool GeneSetContainsSeedLockedDryadGenes(GeneSet geneSet)
        {
            List<GeneDef> genes = geneSet?.GenesListForReading;

            if (genes == null)
            {
                return false;
            }

            for (int i = 0; i < genes.Count; i++)
            {
                if (IsSeedLockedDryadGene(genes[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A null list or a null pack entry counts as holding no dryad genes.
        /// </summary>
        internal static bool GenepacksContainSeedLockedDryadGenes(List<Genepack> genepacks)
        {
            if (genepacks == null)
            {
                return false;
            }

            for (int i = 0; i < genepacks.Count; i++)
            {
                if (GeneSetContainsSeedLockedDryadGenes(genepacks[i]?.GeneSet))
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool IsSeedLockedDryadGene(GeneDef geneDef)
        {
            return geneDef?.defName?.StartsWith(DryadGenePrefix, System.StringComparison.Ordinal) == true;
        }
    }

    [HarmonyPatch(typeof(GeneSet), nameof(GeneSet.CanAddGeneDuringGeneration))]
    internal static class DryadGeneSetGenerationPatch
    {
        [HarmonyPostfix]
        private static void PreventDryadGenesInGeneratedGeneSets(GeneDef gene, ref bool __result)
        {
            // The check only turns true into false, so genes that vanilla already refused stay
            // refused.
            if (__result && DryadBiotechRestrictions.IsSeedLockedDryadGene(gene))
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(Genepack), "Initialize")]
    internal static class DryadGenepackInitializePatch
    {
        /// <summary>
        /// This prefix edits the incoming gene list in place before the original Initialize runs
        /// with it. If stripping empties the list, it is refilled from a randomly generated gene
        /// set that is filtered again. A pack of only dryad genes therefore ends up holding random
        /// genes.
        /// </summary>
        [HarmonyPrefix]
        private static void StripDryadGenesFromGenepacks(List<GeneDef> genes)
        {
            if (genes == null)
            {
                return;
            }

            bool removedAnyGene = false;
            // The loop walks backward so RemoveAt does not shift unvisited entries.
            for (int i = genes.Count - 1; i >= 0; i--)
            {
                if (DryadBiotechRestrictions.IsSeedLockedDryadGene(genes[i]))
                {
                    genes.RemoveAt(i);
                    removedAnyGene = true;
                }
            }

            if (removedAnyGene && genes.Count == 0)
            {
                List<GeneDef> generatedGenes = GeneUtility.GenerateGeneSet(Rand.Int)?.GenesListForReading;

                if (generatedGenes != null)
                {
                    genes.AddRange(generatedGenes.Where(gene => !DryadBiotechRestrictions.IsSeedLockedDryadGene(gene)));
                }
            }
        }
    }

    [HarmonyPatch(typeof(Building_GeneExtractor), nameof(Building_GeneExtractor.CanAcceptPawn))]
    internal static class DryadGeneExtractorAcceptancePatch
    {
        [HarmonyPostfix]
        private static void PreventDryadGeneExtraction(Pawn pawn, ref AcceptanceReport __result)
        {
            // The implicit bool conversion gives a plain rejection with no reason text.
            if (__result.Accepted && DryadBiotechRestrictions.PawnIsSeedLockedDryadCarrier(pawn))
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(Building_GeneExtractor), nameof(Building_GeneExtractor.Finish))]
    internal static class DryadGeneExtractorFinishPatch
    {
        [HarmonyPrefix]
        private static bool PreventForcedDryadGeneExtraction(Building_GeneExtractor __instance)
        {
            // This catches a carrier that reaches Finish despite the acceptance check.
            // ContainedPawn is read by reflection.
            Pawn pawn = Traverse.Create(__instance)
                .Property("ContainedPawn")
                .GetValue<Pawn>();

            if (!DryadBiotechRestrictions.PawnIsSeedLockedDryadCarrier(pawn))
            {
                return true;
            }

            Messages.Message(
                "DXR_BiotechReject_GeneExtraction".Translate(),
                pawn ?? (Thing)__instance,
                MessageTypeDefOf.RejectInput,
                historical: false);

            // Cancel is invoked by reflection, and returning false skips Finish, so no genepack is
            // produced.
            Traverse.Create(__instance)
                .Method("Cancel")
                .GetValue();

            return false;
        }
    }

    [HarmonyPatch(typeof(Building_GeneAssembler), nameof(Building_GeneAssembler.Start))]
    internal static class DryadGeneAssemblerStartPatch
    {
        [HarmonyPrefix]
        private static bool PreventDryadXenogermAssembly(Building_GeneAssembler __instance, List<Genepack> packs)
        {
            // Returning false skips Start, so assembly never begins with the chosen packs.
            if (!DryadBiotechRestrictions.GenepacksContainSeedLockedDryadGenes(packs))
            {
                return true;
            }

            Messages.Message(
                "DXR_BiotechReject_XenogermAssembly".Translate(),
                __instance,
                MessageTypeDefOf.RejectInput,
                historical: false);

            return false;
        }
    }

    [HarmonyPatch(typeof(Xenogerm), nameof(Xenogerm.SetTargetPawn))]
    internal static class DryadXenogermTargetPatch
    {
        [HarmonyPrefix]
        private static bool PreventDryadXenogermBills(Xenogerm __instance, Pawn newTarget)
        {
            // The target is checked before the germ's contents, so a carrier target gets the
            // general rejection message rather than the implant one.
            if (DryadBiotechRestrictions.PawnIsSeedLockedDryadCarrier(newTarget))
            {
                DryadBiotechRestrictions.RejectDryadXenogermUse(newTarget);
                return false;
            }

            if (!DryadBiotechRestrictions.GeneSetContainsSeedLockedDryadGenes(__instance.GeneSet))
            {
                return true;
            }

            Messages.Message(
                "DXR_BiotechReject_XenogermImplant".Translate(),
                newTarget,
                MessageTypeDefOf.RejectInput,
                historical: false);

            return false;
        }
    }

    [HarmonyPatch(typeof(Xenogerm), nameof(Xenogerm.ValidateTarget))]
    internal static class DryadXenogermValidateTargetPatch
    {
        [HarmonyPostfix]
        private static void PreventDryadXenogermTarget(LocalTargetInfo target, bool showMessages, ref bool __result)
        {
            // This acts only when vanilla accepted the target. showMessages decides whether the
            // rejection is shown, but the result is false either way.
            if (!__result || !DryadBiotechRestrictions.PawnIsSeedLockedDryadCarrier(target.Pawn))
            {
                return;
            }

            if (showMessages)
            {
                DryadBiotechRestrictions.RejectDryadXenogermUse(target.Pawn);
            }

            __result = false;
        }
    }

    [HarmonyPatch(typeof(Recipe_ImplantXenogerm), nameof(Recipe_ImplantXenogerm.AvailableOnNow))]
    internal static class DryadXenogermRecipeAvailabilityPatch
    {
        [HarmonyPostfix]
        private static void PreventDryadXenogermOperation(Thing thing, ref bool __result)
        {
            // A non-pawn thing becomes null and is never a carrier, so its result stays unchanged.
            if (__result && DryadBiotechRestrictions.PawnIsSeedLockedDryadCarrier(thing as Pawn))
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(Recipe_ImplantXenogerm), nameof(Recipe_ImplantXenogerm.ApplyOnPawn))]
    internal static class DryadXenogermRecipePatch
    {
        [HarmonyPrefix]
        private static bool PreventDryadXenogermImplant(Pawn pawn, Bill bill)
        {
            if (DryadBiotechRestrictions.PawnIsSeedLockedDryadCarrier(pawn))
            {
                DryadBiotechRestrictions.RejectDryadXenogermUse(pawn);
                return false;
            }

            // A bill without a xenogerm is let through unchanged.
            Xenogerm xenogerm = bill?.xenogerm;

            if (xenogerm == null || !DryadBiotechRestrictions.GeneSetContainsSeedLockedDryadGenes(xenogerm.GeneSet))
            {
                return true;
            }

            Messages.Message(
                "DXR_BiotechReject_XenogermImplant".Translate(),
                pawn,
                MessageTypeDefOf.RejectInput,
                historical: false);

            return false;
        }
    }

    [HarmonyPatch(typeof(GeneUtility), nameof(GeneUtility.ImplantXenogermItem))]
    internal static class DryadXenogermItemPatch
    {
        [HarmonyPrefix]
        private static bool PreventDirectDryadXenogermImplant(Pawn pawn, Xenogerm xenogerm)
        {
            if (DryadBiotechRestrictions.PawnIsSeedLockedDryadCarrier(pawn))
            {
                DryadBiotechRestrictions.RejectDryadXenogermUse(pawn);
                return false;
            }

            if (!DryadBiotechRestrictions.GeneSetContainsSeedLockedDryadGenes(xenogerm?.GeneSet))
            {
                return true;
            }

            Messages.Message(
                "DXR_BiotechReject_XenogermImplant".Translate(),
                pawn,
                MessageTypeDefOf.RejectInput,
                historical: false);

            return false;
        }
    }

    [HarmonyPatch(typeof(GeneUtility), nameof(GeneUtility.ReimplantXenogerm))]
    internal static class DryadXenogermReimplantPatch
    {
        [HarmonyPrefix]
        private static bool PreventDryadGeneReimplant(Pawn caster, Pawn recipient)
        {
            // The reimplant is blocked if either side is a carrier. The message goes to the
            // recipient, or to the caster when there is no recipient.
            if (!DryadBiotechRestrictions.PawnIsSeedLockedDryadCarrier(caster) &&
                !DryadBiotechRestrictions.PawnIsSeedLockedDryadCarrier(recipient))
            {
                return true;
            }

            DryadBiotechRestrictions.RejectDryadXenogermUse(recipient ?? caster);
            return false;
        }
    }

    [HarmonyPatch(typeof(GeneUtility), nameof(GeneUtility.GiveReimplantJob))]
    internal static class DryadXenogermReimplantJobPatch
    {
        [HarmonyPrefix]
        private static bool PreventDryadReimplantJob(Pawn pawn, Pawn targPawn)
        {
            if (!DryadBiotechRestrictions.PawnIsSeedLockedDryadCarrier(pawn) &&
                !DryadBiotechRestrictions.PawnIsSeedLockedDryadCarrier(targPawn))
            {
                return true;
            }

            // The message is addressed to the first pawn argument, whichever side was the carrier.
            DryadBiotechRestrictions.RejectDryadXenogermUse(pawn);
            return false;
        }
    }

    [HarmonyPatch(typeof(GeneUtility), nameof(GeneUtility.CanAbsorbXenogerm))]
    internal static class DryadXenogermCanAbsorbPatch
    {
        [HarmonyPostfix]
        private static void PreventDryadReimplantGizmo(Pawn pawn, ref bool __result)
        {
            if (__result && DryadBiotechRestrictions.PawnIsSeedLockedDryadCarrier(pawn))
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(CompAbilityEffect_ReimplantXenogerm), nameof(CompAbilityEffect_ReimplantXenogerm.Valid))]
    internal static class DryadXenogermReimplantAbilityPatch
    {
        [HarmonyPostfix]
        private static void PreventDryadReimplantAbility(
            CompAbilityEffect_ReimplantXenogerm __instance,
            LocalTargetInfo target,
            bool throwMessages,
            ref bool __result)
        {
            if (!__result)
            {
                return;
            }

            // The ability's own pawn is the caster whose xenogerm would be passed on.
            Pawn caster = __instance.parent?.pawn;
            Pawn recipient = target.Pawn;

            if (!DryadBiotechRestrictions.PawnIsSeedLockedDryadCarrier(caster) &&
                !DryadBiotechRestrictions.PawnIsSeedLockedDryadCarrier(recipient))
            {
                return;
            }

            if (throwMessages)
            {
                DryadBiotechRestrictions.RejectDryadXenogermUse(recipient ?? caster);
            }

            __result = false;
        }
    }

    [HarmonyPatch(typeof(CompAbilityEffect_ReimplantXenogerm), nameof(CompAbilityEffect_ReimplantXenogerm.CompGetGizmosExtra))]
    internal static class DryadXenogermReimplantGizmoPatch
    {
        [HarmonyPostfix]
        private static IEnumerable<Gizmo> PreventDryadForceReimplantOptions(
            IEnumerable<Gizmo> __result,
            CompAbilityEffect_ReimplantXenogerm __instance)
        {
            // This wraps the gizmo sequence lazily. It swaps the action of the force-implant
            // command, found by comparing its label with the translated key, for a menu that
            // filters out carriers. All other gizmos pass through unchanged.
            foreach (Gizmo gizmo in __result)
            {
                if (gizmo is Command_Action commandAction)
                {
                    Pawn caster = __instance.parent?.pawn;

                    if (caster != null && commandAction.defaultLabel == "ForceXenogermImplantation".Translate())
                    {
                        commandAction.action = delegate
                        {
                            ShowDryadFilteredForceReimplantMenu(caster);
                        };
                    }
                }

                yield return gizmo;
            }
        }

        /// <summary>
        /// Lists player-faction pawns spawned on the caster's map. Pawns without genes, pawns that
        /// are not player-controlled colonists, pawns sharing the caster's xenotype and pawns that
        /// cannot reach the caster are skipped. Carriers and pawns whose ideology forbids the
        /// transfer appear with a reason and no action. Each remaining pawn gets an option that
        /// starts the reimplant job.
        /// </summary>
        private static void ShowDryadFilteredForceReimplantMenu(Pawn caster)
        {
            List<FloatMenuOption> options = new List<FloatMenuOption>();

            // If the caster is not on a map, the chain yields null and the menu shows only the
            // no-pawns entry.
            List<Pawn> playerFactionPawns = caster
                .MapHeld
                ?.mapPawns
                ?.SpawnedPawnsInFaction(Faction.OfPlayer);

            if (playerFactionPawns != null)
            {
                for (int i = 0; i < playerFactionPawns.Count; i++)
                {
                    Pawn absorber = playerFactionPawns[i];

                    if (absorber.genes == null ||
                        !absorber.IsColonistPlayerControlled ||
                        GeneUtility.SameXenotype(absorber, caster) ||
                        !absorber.CanReach(caster, PathEndMode.ClosestTouch, Danger.Deadly))
                    {
                        continue;
                    }

                    if (DryadBiotechRestrictions.PawnIsSeedLockedDryadCarrier(absorber))
                    {
                        options.Add(new FloatMenuOption(
                            absorber.LabelCap + ": " + DryadBiotechRestrictions.DryadXenogermUseRejection(),
                            null,
                            absorber,
                            Color.white));
                        continue;
                    }

                    if (!CompAbilityEffect_ReimplantXenogerm.PawnIdeoCanAcceptReimplant(caster, absorber))
                    {
                        options.Add(new FloatMenuOption(
                            absorber.LabelCap + ": " + "IdeoligionForbids".Translate(),
                            null,
                            absorber,
                            Color.white));
                        continue;
                    }

                    options.Add(new FloatMenuOption(
                        absorber.LabelShort,
                        delegate
                        {
                            ConfirmOrGiveReimplantJob(absorber, caster);
                        },
                        absorber,
                        Color.white));
                }
            }

            // An empty menu still opens, holding a single placeholder entry.
            if (!options.Any())
            {
                options.Add(new FloatMenuOption(
                    "NoImplantablePawns".Translate(),
                    null));
            }

            Find.WindowStack.Add(new FloatMenu(options));
        }

        private static void ConfirmOrGiveReimplantJob(Pawn absorber, Pawn caster)
        {
            // When reimplanting would kill the caster, the job is given only after a
            // destructive-style confirmation. Otherwise it is given at once.
            if (GeneUtility.PawnWouldDieFromReimplanting(caster))
            {
                Find.WindowStack.Add(Dialog_MessageBox.CreateConfirmation(
                    "WarningPawnWillDieFromReimplanting".Translate(caster.Named("PAWN")),
                    delegate
                    {
                        GeneUtility.GiveReimplantJob(absorber, caster);
                    },
                    destructive: true));
                return;
            }

            GeneUtility.GiveReimplantJob(absorber, caster);
        }
    }

    [HarmonyPatch(typeof(CompAbilityEffect_ReimplantXenogerm), nameof(CompAbilityEffect_ReimplantXenogerm.Apply))]
    internal static class DryadXenogermReimplantAbilityApplyPatch
    {
        [HarmonyPrefix]
        private static bool PreventDryadReimplantAbilityApply(
            CompAbilityEffect_ReimplantXenogerm __instance,
            LocalTargetInfo target)
        {
            // Apply is the last gate, so a reimplant that slipped past validation is still refused
            // here for both caster and recipient.
            Pawn caster = __instance.parent?.pawn;
            Pawn recipient = target.Pawn;

            if (!DryadBiotechRestrictions.PawnIsSeedLockedDryadCarrier(caster) &&
                !DryadBiotechRestrictions.PawnIsSeedLockedDryadCarrier(recipient))
            {
                return true;
            }

            DryadBiotechRestrictions.RejectDryadXenogermUse(recipient ?? caster);
            return false;
        }
    }
}
