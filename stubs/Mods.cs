// Stand-in for the host's mod loading, mod settings, settings widgets, rot and usable comps; not the
// game. Settings are written with Scribe to a config folder; widgets read simulated user input.
using System;
using Verse;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class ModContentPack
    {
        public string RootDir { get; }
        public string PackageId { get; }
        public List<Assembly> assemblies = new List<Assembly>();
        public string FolderName => Path.GetFileName(RootDir.TrimEnd('/', '\\'));

        public ModContentPack(string rootDir, string packageId, params Assembly[] assemblies)
        {
            RootDir = Path.GetFullPath(rootDir);
            PackageId = packageId;
            this.assemblies.AddRange(assemblies);
        }
    }

    public abstract class Mod
    {
        private ModSettings modSettings;
        public ModContentPack Content { get; }

        protected Mod(ModContentPack content) { Content = content; }

        internal string SettingsPath => Path.Combine(GenFilePaths.ConfigFolderPath, "Mod_" + Content.FolderName + "_" + GetType().Name + ".xml");

        /// <summary>Reads the settings file once; a missing file gives fresh settings.</summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                T settings = null;
                if (File.Exists(SettingsPath))
                {
                    Scribe.LoadFrom(SettingsPath, () => Scribe_Deep.Look(ref settings, "ModSettings"));
                }
                modSettings = settings ?? new T();
                modSettings.Mod = this;
            }
            return (T)modSettings;
        }

        public void WriteSettings() => modSettings?.Write();
        public virtual string SettingsCategory() => "";
        public virtual void DoSettingsWindowContents(Rect inRect) { }
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod { get; internal set; }
        public virtual void ExposeData() { }

        public void Write()
        {
            ModSettings self = this;
            Directory.CreateDirectory(GenFilePaths.ConfigFolderPath);
            Scribe.SaveTo(Mod.SettingsPath, "SettingsBlock", () => Scribe_Deep.Look(ref self, "ModSettings"));
        }
    }

    public static class GenFilePaths
    {
        public static string ConfigFolderPath { get; set; } = Path.Combine(Path.GetTempPath(), "HostStandIn", "Config");
    }

    public static class LoadedModManager
    {
        public static List<ModContentPack> RunningMods { get; } = new List<ModContentPack>();
        public static List<Mod> ModHandles { get; } = new List<Mod>();

        /// <summary>Registers the packs in load order and constructs each Mod subclass with its pack.</summary>
        public static void LoadAllActiveMods(params ModContentPack[] packs)
        {
            foreach (ModContentPack pack in packs)
            {
                RunningMods.Add(pack);
                foreach (Type type in pack.assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract))
                {
                    ModHandles.Add((Mod)Activator.CreateInstance(type, pack));
                }
            }
        }
    }

    public static class PlayDataLoader
    {
        public static bool Loaded { get; private set; }

        /// <summary>Reads every running mod's defs and keys, resolves references and binds DefOf fields, once.</summary>
        public static void LoadAllPlayData(bool hotReload = false)
        {
            if (Loaded)
            {
                return;
            }
            foreach (ModContentPack pack in LoadedModManager.RunningMods) DirectXmlLoader.LoadDefs(pack.RootDir);
            DirectXmlLoader.ResolveCrossReferences();
            DefOfHelper.RebindAllDefOfs(LoadedModManager.RunningMods.SelectMany(m => m.assemblies).Append(typeof(Def).Assembly).Distinct());
            Loaded = true;
        }
    }

    /// <summary>Records what was drawn; values in UserInput, keyed by a label's start, stand for the user's edits.</summary>
    public class Listing_Standard
    {
        public static Dictionary<string, object> UserInput { get; } = new Dictionary<string, object>();
        public List<string> Drawn { get; } = new List<string>();

        public void Begin(Rect rect) => Drawn.Clear();
        public void End() { }
        public void Label(string label, float maxHeight = -1f, string tooltip = null) => Drawn.Add(label);

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            Drawn.Add(label);
            if (TryInput(label, out object value)) checkOn = (bool)value;
        }

        public float SliderLabeled(string label, float val, float min, float max, float labelPct = 0.5f, string tooltip = null)
        {
            Drawn.Add(label);
            return TryInput(label, out object value) ? Math.Max(min, Math.Min(max, Convert.ToSingle(value))) : val;
        }

        private static bool TryInput(string label, out object value)
        {
            value = UserInput.FirstOrDefault(pair => label.StartsWith(pair.Key, StringComparison.Ordinal)).Value;
            return value != null;
        }
    }

    public enum RotStage { Fresh, Rotting, Dessicated }

    public class CompRottable : ThingComp
    {
        public float rotProgress;
        private CompProperties_Rottable PropsRot => (CompProperties_Rottable)props;

        public RotStage Stage => rotProgress >= PropsRot.daysToDessicated * GenDate.TicksPerDay ? RotStage.Dessicated
            : rotProgress >= PropsRot.daysToRotStart * GenDate.TicksPerDay ? RotStage.Rotting : RotStage.Fresh;

        public override void CompTickRare() => rotProgress += 250;
        public override void CompTickInterval(int delta) => rotProgress += delta;
        public override string CompInspectStringExtra() => Stage.ToString();
        public override void PostExposeData() => Scribe_Values.Look(ref rotProgress, "rotProg");
    }

    public static class RottableUtility
    {
        public static RotStage GetRotStage(this Thing thing) => (thing as ThingWithComps)?.GetComp<CompRottable>()?.Stage ?? RotStage.Fresh;
    }
}

namespace RimWorld
{

    public abstract class CompUseEffect : ThingComp
    {
        public abstract void DoEffect(Pawn usedBy);
    }

    public class CompProperties_Usable : CompProperties
    {
        public string useLabel;
        public CompProperties_Usable() { compClass = typeof(CompUsable); }
    }

    public class CompProperties_UseEffect : CompProperties { }

    public class CompUsable : ThingComp
    {
        /// <summary>Runs every use effect of the parent thing on the user, then uses the thing up.</summary>
        public void UsedBy(Pawn p)
        {
            foreach (CompUseEffect effect in parent.comps.OfType<CompUseEffect>().ToList()) effect.DoEffect(p);
            parent.Destroy();
        }
    }
}
