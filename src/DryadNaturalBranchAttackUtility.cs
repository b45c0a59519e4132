/*
 * Gives dryad pawns branch melee attacks on hands that are still natural dryad parts, and
 * refreshes verb caches when health or xenotype changes may alter that. The two branch tools are
 * built once in code and shared by every pawn. Each read of a pawn's tool list gets a copy with
 * the left or right tool appended for each natural hand. Health changes are filtered to parts that
 * are or contain a hand before the verb caches are reset.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using Verse;

namespace DryadXenotypeRework
{
    internal static class DryadNaturalBranchAttackUtility
    {
        private const string LeftBranchToolId = "DXR_NaturalLeftBranch";
        private const string RightBranchToolId = "DXR_NaturalRightBranch";
        /// <summary>
        /// Shared and read-only by use: it is returned when the tools are not built, and callers
        /// only check its Count.
        /// </summary>
        private static readonly List<Tool> EmptyTools = new List<Tool>();
        /// <summary>
        /// Built once by TryEnsureBranchTools and then reused for all pawns; both stay null until
        /// the Cut and Stab capacities can be found.
        /// </summary>
        private static Tool leftBranchTool;
        private static Tool rightBranchTool;
        private static ToolCapacityDef cutCapacity;
        private static ToolCapacityDef stabCapacity;

        internal static void AddNaturalBranchTools(Pawn pawn, ref List<Tool> tools)
        {
            if (!DryadAnatomyUtility.IsDryadPawn(pawn) || !TryEnsureBranchTools())
            {
                return;
            }

            List<Tool> naturalBranches = NaturalBranchToolsFor(pawn);
            if (naturalBranches.Count == 0)
            {
                return;
            }

            // A new list is built instead of appending to the incoming one, so the list passed in
            // is left unchanged; a null list yields just the branch tools.
            List<Tool> augmentedTools = tools == null
                ? new List<Tool>(naturalBranches.Count)
                : new List<Tool>(tools);

            for (int i = 0; i < naturalBranches.Count; i++)
            {
                augmentedTools.Add(naturalBranches[i]);
            }

            tools = augmentedTools;
        }

        internal static void NotifyNaturalBranchToolsMayHaveChanged(Pawn pawn)
        {
            if (!DryadAnatomyUtility.IsDryadPawn(pawn))
            {
                return;
            }

            ReinitializePawnVerbCaches(pawn);
        }

        /// <summary>
        /// Has no dryad check, so a pawn that has just stopped being a dryad also drops its cached
        /// branch verbs.
        /// </summary>
        internal static void ReinitializePawnVerbCaches(Pawn pawn)
        {
            if (pawn?.verbTracker == null)
            {
                return;
            }

            // Marks the verbs for rebuilding and resets the melee verb state, so the next attack
            // draws on the current Tools list.
            pawn.verbTracker.VerbsNeedReinitOnLoad();
            pawn.meleeVerbs?.Notify_PawnDespawned();
        }

        internal static void NotifyNaturalBranchToolsMayHaveChanged(Pawn pawn, BodyPartRecord changedPart)
        {
            if (pawn == null || !MayAffectNaturalBranchTools(pawn, changedPart))
            {
                return;
            }

            NotifyNaturalBranchToolsMayHaveChanged(pawn);
        }

        /// <summary>
        /// Left and right are judged separately: a pawn with only a natural left hand gets just the
        /// left branch.
        /// </summary>
        private static List<Tool> NaturalBranchToolsFor(Pawn pawn)
        {
            if (leftBranchTool == null || rightBranchTool == null)
            {
                return EmptyTools;
            }

            List<Tool> availableBranches = new List<Tool>(2);
            if (HasNaturalDryadHandInGroup(pawn, BodyPartGroupDefOf.LeftHand))
            {
                availableBranches.Add(leftBranchTool);
            }

            if (HasNaturalDryadHandInGroup(pawn, BodyPartGroupDefOf.RightHand))
            {
                availableBranches.Add(rightBranchTool);
            }

            return availableBranches;
        }

        private static bool HasNaturalDryadHandInGroup(Pawn pawn, BodyPartGroupDef groupDef)
        {
            List<BodyPartRecord> bodyParts = pawn.RaceProps?.body?.AllParts;
            if (groupDef == null || bodyParts == null)
            {
                return false;
            }

            for (int i = 0; i < bodyParts.Count; i++)
            {
                BodyPartRecord part = bodyParts[i];
                // Only parts whose def is named Hand count. Each is matched to a side through its
                // own group or any descendant's group, and the part must also pass the natural
                // dryad check.
                if (part?.def?.defName != "Hand"
                    || !PartOrAnyChildInGroup(part, groupDef)
                    || !DryadAnatomyUtility.HasNaturalDryadPart(pawn, part))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        private static bool MayAffectNaturalBranchTools(Pawn pawn, BodyPartRecord changedPart)
        {
            // if in doubt, keep verbs fresh
            if (changedPart == null)
            {
                return true;
            }

            // Hand parts and parts in a hand group always count; other parts count only if some
            // hand lies below them, as when an arm is lost with its hand.
            if (changedPart.def?.defName == "Hand"
                    || changedPart.IsInGroup(BodyPartGroupDefOf.LeftHand)
                    || changedPart.IsInGroup(BodyPartGroupDefOf.RightHand))
            {
                return true;
            }

            List<BodyPartRecord> bodyParts = pawn.RaceProps?.body?.AllParts;
            if (bodyParts == null)
            {
                return false;
            }

            for (int i = 0; i < bodyParts.Count; i++)
            {
                BodyPartRecord part = bodyParts[i];
                if (part?.def?.defName == "Hand" && PartHasAncestor(part, changedPart))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool PartOrAnyChildInGroup(BodyPartRecord part, BodyPartGroupDef groupDef)
        {
            if (part.IsInGroup(groupDef))
            {
                return true;
            }

            for (int i = 0; i < part.parts.Count; i++)
            {
                if (PartOrAnyChildInGroup(part.parts[i], groupDef))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool PartHasAncestor(BodyPartRecord part, BodyPartRecord possibleAncestor)
        {
            // The walk starts at the part itself, so a part counts as its own ancestor.
            for (BodyPartRecord current = part; current != null; current = current.parent)
            {
                if (current == possibleAncestor)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool TryEnsureBranchTools()
        {
            if (leftBranchTool != null && rightBranchTool != null)
            {
                return true;
            }

            if (cutCapacity == null)
            {
                cutCapacity = DefDatabase<ToolCapacityDef>.GetNamedSilentFail("Cut");
            }

            if (stabCapacity == null)
            {
                stabCapacity = DefDatabase<ToolCapacityDef>.GetNamedSilentFail("Stab");
            }

            // If a capacity or hand group is missing, nothing is built and the check repeats on
            // later calls; capacities already found stay cached.
            if (cutCapacity == null || stabCapacity == null
                || BodyPartGroupDefOf.LeftHand == null || BodyPartGroupDefOf.RightHand == null)
            {
                return false;
            }

            leftBranchTool = CreateBranchTool(LeftBranchToolId, "left branch", BodyPartGroupDefOf.LeftHand);
            rightBranchTool = CreateBranchTool(RightBranchToolId, "right branch", BodyPartGroupDefOf.RightHand);
            return true;
        }

        private static Tool CreateBranchTool(
            string id,
            string label,
            BodyPartGroupDef linkedBodyPartsGroup)
        {
            Tool tool = new Tool
            {
                id = id,
                label = label,
                labelNoLocation = "branch",
                capacities = new List<ToolCapacityDef> { cutCapacity, stabCapacity },
                power = 13f,
                cooldownTime = 1.8f,
                linkedBodyPartsGroup = linkedBodyPartsGroup,
                alwaysTreatAsWeapon = true
            };

            // Runs the post-load step that a tool loaded from XML would get, since this one is
            // made in code.
            tool.PostLoad();
            return tool;
        }
    }
}
