/*
 * Redirects six renamed defs from older saves to their current names by prefixing the def-name
 * lookup. A match writes the new name into __result and returns false, which skips the vanilla
 * lookup. Any other type or name returns true and falls through to vanilla handling.
 */
using HarmonyLib;
using RimWorld;
using System;
using System.Xml;
using Verse;

namespace DryadXenotypeRework
{
    [HarmonyPatch(typeof(BackCompatibility), nameof(BackCompatibility.BackCompatibleDefName))]
    internal static class DryadBackCompatibilityPatches
    {
        [HarmonyPrefix]
        private static bool BackCompatibleDefName(Type defType, string defName, bool forDefInjections, XmlNode node, ref string __result)
        {
            // The old resin item maps to the vanilla Neutroamine item rather than to a mod def.
            if (defType == typeof(ThingDef) && defName == "DXR_HeartwoodResin")
            {
                __result = "Neutroamine";
                return false;
            }

            if (defType == typeof(ThingDef) && defName == "DXR_DryadOrgan")
            {
                __result = "DXR_HeartwoodScaffold";
                return false;
            }

            if (defType == typeof(ThingDef) && defName == "DXR_DryadicOrgan")
            {
                __result = "DXR_DryadicGraftCore";
                return false;
            }

            if (defType == typeof(RecipeDef) && defName == "Make_DXR_DryadOrgan")
            {
                __result = "Make_DXR_HeartwoodScaffold";
                return false;
            }

            if (defType == typeof(RecipeDef) && defName == "Make_DXR_DryadicOrgan")
            {
                __result = "Make_DXR_DryadicGraftCore";
                return false;
            }

            // The old wild dryad xenotype is folded into the single DXR_Dryad xenotype.
            if (defType == typeof(XenotypeDef) && defName == "DXR_WildDryad")
            {
                __result = "DXR_Dryad";
                return false;
            }

            return true;
        }
    }
}
