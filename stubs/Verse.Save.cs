// Stand-in for the game's saving: Scribe writes an object tree to an XML file and reads it back in
// three passes (values, cross-references, post-load init), with values, defs, deep objects, lists
// and references to things, maps, factions and ideos.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Verse
{
    public interface IExposable
    {
        void ExposeData();
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }

    public enum LookMode { Undefined, Value, Deep, Reference, Def }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XElement curNode;
        private static readonly List<(IExposable obj, XElement node)> loaded = new List<(IExposable, XElement)>();
        internal static readonly Dictionary<string, ILoadReferenceable> references = new Dictionary<string, ILoadReferenceable>();

        public static void SaveToFile(IExposable root, string rootName, string path)
        {
            mode = LoadSaveMode.Saving;
            curNode = new XElement(rootName);
            try
            {
                root.ExposeData();
                curNode.Save(path);
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
            }
        }

        /// <summary>Reads every value, then resolves references, then runs post-load init on each loaded object.</summary>
        public static void LoadFromFile(IExposable root, string path)
        {
            loaded.Clear();
            references.Clear();
            XElement rootNode = XDocument.Load(path).Root;
            try
            {
                mode = LoadSaveMode.LoadingVars;
                Expose(root, rootNode);
                foreach (LoadSaveMode pass in new[] { LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    foreach ((IExposable obj, XElement node) in loaded.ToList())
                    {
                        curNode = node;
                        obj.ExposeData();
                    }
                }
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
            }
        }

        public static void EnterNode(string name)
        {
            if (mode == LoadSaveMode.Saving)
            {
                XElement child = new XElement(name);
                curNode.Add(child);
                curNode = child;
            }
            else
            {
                // The game's EnterNode returns false when the node is missing. This one returns
                // nothing and moves to a detached empty element, so later reads there find no
                // children.
                curNode = curNode.Element(name) ?? new XElement(name);
            }
        }

        public static void ExitNode() => curNode = curNode.Parent ?? curNode;

        internal static void Expose(IExposable obj, XElement node)
        {
            XElement parent = curNode;
            curNode = node;
            obj.ExposeData();
            curNode = parent;
            if (mode == LoadSaveMode.LoadingVars)
            {
                loaded.Add((obj, node));
                if (obj is ILoadReferenceable referenceable)
                {
                    references[referenceable.GetUniqueLoadID()] = referenceable;
                }
            }
        }

        internal static XElement Write(string label, object value)
        {
            XElement node = new XElement(label, value);
            curNode.Add(node);
            return node;
        }

        internal static string FormatValue(object value)
        {
            return value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString();
        }

        internal static object ParseValue(string text, Type type)
        {
            if (type == typeof(string))
            {
                return text;
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }
            if (type == typeof(IntVec3))
            {
                return IntVec3.FromString(text);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static T SaveDeep<T>(XElement node, T value) where T : IExposable
        {
            node.SetAttributeValue("Class", value.GetType().FullName);
            Expose(value, node);
            return value;
        }

        internal static T LoadDeep<T>(XElement node, params object[] ctorArgs)
        {
            string className = node.Attribute("Class")?.Value;
            Type type = className != null ? GenTypes.GetTypeInAnyAssembly(className) : typeof(T);
            T value = ctorArgs.Length > 0
                ? (T)Activator.CreateInstance(type, ctorArgs)
                : (T)Activator.CreateInstance(type, true);
            Expose((IExposable)value, node);
            return value;
        }
    }

    public static class Scribe_Values
    {
        /// <summary>
        /// The game skips writing a value equal to its default unless forceSave is set; this always
        /// writes and ignores forceSave.
        /// </summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                Scribe.Write(label, Scribe.FormatValue(value));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement node = Scribe.curNode.Element(label);
                value = node == null ? defaultValue : (T)Scribe.ParseValue(node.Value, typeof(T));
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                Scribe.Write(label, value?.defName ?? "null");
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                value = DefDatabase<T>.GetNamedSilentFail(Scribe.curNode.Element(label)?.Value);
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T value, string label, params object[] ctorArgs) where T : IExposable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value != null)
                {
                    Scribe.SaveDeep(Scribe.Write(label, null), value);
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement node = Scribe.curNode.Element(label);
                value = node == null ? default : Scribe.LoadDeep<T>(node, ctorArgs);
            }
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T value, string label) where T : ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                Scribe.Write(label, value?.GetUniqueLoadID() ?? "null");
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                string id = Scribe.curNode.Element(label)?.Value;
                value = id != null && Scribe.references.TryGetValue(id, out ILoadReferenceable found) ? (T)found : default;
            }
        }
    }

    public static class Scribe_Collections
    {
        /// <summary>
        /// In the game, LookMode.Undefined is resolved from the item type. Here it falls through to
        /// the plain value branch, and Deep items take no constructor arguments.
        /// </summary>
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null)
                {
                    return;
                }
                XElement node = Scribe.Write(label, null);
                foreach (T item in list)
                {
                    XElement li = new XElement("li");
                    node.Add(li);
                    switch (lookMode)
                    {
                        case LookMode.Deep:
                            Scribe.SaveDeep(li, (IExposable)item);
                            break;
                        case LookMode.Def:
                            li.Value = (item as Def)?.defName ?? "null";
                            break;
                        case LookMode.Reference:
                            li.Value = (item as ILoadReferenceable)?.GetUniqueLoadID() ?? "null";
                            break;
                        default:
                            li.Value = Scribe.FormatValue(item) ?? "";
                            break;
                    }
                }
                return;
            }

            XElement listNode = Scribe.curNode.Element(label);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                if (listNode == null)
                {
                    list = null;
                    return;
                }
                List<T> result = new List<T>();
                foreach (XElement li in listNode.Elements("li"))
                {
                    switch (lookMode)
                    {
                        case LookMode.Deep:
                            result.Add(Scribe.LoadDeep<T>(li));
                            break;
                        case LookMode.Def:
                            result.Add((T)(object)GenDefDatabase.GetDef(typeof(T), li.Value));
                            break;
                        case LookMode.Reference:
                            result.Add(default);
                            break;
                        default:
                            result.Add((T)Scribe.ParseValue(li.Value, typeof(T)));
                            break;
                    }
                }
                list = result;
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs && lookMode == LookMode.Reference && listNode != null && list != null)
            {
                list = listNode.Elements("li").Select(li => Scribe.references.TryGetValue(li.Value, out ILoadReferenceable found) ? (T)found : default).ToList();
            }
        }
    }
}
