// Stand-in for the game's Verse core: defs and their database, random numbers, collection and
// text helpers, translation of keyed strings, logging. Only what the mod, the host and the tests
// call; the logic is plain but real.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Verse
{
    public class Def
    {
        public string defName = "UnnamedDef";
        public string label;
        public string description;
        public ModContentPack modContentPack;

        public TaggedString LabelCap => label.CapitalizeFirst();

        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();
        private static readonly Dictionary<string, T> byName = new Dictionary<string, T>();

        public static IEnumerable<T> AllDefs => defs;
        public static List<T> AllDefsListForReading => defs;

        public static void Add(T def)
        {
            if (byName.TryGetValue(def.defName, out T old))
            {
                defs.Remove(old);
            }
            defs.Add(def);
            byName[def.defName] = def;
        }

        public static T GetNamed(string defName)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null)
            {
                Log.Error("Failed to find " + typeof(T).Name + " named " + defName);
            }
            return def;
        }

        public static T GetNamedSilentFail(string defName)
        {
            return defName != null && byName.TryGetValue(defName, out T def) ? def : null;
        }
    }

    /// <summary>
    /// Messages are only kept in Lines, not written to the game's log.
    /// </summary>
    public static class Log
    {
        public static readonly List<string> Lines = new List<string>();

        public static void Message(string text) => Lines.Add(text);
        public static void Warning(string text) => Lines.Add("Warning: " + text);
        public static void Error(string text) => Lines.Add("Error: " + text);
    }

    public static class Rand
    {
        private static Random random = new Random();

        public static int Seed { set => random = new Random(value); }
        public static float Value => (float)random.NextDouble();
        public static int Int => random.Next(int.MinValue, int.MaxValue);
        public static bool Chance(float chance) => chance >= 1f || (chance > 0f && Value < chance);
        public static float Range(float min, float max) => max <= min ? min : min + Value * (max - min);
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
        public static int RangeInclusive(int min, int max) => max <= min ? min : random.Next(min, max + 1);
    }

    public static class GenCollection
    {
        public static bool NullOrEmpty<T>(this IEnumerable<T> list) => list == null || !list.Any();

        public static IEnumerable<T> InRandomOrder<T>(this IEnumerable<T> source) => source.OrderBy(item => Rand.Value).ToList();

        public static T RandomElement<T>(this IEnumerable<T> source)
        {
            List<T> list = source.ToList();
            if (list.Count == 0)
            {
                throw new InvalidOperationException("Getting random element from empty collection.");
            }
            return list[Rand.Range(0, list.Count)];
        }

        public static T RandomElementWithFallback<T>(this IEnumerable<T> source, T fallback = default)
        {
            List<T> list = source.ToList();
            return list.Count == 0 ? fallback : list[Rand.Range(0, list.Count)];
        }

        public static T RandomElementByWeight<T>(this IEnumerable<T> source, Func<T, float> weightSelector)
        {
            List<T> list = source.ToList();
            List<float> weights = list.Select(item => Math.Max(0f, weightSelector(item))).ToList();
            float total = weights.Sum();
            if (list.Count == 0 || total <= 0f)
            {
                throw new InvalidOperationException("Random element by weight from empty or weightless collection.");
            }
            float roll = Rand.Value * total;
            for (int i = 0; i < list.Count; i++)
            {
                roll -= weights[i];
                if (roll < 0f)
                {
                    return list[i];
                }
            }
            return list.Last();
        }
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string text) => string.IsNullOrEmpty(text);

        public static string CapitalizeFirst(this string text)
        {
            return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        public static bool ContainsAny(this string text, params string[] parts) => parts.Any(part => text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0);

        public static bool DefNameEqualsAny(this string text, params string[] names) => names.Contains(text);
    }

    public struct TaggedString
    {
        private readonly string rawText;

        public TaggedString(string text)
        {
            rawText = text;
        }

        public string RawText => rawText ?? "";

        public bool NullOrEmpty() => string.IsNullOrEmpty(rawText);

        public TaggedString CapitalizeFirst() => new TaggedString(RawText.CapitalizeFirst());

        public static implicit operator string(TaggedString s) => s.RawText;
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public static TaggedString operator +(TaggedString a, string b) => new TaggedString(a.RawText + b);

        public override string ToString() => RawText;
    }

    public struct NamedArgument
    {
        public object arg;
        public string label;

        public NamedArgument(object arg, string label)
        {
            this.arg = arg;
            this.label = label;
        }

        public override string ToString() => arg is Pawn pawn ? pawn.LabelShort : arg?.ToString() ?? "";
    }

    public static class NamedArgumentUtility
    {
        public static NamedArgument Named(this object arg, string label) => new NamedArgument(arg, label);
    }

    /// <summary>The keyed strings of the active language, filled from Languages/English/Keyed.</summary>
    public static class LanguageDatabase
    {
        public static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();
    }

    public static class Translator
    {
        public static bool CanTranslate(this string key) => key != null && LanguageDatabase.Keyed.ContainsKey(key);

        public static TaggedString Translate(this string key)
        {
            if (key != null && LanguageDatabase.Keyed.TryGetValue(key, out string text))
            {
                return text;
            }
            Log.Warning("Missing translation key: " + key);
            return key;
        }

        /// <summary>Fills {0}, {1}, ... by position and {NAME} from named arguments.</summary>
        public static TaggedString Translate(this string key, params object[] args)
        {
            string text = Translate(key);
            for (int i = 0; i < args.Length; i++)
            {
                text = text.Replace("{" + i + "}", args[i]?.ToString() ?? "");
                if (args[i] is NamedArgument named && named.label != null)
                {
                    // Any suffix after the label, such as {PAWN_pronoun}, gives the same text as
                    // the plain label, which for a pawn is its short label; the game resolves such
                    // suffixes to pronouns and other forms.
                    text = Regex.Replace(text, "\\{" + Regex.Escape(named.label) + "(_[a-zA-Z]+)?\\}", named.ToString(), RegexOptions.IgnoreCase);
                }
            }
            return text;
        }
    }
}
