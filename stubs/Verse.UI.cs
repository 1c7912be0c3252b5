// Stand-in for the game's user interface: the window stack, node-tree dialogs, letters, messages,
// float menus, the mod settings page and the widgets it draws. Nothing is rendered: each control
// reports what it shows to Widgets.Shown, and input the user typed for a control (by label) is
// applied when that control is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public abstract class Window
    {
        public virtual string Describe() => GetType().Name;

        public virtual void PostClose()
        {
        }

        public void Close() => Find.WindowStack.TryRemove(this);
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();
        public event Action<Window> Opened;

        public Window Top => Windows.LastOrDefault();

        public void Add(Window window)
        {
            Windows.Add(window);
            Opened?.Invoke(window);
        }

        public bool TryRemove(Window window)
        {
            if (!Windows.Remove(window))
            {
                return false;
            }
            window.PostClose();
            return true;
        }
    }

    public class DiaOption
    {
        public string text;
        public Action action;
        public DiaNode link;
        public bool resolveTree;
        public bool disabled;
        public string disabledReason;
        public Dialog_NodeTree dialog;

        public DiaOption(string text)
        {
            this.text = text;
        }

        public void Disable(string reason)
        {
            disabled = true;
            disabledReason = reason;
        }

        /// <summary>The player clicks the option: the tree closes if asked, the action runs, the link opens.</summary>
        public void Activate()
        {
            if (disabled)
            {
                return;
            }
            if (resolveTree)
            {
                dialog?.Close();
            }
            action?.Invoke();
            if (link != null)
            {
                dialog?.GotoNode(link);
            }
        }

        public override string ToString() => disabled ? text + " (" + disabledReason + ")" : text;
    }

    public class DiaNode
    {
        public string text;
        public List<DiaOption> options = new List<DiaOption>();

        public DiaNode(string text)
        {
            this.text = text;
        }
    }

    public class Dialog_NodeTree : Window
    {
        public DiaNode curNode;
        public string title;

        /// <summary>
        /// delayInteractivity and radioMode are ignored by this stub, while the game's
        /// Dialog_NodeTree makes use of both.
        /// </summary>
        public Dialog_NodeTree(DiaNode nodeRoot, bool delayInteractivity = false, bool radioMode = false, string title = null)
        {
            this.title = title;
            GotoNode(nodeRoot);
        }

        public void GotoNode(DiaNode node)
        {
            curNode = node;
            foreach (DiaOption option in node.options)
            {
                option.dialog = this;
            }
        }

        public override string Describe() => (title ?? "") + "\n" + curNode.text;
    }

    public class Letter : IExposable, ILoadReferenceable
    {
        public LetterDef def;
        public int ID;
        public LookTargets lookTargets;
        public Faction relatedFaction;
        protected TaggedString label;

        public TaggedString Label
        {
            get => label;
            set => label = value;
        }

        public virtual void OpenLetter()
        {
        }

        public string GetUniqueLoadID() => "Letter_" + ID;

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref ID, "ID");
            string labelText = label;
            Scribe_Values.Look(ref labelText, "label");
            label = labelText;
            Scribe_References.Look(ref relatedFaction, "relatedFaction");
        }
    }

    public abstract class ChoiceLetter : Letter
    {
        private TaggedString text;

        public TaggedString Text
        {
            get => text;
            set => text = value;
        }

        public abstract IEnumerable<DiaOption> Choices { get; }

        public virtual bool ShouldAutomaticallyOpenLetter => false;

        protected DiaOption Option_Close => new DiaOption("OK") { resolveTree = true };

        protected DiaOption Option_Postpone => new DiaOption("Postpone") { resolveTree = true };

        public override void OpenLetter()
        {
            DiaNode node = new DiaNode(Text);
            node.options.AddRange(Choices);
            Find.WindowStack.Add(new Dialog_NodeTree(node, title: Label));
        }

        public override void ExposeData()
        {
            base.ExposeData();
            string textValue = text;
            Scribe_Values.Look(ref textValue, "text");
            text = textValue;
        }
    }

    public class StandardLetter : ChoiceLetter
    {
        public override IEnumerable<DiaOption> Choices
        {
            get { yield return Option_Close; }
        }
    }

    public class LetterStack : IExposable
    {
        private List<Letter> letters = new List<Letter>();
        private int nextID;
        public event Action<Letter> Received;

        public List<Letter> LettersListForReading => letters;

        public void ReceiveLetter(TaggedString label, TaggedString text, LetterDef textLetterDef, LookTargets lookTargets = null, Faction relatedFaction = null)
        {
            ReceiveLetter(new StandardLetter { def = textLetterDef, Label = label, Text = text, lookTargets = lookTargets, relatedFaction = relatedFaction });
        }

        public void ReceiveLetter(Letter letter)
        {
            letter.ID = nextID++;
            letters.Add(letter);
            Received?.Invoke(letter);
            if (letter is ChoiceLetter choice && choice.ShouldAutomaticallyOpenLetter)
            {
                letter.OpenLetter();
            }
        }

        public void RemoveLetter(Letter letter) => letters.Remove(letter);

        public void ExposeData()
        {
            Scribe_Values.Look(ref nextID, "nextID");
            Scribe_Collections.Look(ref letters, "letters", LookMode.Deep);
            letters ??= new List<Letter>();
        }
    }

    public static class Messages
    {
        public static readonly List<string> Sent = new List<string>();
        public static event Action<string, MessageTypeDef> Received;

        /// <summary>
        /// lookTargets is dropped in this stub, whereas the game's message lets the player jump to
        /// those targets.
        /// </summary>
        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true) => Message(text, def, historical);

        public static void Message(string text, MessageTypeDef def, bool historical = true)
        {
            Sent.Add(text);
            Received?.Invoke(text, def);
        }
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;

        public FloatMenuOption(string label, Action action)
        {
            Label = label;
            this.action = action;
        }

        public bool Disabled => action == null;

        public void Chosen() => action?.Invoke();

        public override string ToString() => Disabled ? Label + " (disabled)" : Label;
    }

    public class FloatMenu : Window
    {
        public readonly List<FloatMenuOption> options;

        public FloatMenu(List<FloatMenuOption> options)
        {
            this.options = options;
        }
    }

    public class FloatMenuContext
    {
        public List<Pawn> allSelectedPawns;
        public IntVec3 ClickedCell;
        public Map map;

        public FloatMenuContext(List<Pawn> selectedPawns, IntVec3 clickedCell, Map map)
        {
            allSelectedPawns = selectedPawns;
            ClickedCell = clickedCell;
            this.map = map;
        }

        public Pawn FirstSelectedPawn => allSelectedPawns.FirstOrDefault();
        public bool IsMultiselect => allSelectedPawns.Count > 1;
    }

    public abstract class FloatMenuOptionProvider
    {
        protected abstract bool Drafted { get; }
        protected abstract bool Undrafted { get; }
        protected abstract bool Multiselect { get; }

        public virtual bool Applies(FloatMenuContext context) => true;

        public virtual IEnumerable<FloatMenuOption> GetOptions(FloatMenuContext context)
        {
            yield break;
        }

        public bool SelectionAllowed(FloatMenuContext context)
        {
            // drafted is fixed at false in this stub, so only the Undrafted flag and the
            // multiselect rule decide; the game checks whether the selected pawn is drafted.
            bool drafted = false;
            return (Multiselect || !context.IsMultiselect) && (drafted ? Drafted : Undrafted);
        }
    }

    /// <summary>Asks every option provider in the loaded assemblies, as a right-click on a cell does.</summary>
    public static class FloatMenuMakerMap
    {
        public static List<FloatMenuOption> GetOptions(List<Pawn> selectedPawns, IntVec3 clickedCell)
        {
            FloatMenuContext context = new FloatMenuContext(selectedPawns, clickedCell, selectedPawns.FirstOrDefault()?.Map);
            return GenTypes.AllSubclassesNonAbstract(typeof(FloatMenuOptionProvider))
                .Select(type => (FloatMenuOptionProvider)Activator.CreateInstance(type))
                .Where(provider => provider.SelectionAllowed(context) && provider.Applies(context))
                .SelectMany(provider => provider.GetOptions(context))
                .ToList();
        }
    }

    public static class PlayerKnowledgeDatabase
    {
        public static readonly HashSet<ConceptDef> Learned = new HashSet<ConceptDef>();

        /// <summary>
        /// amount is ignored in this stub and any single call marks the concept learned, while the
        /// game adds the amount to the concept's stored knowledge.
        /// </summary>
        public static void KnowledgeDemonstrated(ConceptDef concept, KnowledgeAmount amount) => Learned.Add(concept);
    }

    /// <summary>The settings page of one mod; closing it writes the mod's settings.</summary>
    public class Dialog_ModSettings : Window
    {
        public readonly Mod mod;

        public Dialog_ModSettings(Mod mod)
        {
            this.mod = mod;
        }

        public void Draw() => Widgets.DrawFrame(() => mod.DoSettingsWindowContents(new Rect(0f, 0f, 860f, 640f)));

        public override void PostClose() => mod.WriteSettings();
    }

    /// <summary>Controls report what they show; the user's input is given by control label before a frame is drawn.</summary>
    public static class Widgets
    {
        public static readonly List<string> Shown = new List<string>();
        public static string InputLabel;
        public static string InputValue;
        public static bool InputUsed;
        private static string context = "";
        private static string lastLabel = "";

        public static void DrawFrame(Action draw)
        {
            Shown.Clear();
            InputUsed = false;
            context = "";
            draw();
            InputLabel = null;
        }

        internal static string Context => context;

        internal static void SetContext(string label)
        {
            context = label;
            lastLabel = "";
        }

        private static bool Matches(string label) => InputLabel != null && label.StartsWith(InputLabel, StringComparison.OrdinalIgnoreCase) && !InputUsed;

        public static void Label(Rect rect, string label)
        {
            lastLabel = label;
            Shown.Add("  " + label);
        }

        public static bool ButtonText(string label)
        {
            Shown.Add("[button] " + label);
            if (Matches(label))
            {
                InputUsed = true;
                return true;
            }
            return false;
        }

        public static void Checkbox(string label, ref bool checkOn)
        {
            if (Matches(label))
            {
                InputUsed = true;
                checkOn = InputValue == "on" || InputValue == "true" || (InputValue != "off" && InputValue != "false" && !checkOn);
            }
            Shown.Add("[" + (checkOn ? "x" : " ") + "] " + label);
        }

        public static float Slider(string label, float value, float min, float max)
        {
            if (Matches(label) && float.TryParse(InputValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float typed))
            {
                InputUsed = true;
                value = typed;
            }
            value = Mathf.Clamp(value, min, max);
            Shown.Add("[slider " + min + ".." + max + "] " + label + " = " + value.ToString("0.00"));
            return value;
        }

        public static float HorizontalSlider(Rect rect, float value, float min, float max) => Slider(context + " " + lastLabel, value, min, max);

        public static string TextField(Rect rect, string text)
        {
            string name = GUI.TakeNextControlName() ?? context;
            if (Matches(name))
            {
                InputUsed = true;
                text = InputValue;
                GUI.FocusControl(name);
            }
            Shown.Add("[text] " + name + " = " + text);
            return text;
        }

        /// <summary>
        /// Scroll views do nothing in this stub, so scrollPosition never changes; the game begins
        /// and ends a scrolled GUI area here.
        /// </summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect)
        {
        }

        public static void EndScrollView()
        {
        }
    }

    public class Listing_Standard
    {
        private Rect rect;
        private float curY;

        public void Begin(Rect rect)
        {
            this.rect = rect;
            curY = rect.y;
        }

        /// <summary>
        /// End does nothing here, while the game's Listing_Standard.End closes the GUI group that
        /// Begin opened.
        /// </summary>
        public void End()
        {
        }

        public Rect GetRect(float height)
        {
            Rect result = new Rect(rect.x, curY, rect.width, height);
            curY += height;
            return result;
        }

        public void Gap(float gapHeight = 12f) => curY += gapHeight;

        /// <summary>
        /// GapLine only adds the gap in this stub; the game also draws a horizontal line inside it.
        /// </summary>
        public void GapLine(float gapHeight = 12f) => Gap(gapHeight);

        /// <summary>
        /// maxHeight and tooltip are ignored here; the game caps the label's height and shows the
        /// tooltip.
        /// </summary>
        public void Label(string label, float maxHeight = -1f, string tooltip = null)
        {
            Widgets.SetContext(label);
            Widgets.Label(GetRect(24f), label);
        }

        public bool ButtonText(string label, string highlightTag = null)
        {
            GetRect(30f);
            return Widgets.ButtonText(label);
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            GetRect(24f);
            Widgets.Checkbox(label, ref checkOn);
        }

        public float Slider(float val, float min, float max)
        {
            GetRect(22f);
            return Widgets.Slider(Widgets.Context, val, min, max);
        }
    }
}
