/*
 * Player settings: the seed interval in days, the two grove factions' settlement weights, whether
 * each grove faction must exist at world start, and whether grove settlements keep to their
 * themed biomes. Values are saved with the mod's settings file and drawn on its settings page.
 */
using UnityEngine;
using Verse;

namespace DryadXenotypeRework
{
    public sealed class DryadXenotypeReworkSettings : ModSettings
    {
        public int seedIntervalDays = 15;
        public float friendlyGroveSettlementWeight = 1f;
        public float hostileGroveSettlementWeight = 1f;
        public bool requireGroveFactionsAtWorldStart = true;
        public bool restrictGroveSettlementsToThemedBiomes = true;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref seedIntervalDays, "seedIntervalDays", 15);
            Scribe_Values.Look(ref friendlyGroveSettlementWeight, "friendlyGroveSettlementWeight", 1f);
            Scribe_Values.Look(ref hostileGroveSettlementWeight, "hostileGroveSettlementWeight", 1f);
            Scribe_Values.Look(ref requireGroveFactionsAtWorldStart, "requireGroveFactionsAtWorldStart", true);
            Scribe_Values.Look(ref restrictGroveSettlementsToThemedBiomes, "restrictGroveSettlementsToThemedBiomes", true);
        }

        public void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(inRect);
            // The seed interval is bounded to 1-60 days, as DryadSeedProductionExtension expects.
            seedIntervalDays = (int)listing.SliderLabeled(
                "DXR_Settings_SeedIntervalDays".Translate(seedIntervalDays),
                seedIntervalDays,
                1f,
                60f);
            friendlyGroveSettlementWeight = listing.SliderLabeled(
                "DXR_Settings_FriendlyGroveWeight".Translate(friendlyGroveSettlementWeight.ToString("0.00")),
                friendlyGroveSettlementWeight,
                0f,
                5f);
            hostileGroveSettlementWeight = listing.SliderLabeled(
                "DXR_Settings_HostileGroveWeight".Translate(hostileGroveSettlementWeight.ToString("0.00")),
                hostileGroveSettlementWeight,
                0f,
                5f);
            listing.CheckboxLabeled("DXR_Settings_RequireGroveFactions".Translate(), ref requireGroveFactionsAtWorldStart);
            listing.CheckboxLabeled("DXR_Settings_RestrictGroveBiomes".Translate(), ref restrictGroveSettlementsToThemedBiomes);
            listing.End();
        }
    }
}
