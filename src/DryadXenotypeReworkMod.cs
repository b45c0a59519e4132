/*
 * Mod entry point that loads the saved settings, applies every Harmony patch in this assembly and
 * draws the settings page under its own category.
 */
using HarmonyLib;
using UnityEngine;
using Verse;

namespace DryadXenotypeRework
{
    public sealed class DryadXenotypeReworkMod : Mod
    {
        private static bool harmonyPatched;

        public static DryadXenotypeReworkSettings Settings { get; private set; } = new DryadXenotypeReworkSettings();

        public DryadXenotypeReworkMod(ModContentPack content) : base(content)
        {
            Settings = GetSettings<DryadXenotypeReworkSettings>();

            // The static flag keeps a second construction in the same process from applying the
            // patches twice.
            if (harmonyPatched)
            {
                return;
            }

            Harmony harmony = new Harmony("renralor.dryadbiotechupdate");
            harmony.PatchAll();
            harmonyPatched = true;
        }

        public override string SettingsCategory()
        {
            return "Warhammer-ish: Dryad Biotech Update";
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            base.DoSettingsWindowContents(inRect);
            // Drawing of the actual controls is delegated to the settings object.
            Settings.DoSettingsWindowContents(inRect);
        }
    }
}
