// Stand-in for the host's save system: ExposeData walks one XML tree in four modes (saving, loading
// values, resolving references, post-load init); not the game.
using System;
using Verse;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using RimWorld;

namespace Verse
{
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }
    public enum LookMode { Undefined, Value, Deep, Reference, Def }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        private static XmlDocument doc;
        private static readonly Stack<XmlElement> nodes = new Stack<XmlElement>();
        private static Dictionary<string, ILoadReferenceable> references;
        private static Queue<object> pendingIds;

        internal static XmlElement Node => nodes.Peek();

        public static void SaveTo(string path, string rootName, Action expose)
        {
            doc = new XmlDocument();
            XmlElement root = doc.CreateElement(rootName);
            doc.AppendChild(root);
            mode = LoadSaveMode.Saving;
            nodes.Push(root);
            try { expose(); }
            finally { nodes.Clear(); mode = LoadSaveMode.Inactive; }
            doc.Save(path);
        }

        public static void LoadFrom(string path, Action expose, Action afterVars = null)
        {
            doc = new XmlDocument();
            doc.Load(path);
            references = new Dictionary<string, ILoadReferenceable>();
            pendingIds = new Queue<object>();
            try
            {
                foreach (LoadSaveMode pass in new[] { LoadSaveMode.LoadingVars, LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    nodes.Clear();
                    nodes.Push(doc.DocumentElement);
                    expose();
                    if (pass == LoadSaveMode.LoadingVars) afterVars?.Invoke();
                }
            }
            finally { nodes.Clear(); mode = LoadSaveMode.Inactive; }
        }

        internal static XmlElement Child(string label) => Node.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == label);

        internal static XmlElement AddChild(string label)
        {
            XmlElement element = doc.CreateElement(label);
            Node.AppendChild(element);
            return element;
        }

        internal static void Enter(XmlElement element, Action action)
        {
            nodes.Push(element);
            try { action(); }
            finally { nodes.Pop(); }
        }

        internal static void Register(object obj)
        {
            if (obj is ILoadReferenceable referenceable) references[referenceable.GetUniqueLoadID()] = referenceable;
        }

        internal static void QueueId(object id) => pendingIds.Enqueue(id);
        internal static object NextId() => pendingIds.Dequeue();
        internal static T Resolve<T>(string id) where T : class => id != null && references.TryGetValue(id, out ILoadReferenceable found) ? found as T : null;

        internal static string ToText(object value) => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString();

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(IntVec3)) return IntVec3.FromString(text);
            if (type.IsEnum) return Enum.Parse(type, text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static T MakeDeep<T>(XmlElement element, object[] ctorArgs)
        {
            string className = element.GetAttribute("Class");
            Type type = string.IsNullOrEmpty(className) ? typeof(T) : DirectXmlLoader.ResolveType(className);
            T obj = (T)Activator.CreateInstance(type, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, ctorArgs.Length == 0 ? null : ctorArgs, null);
            Enter(element, () => ((IExposable)obj).ExposeData());
            Register(obj);
            return obj;
        }

        internal static void SaveDeep(XmlElement element, object value, Type declared)
        {
            if (value.GetType() != declared) element.SetAttribute("Class", value.GetType().FullName);
            Enter(element, () => ((IExposable)value).ExposeData());
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (forceSave || !EqualityComparer<T>.Default.Equals(value, defaultValue)) Scribe.AddChild(label).InnerText = Scribe.ToText(value) ?? string.Empty;
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement element = Scribe.Child(label);
                value = element == null ? defaultValue : (T)Scribe.FromText(element.InnerText, typeof(T));
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value != null) Scribe.AddChild(label).InnerText = value.defName;
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement element = Scribe.Child(label);
                value = element == null ? null : Load<T>(element.InnerText);
            }
        }

        internal static T Load<T>(string defName) where T : Def
        {
            string name = BackCompatibility.BackCompatibleDefName(typeof(T), defName);
            T def = DefRegistry.Find(typeof(T), name) as T;
            if (def == null) Log.Error("Could not load reference to " + typeof(T).Name + " named " + defName);
            return def;
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                XmlElement element = Scribe.AddChild(label);
                if (target == null) element.SetAttribute("IsNull", "True");
                else Scribe.SaveDeep(element, target, typeof(T));
                return;
            }
            XmlElement node = Scribe.Child(label);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                target = node == null || node.GetAttribute("IsNull") == "True" ? default : Scribe.MakeDeep<T>(node, ctorArgs);
            }
            else if (Scribe.mode != LoadSaveMode.Inactive && node != null && target != null)
            {
                T existing = target;
                Scribe.Enter(node, () => ((IExposable)existing).ExposeData());
            }
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label, bool saveDestroyedThings = false) where T : class, ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // saveDestroyedThings is ignored and the load ID is written even for a destroyed
                // thing, whereas RimWorld saves no reference to a destroyed Thing unless that flag
                // is true.
                if (refee != null) Scribe.AddChild(label).InnerText = refee.GetUniqueLoadID();
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                Scribe.QueueId(Scribe.Child(label)?.InnerText);
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                refee = Scribe.Resolve<T>((string)Scribe.NextId());
            }
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                XmlElement element = Scribe.AddChild(label);
                if (list == null)
                {
                    element.SetAttribute("IsNull", "True");
                    return;
                }
                List<T> items = list;
                Scribe.Enter(element, () =>
                {
                    foreach (T item in items)
                    {
                        XmlElement li = Scribe.AddChild("li");
                        if (lookMode == LookMode.Deep) Scribe.SaveDeep(li, item, typeof(T));
                        else if (lookMode == LookMode.Reference) li.InnerText = (item as ILoadReferenceable)?.GetUniqueLoadID() ?? "null";
                        else if (lookMode == LookMode.Def) li.InnerText = (item as Def)?.defName ?? "null";
                        else li.InnerText = Scribe.ToText(item);
                    }
                });
                return;
            }

            XmlElement node = Scribe.Child(label);
            List<XmlElement> lis = node?.ChildNodes.OfType<XmlElement>().ToList();
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                if (node == null || node.GetAttribute("IsNull") == "True")
                {
                    list = null;
                    if (lookMode == LookMode.Reference) Scribe.QueueId(null);
                    return;
                }
                list = new List<T>();
                if (lookMode == LookMode.Reference)
                {
                    Scribe.QueueId(lis.Select(li => li.InnerText).ToList());
                    return;
                }
                foreach (XmlElement li in lis)
                {
                    if (lookMode == LookMode.Deep) list.Add(Scribe.MakeDeep<T>(li, ctorArgs));
                    else if (lookMode == LookMode.Def) list.Add((T)(object)(li.InnerText == "null" ? null : DefRegistry.Find(typeof(T), BackCompatibility.BackCompatibleDefName(typeof(T), li.InnerText))));
                    else list.Add((T)Scribe.FromText(li.InnerText, typeof(T)));
                }
            }
            else if (lookMode == LookMode.Reference && Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                if (Scribe.NextId() is List<string> ids && list != null)
                {
                    foreach (string id in ids) list.Add((T)(object)Scribe.Resolve<ILoadReferenceable>(id));
                }
            }
            else if (lookMode == LookMode.Deep && list != null && lis != null)
            {
                for (int i = 0; i < list.Count && i < lis.Count; i++)
                {
                    T item = list[i];
                    Scribe.Enter(lis[i], () => ((IExposable)item).ExposeData());
                }
            }
        }
    }

    public static class BackCompatibility
    {
        /// <summary>
        /// Returns defName unchanged whatever the type, flag or node, so no renamed def name is
        /// mapped to its current one here, unlike RimWorld, which applies its registered
        /// back-compatibility conversions before the def is looked up.
        /// </summary>
        public static string BackCompatibleDefName(Type defType, string defName, bool forDefInjections = false, XmlNode node = null) => defName;
    }

    public static class GameDataSaveLoader
    {
        public static void SaveGame(string path)
        {
            Game game = Current.Game;
            Scribe.SaveTo(path, "savegame", () => Scribe_Deep.Look(ref game, "game"));
        }

        /// <summary>Loads the game, makes it current before references resolve, then tells components.</summary>
        public static void LoadGame(string path)
        {
            Game game = null;
            Scribe.LoadFrom(path, () => Scribe_Deep.Look(ref game, "game"), () => Current.Game = game);
            Current.ProgramState = ProgramState.Playing;
            foreach (GameComponent component in game.components) component.LoadedGame();
        }
    }
}
