// Stand-in for the game's mod loading: reads a mod folder's About, Defs and English Keyed strings,
// builds defs from XML by reflection, binds [DefOf] fields, runs [StaticConstructorOnStartup]
// classes, builds the Mod subclasses, and reads and writes mod settings files through Scribe.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute
    {
    }

    public static class ModsConfig
    {
        /// <summary>
        /// Every expansion reports as active in this stub, while the game reports only the
        /// installed and enabled ones.
        /// </summary>
        public static bool IdeologyActive => true;
        public static bool AnomalyActive => true;
        public static bool BiotechActive => true;
        public static bool RoyaltyActive => true;
    }

    public class ModContentPack
    {
        public string RootDir;
        public string PackageId;
        public string Name;

        /// <summary>
        /// This stub finds the core mod by the package id core, while the game's core mod has its
        /// own package id and the game's official mods include the expansions.
        /// </summary>
        public bool IsCoreMod => PackageId == "core";
        public bool IsOfficialMod => IsCoreMod;
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;

        public virtual void ExposeData()
        {
        }

        public void Write() => LoadedModManager.WriteModSettings(this);
    }

    public abstract class Mod
    {
        private ModSettings modSettings;

        public ModContentPack Content { get; }

        protected Mod(ModContentPack content)
        {
            Content = content;
        }

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = LoadedModManager.ReadModSettings<T>(this);
            }
            return (T)modSettings;
        }

        public virtual string SettingsCategory() => "";

        public virtual void DoSettingsWindowContents(UnityEngine.Rect inRect)
        {
        }

        public virtual void WriteSettings() => modSettings?.Write();
    }

    public static class GenDefDatabase
    {
        public static Def GetDef(Type defType, string defName)
        {
            Type database = typeof(DefDatabase<>).MakeGenericType(defType);
            return (Def)database.GetMethod("GetNamedSilentFail").Invoke(null, new object[] { defName });
        }

        public static void AddDef(Def def)
        {
            typeof(DefDatabase<>).MakeGenericType(def.GetType()).GetMethod("Add").Invoke(null, new object[] { def });
            for (Type baseType = def.GetType().BaseType; baseType != typeof(Def) && baseType != null; baseType = baseType.BaseType)
            {
                typeof(DefDatabase<>).MakeGenericType(baseType).GetMethod("Add").Invoke(null, new object[] { def });
            }
        }
    }

    public static class LoadedModManager
    {
        public static readonly List<ModContentPack> RunningMods = new List<ModContentPack>();
        public static readonly List<Mod> ModHandles = new List<Mod>();
        public static string SettingsFolder = "Config";

        public static T GetMod<T>() where T : Mod => ModHandles.OfType<T>().FirstOrDefault();
        private static readonly List<(Type defType, string defName, Action<Def> assign)> pendingDefRefs = new List<(Type, string, Action<Def>)>();

        /// <summary>Loads the given content folders (the game's data first), then starts the mods as the game does.</summary>
        public static void LoadAll(params string[] rootDirs)
        {
            foreach (string rootDir in rootDirs)
            {
                XElement about = File.Exists(Path.Combine(rootDir, "About", "About.xml")) ? XDocument.Load(Path.Combine(rootDir, "About", "About.xml")).Root : null;
                ModContentPack pack = new ModContentPack { RootDir = rootDir, PackageId = about?.Element("packageId")?.Value ?? "core", Name = about?.Element("name")?.Value ?? "Core" };
                RunningMods.Add(pack);
                foreach (string file in FilesIn(Path.Combine(rootDir, "Defs")))
                {
                    foreach (XElement node in XDocument.Load(file).Root.Elements())
                    {
                        // Def inheritance through ParentName and Abstract, and XML patches, are
                        // not applied in this stub, unlike in the game.
                        Def def = (Def)FromXml(node, GenTypes.GetTypeInAnyAssembly(node.Name.LocalName));
                        def.modContentPack = pack;
                        GenDefDatabase.AddDef(def);
                    }
                }
                foreach (string file in FilesIn(Path.Combine(rootDir, "Languages", "English", "Keyed")))
                {
                    foreach (XElement node in XDocument.Load(file).Root.Elements())
                    {
                        LanguageDatabase.Keyed[node.Name.LocalName] = node.Value;
                    }
                }
            }
            foreach ((Type defType, string defName, Action<Def> assign) in pendingDefRefs)
            {
                assign(GenDefDatabase.GetDef(defType, defName));
            }
            pendingDefRefs.Clear();
            DefOfHelper.RebindAllDefOfs(GenTypes.AllTypes);
            foreach (Type type in GenTypes.AllTypes.Where(type => type.IsDefined(typeof(StaticConstructorOnStartup), false)))
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }
            foreach (Type type in GenTypes.AllSubclassesNonAbstract(typeof(Mod)))
            {
                // Each Mod subclass gets the first non-core pack in this stub, while the game
                // gives every Mod subclass the content pack of the mod whose assembly holds it.
                ModContentPack pack = RunningMods.FirstOrDefault(mod => mod.PackageId != "core") ?? RunningMods.First();
                ModHandles.Add((Mod)Activator.CreateInstance(type, pack));
            }
        }

        private static IEnumerable<string> FilesIn(string dir) => Directory.Exists(dir) ? Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories).OrderBy(file => file) : Enumerable.Empty<string>();

        /// <summary>Builds an object from XML: child elements fill fields by name, li elements fill lists, a Class attribute picks a subclass, def references resolve after loading.</summary>
        private static object FromXml(XElement node, Type type)
        {
            string className = node.Attribute("Class")?.Value;
            if (className != null)
            {
                type = GenTypes.GetTypeInAnyAssembly(className);
            }
            object result = Activator.CreateInstance(type, true);
            foreach (XElement child in node.Elements())
            {
                FieldInfo field = type.GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null)
                {
                    Log.Error("XML error: " + type.Name + " has no field " + child.Name.LocalName);
                    continue;
                }
                if (typeof(Def).IsAssignableFrom(field.FieldType))
                {
                    pendingDefRefs.Add((field.FieldType, child.Value, def => field.SetValue(result, def)));
                }
                else
                {
                    field.SetValue(result, ValueFromXml(child, field.FieldType));
                }
            }
            return result;
        }

        private static object ValueFromXml(XElement node, Type type)
        {
            if (type == typeof(Type))
            {
                return GenTypes.GetTypeInAnyAssembly(node.Value);
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type itemType = type.GetGenericArguments()[0];
                System.Collections.IList list = (System.Collections.IList)Activator.CreateInstance(type);
                if (itemType == typeof(StatModifier))
                {
                    foreach (XElement statNode in node.Elements())
                    {
                        StatModifier modifier = new StatModifier { value = (float)Scribe.ParseValue(statNode.Value, typeof(float)) };
                        pendingDefRefs.Add((typeof(StatDef), statNode.Name.LocalName, def => modifier.stat = (StatDef)def));
                        list.Add(modifier);
                    }
                    return list;
                }
                foreach (XElement li in node.Elements("li"))
                {
                    if (typeof(Def).IsAssignableFrom(itemType))
                    {
                        int index = list.Add(null);
                        pendingDefRefs.Add((itemType, li.Value, def => list[index] = def));
                    }
                    else
                    {
                        list.Add(ValueFromXml(li, itemType));
                    }
                }
                return list;
            }
            if (type.IsEnum && type.IsDefined(typeof(FlagsAttribute), false))
            {
                return Enum.Parse(type, node.Value.Replace(' ', ','));
            }
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(IntVec3))
            {
                return Scribe.ParseValue(node.Value.Trim(), type);
            }
            return FromXml(node, type);
        }

        public static string SettingsFile(Mod mod) => Path.Combine(SettingsFolder, "Mod_" + mod.Content.PackageId + "_" + mod.GetType().Name + ".xml");

        public static T ReadModSettings<T>(Mod mod) where T : ModSettings, new()
        {
            T settings = new T { Mod = mod };
            string path = SettingsFile(mod);
            if (File.Exists(path))
            {
                Scribe.LoadFromFile(settings, path);
            }
            return settings;
        }

        public static void WriteModSettings(ModSettings settings)
        {
            Directory.CreateDirectory(SettingsFolder);
            Scribe.SaveToFile(settings, "SettingsBlock", SettingsFile(settings.Mod));
        }
    }
}
