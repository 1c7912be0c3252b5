// Example host: does the game's part for the mod. It loads the stand-in's game data and the mod,
// makes a game and a map with colonists, a powered comms console, silver, a trade beacon and the
// factions, then runs typed commands, one a line, from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace BlackMarketCrates.Host
{
    /// <summary>
    /// Owns one running game and collects every line it reports in Output; Program clears Output
    /// before each command and prints it afterwards, so each batch of output belongs to one
    /// command.
    /// </summary>
    public class ExampleHost
    {
        public Map Map;
        public Building_CommsConsole Console;
        public Dialog_ModSettings SettingsPage;
        public readonly List<string> Output = new List<string>();
        /// <summary>
        /// Static, so game data and the mod are loaded at most once per process, however many hosts
        /// are built.
        /// </summary>
        private static bool loaded;
        /// <summary>
        /// The most recently constructed host. The static event handlers write to it, so a host
        /// must exist before any message or window event fires.
        /// </summary>
        private static ExampleHost current;

        /// <summary>
        /// Subscribes once per process; both handlers send their text to whichever host is current
        /// at the time the event fires.
        /// </summary>
        static ExampleHost()
        {
            Messages.Received += (text, def) => current.Output.Add("Message: " + text);
            Find.WindowStack.Opened += window => current.Output.Add("Window: " + window.GetType().Name);
        }

        /// <summary>
        /// Goes four folders up from the build output folder. For example,
        /// ".../host/bin/Debug/&lt;framework&gt;/" gives the folder that holds host, stubs and src.
        /// </summary>
        public static string Root => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));

        /// <summary>Loads the game data and the mod once per process, as the game does at start.</summary>
        public static void LoadMod(string settingsFolder)
        {
            // Set on every call, even after loading, so a later call changes the settings folder
            // without reloading anything.
            LoadedModManager.SettingsFolder = settingsFolder;
            if (!loaded)
            {
                // Touching the mod type makes the runtime load the mod's assembly before LoadAll
                // runs.
                typeof(BlackMarketCratesMod).ToString();
                LoadedModManager.LoadAll(Path.Combine(Root, "stubs", "Data"), Path.Combine(Root, "src"));
                loaded = true;
            }
        }

        public ExampleHost()
        {
            // Set before NewGame so that events raised while the game is built already reach this
            // host.
            current = this;
            NewGame();
        }

        public void NewGame()
        {
            Current.Game = new Game();
            // Clears windows and sent messages left over from an earlier game in this process.
            Find.WindowStack.Windows.Clear();
            Messages.Sent.Clear();
            // Called after each new Game, here and in the load command, so letters of the game now
            // running reach Output.
            ListenForLetters();
            // Adds one faction per loaded FactionDef; Faction.OfPlayer later finds the one whose
            // def is marked as the player's.
            foreach (FactionDef def in DefDatabase<FactionDef>.AllDefs)
            {
                Find.FactionManager.Add(new Faction { def = def, name = def.LabelCap });
            }
            foreach (Faction faction in Find.FactionManager.AllFactions)
            {
                // Permanent enemies get -100, the civil outlanders 0 and all others 100. Under the
                // faction thresholds of -75 and 75 these come out hostile, neutral and allied.
                faction.SetGoodwill(Faction.OfPlayer, faction.def.permanentEnemy ? -100 : faction.def.defName == "OutlanderCivil" ? 0 : 100);
                // Mirrors the value so that both sides of every relation hold the same goodwill.
                Faction.OfPlayer.SetGoodwill(faction, faction.GoodwillWith(Faction.OfPlayer));
            }
            Ideo ideo = new Ideo { name = "Black Coin" };
            Find.IdeoManager.Add(ideo);
            Faction.OfPlayer.ideos.SetPrimary(ideo);
            Map = new Map();
            Find.Maps.Add(Map);
            // The cast needs the CommsConsole def to make a Building_CommsConsole; Run later needs
            // this console for the menu and power commands.
            Console = (Building_CommsConsole)GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("CommsConsole")), new IntVec3(25, 0, 30), Map);
            GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("OrbitalTradeBeacon")), new IntVec3(10, 0, 10), Map);
            for (int i = 0; i < 3; i++)
            {
                // Three colonists in a row, at x = 20, 21 and 22 on z = 20.
                GenSpawn.Spawn(PawnGenerator.GeneratePawn(PawnKindDefOf.Colonist, Faction.OfPlayer), new IntVec3(20 + i, 0, 20), Map);
            }
            SetSilver(2000);
            // Selects the first colonist so that the menu command has a pawn to build options for.
            Find.Selector.selected.Clear();
            Find.Selector.selected.Add(Map.mapPawns.FreeColonistsSpawned.First());
        }

        private void ListenForLetters() => Find.LetterStack.Received += letter => Output.Add("Letter: " + letter.Label);

        /// <summary>
        /// Removes all silver on the map, then lays new stacks of at most 500 in a row from (15, 0,
        /// 25). For example, 1200 gives 500 at x=15, 500 at x=16 and 200 at x=17; zero or a
        /// negative amount leaves no silver.
        /// </summary>
        public void SetSilver(int amount)
        {
            foreach (Thing silver in Map.listerThings.ThingsOfDef(ThingDefOf.Silver))
            {
                silver.Destroy(DestroyMode.Vanish);
            }
            for (int i = 0; amount > 0; i++)
            {
                Thing stack = ThingMaker.MakeThing(ThingDefOf.Silver);
                stack.stackCount = Math.Min(500, amount);
                amount -= stack.stackCount;
                GenSpawn.Spawn(stack, new IntVec3(15 + i, 0, 25), Map);
            }
        }

        public void Tick(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Find.TickManager.DoSingleTick();
            }
        }

        private void Print(string text) => Output.Add(text);

        /// <summary>
        /// Describes only the top window. Option numbers start at 1, matching what pick expects.
        /// </summary>
        private void PrintTop()
        {
            Window top = Find.WindowStack.Top;
            if (top is Dialog_NodeTree tree)
            {
                Print(tree.Describe());
                for (int i = 0; i < tree.curNode.options.Count; i++)
                {
                    Print("  " + (i + 1) + ". " + tree.curNode.options[i]);
                }
            }
            else if (top is FloatMenu menu)
            {
                for (int i = 0; i < menu.options.Count; i++)
                {
                    Print("  " + (i + 1) + ". " + menu.options[i]);
                }
            }
            else if (top is Dialog_ModSettings page)
            {
                // The settings page is drawn with the current event, and whatever Widgets.Shown
                // holds afterwards is copied into Output.
                page.Draw();
                Output.AddRange(Widgets.Shown);
            }
            else if (top != null)
            {
                Print(top.Describe());
            }
        }

        /// <summary>Runs one command line and returns false when the line is not understood.</summary>
        public bool Run(string line)
        {
            // Splits on single spaces and drops empty pieces. A blank line returns true without
            // describing the top window.
            string[] parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return true;
            }
            // Everything after the command word, rejoined with single spaces.
            string arg = string.Join(" ", parts.Skip(1));
            switch (parts[0])
            {
                case "menu":
                    // Builds the float menu the selected pawns would get at the console's cell.
                    Find.WindowStack.Add(new FloatMenu(FloatMenuMakerMap.GetOptions(Find.Selector.selected.OfType<Pawn>().ToList(), Console.Position)));
                    break;
                case "pick":
                    // Pick numbers start at 1. A non-numeric argument makes int.Parse throw out of
                    // Run, and the same holds for tick, silver and open.
                    Pick(int.Parse(arg) - 1);
                    break;
                case "tick":
                    Tick(int.Parse(arg));
                    break;
                case "power":
                    // Any argument other than "on" turns the console's power off.
                    Console.GetComp<CompPowerTrader>().powerOn = arg == "on";
                    break;
                case "silver":
                    SetSilver(int.Parse(arg));
                    break;
                case "things":
                    foreach (Thing thing in Map.AllThings)
                    {
                        Pawn pawn = thing as Pawn;
                        Print(thing.LabelCapNoCount + " x" + thing.stackCount + " faction=" + (thing.Faction?.Name ?? "none") + " at " + thing.Position
                            + (thing.IsForbidden(Faction.OfPlayer) ? " forbidden" : "") + (thing.IsBurning() ? " burning" : "") + (pawn?.MentalStateDef != null ? " " + pawn.MentalStateDef.defName : ""));
                    }
                    break;
                case "unforbid":
                    // ToList takes a snapshot before the changes are made.
                    Map.AllThings.ToList().ForEach(thing => thing.SetForbidden(false));
                    break;
                case "letters":
                    List<Letter> letters = Find.LetterStack.LettersListForReading;
                    for (int i = 0; i < letters.Count; i++)
                    {
                        Print("  " + (i + 1) + ". " + letters[i].Label);
                    }
                    break;
                case "open":
                    Find.LetterStack.LettersListForReading[int.Parse(arg) - 1].OpenLetter();
                    break;
                case "settings":
                    // Keeps one page between calls until close drops it, and adds it to the window
                    // stack only if it is not already open.
                    SettingsPage ??= new Dialog_ModSettings(LoadedModManager.GetMod<BlackMarketCratesMod>());
                    if (!Find.WindowStack.Windows.Contains(SettingsPage))
                    {
                        Find.WindowStack.Add(SettingsPage);
                    }
                    break;
                case "set":
                    // The last space separates the label from the value. "set BMC_Multiplier_X
                    // 1.5" gives label "BMC_Multiplier_X" and value "1.5"; a single word gives a
                    // null value.
                    int split = arg.LastIndexOf(' ');
                    Set(split < 0 ? arg : arg.Substring(0, split), split < 0 ? null : arg.Substring(split + 1));
                    break;
                case "close":
                    // Drops the page reference even when the removed window was some other window,
                    // so the next settings command builds a new page.
                    Find.WindowStack.TryRemove(Find.WindowStack.Top);
                    SettingsPage = null;
                    break;
                case "trade":
                    Trade(parts);
                    break;
                case "save":
                    Scribe.SaveToFile(Current.Game, "game", arg);
                    break;
                case "load":
                    // Loads into a fresh game, listens for its letters again, then takes the first
                    // map and its first comms console. Loading throws if the saved map has no
                    // console.
                    Current.Game = new Game();
                    Scribe.LoadFromFile(Current.Game, arg);
                    ListenForLetters();
                    Map = Find.Maps.First();
                    Console = Map.AllThings.OfType<Building_CommsConsole>().First();
                    break;
                default:
                    // An unknown command prints and returns false without describing the top
                    // window.
                    Print("Unknown command: " + line);
                    return false;
            }
            // Every recognised command ends by describing whatever window is now on top.
            PrintTop();
            return true;
        }

        /// <summary>
        /// The index starts at 0 and must be within range. A float menu closes before the option
        /// runs, so a window the option opens ends up on top; disabled options do nothing. Node
        /// tree options are activated directly.
        /// </summary>
        private void Pick(int index)
        {
            Window top = Find.WindowStack.Top;
            if (top is FloatMenu menu)
            {
                FloatMenuOption option = menu.options[index];
                if (!option.Disabled)
                {
                    menu.Close();
                    option.Chosen();
                }
            }
            else if (top is Dialog_NodeTree tree)
            {
                tree.curNode.options[index].Activate();
            }
        }

        /// <summary>Operates the control with the label: a click there, so a focused text field elsewhere loses focus.</summary>
        public void Set(string label, string value)
        {
            if (!(Find.WindowStack.Top is Dialog_ModSettings page))
            {
                return;
            }
            // Labels starting with BMC_Multiplier_ are taken as text fields and get a key event,
            // keeping their focus. Every other control gets a mouse press, and focus is cleared
            // first.
            bool textField = label.StartsWith("BMC_Multiplier_");
            Event.current.type = textField ? EventType.KeyDown : EventType.MouseDown;
            // A mouse position off the page, so the click lands on no drawn rectangle.
            Event.current.mousePosition = new Vector2(-1f, -1f);
            if (!textField)
            {
                GUI.FocusControl(null);
            }
            Widgets.InputLabel = label;
            Widgets.InputValue = value;
            page.Draw();
            // Reset to Repaint so that the later draw in PrintTop only shows the page and does not
            // handle the input again.
            Event.current.type = EventType.Repaint;
        }

        /// <summary>
        /// Takes "trade accept" or "trade buy|sell &lt;label words&gt; &lt;count&gt;", and acts
        /// only while a trade dialog is on top. A bare "trade" makes parts[1] throw.
        /// </summary>
        private void Trade(string[] parts)
        {
            if (!(Find.WindowStack.Top is Dialog_Trade trade))
            {
                return;
            }
            if (parts[1] == "accept")
            {
                trade.TryAccept();
                return;
            }
            // The words between the action and the count. For "trade buy wood log 50" this gives
            // label "wood log" and count 50.
            string label = string.Join(" ", parts.Skip(2).Take(parts.Length - 3));
            int count = int.Parse(parts.Last());
            // Sell picks colony-owned rows and any other action picks the trader's rows, matching
            // the first row whose label starts with the given text, ignoring case.
            Tradeable row = trade.tradeables.FirstOrDefault(candidate => candidate.colonyOwned == (parts[1] == "sell") && candidate.thing.LabelCapNoCount.StartsWith(label, StringComparison.OrdinalIgnoreCase));
            if (row != null)
            {
                // Positive for a sale and negative for a purchase, capped at the stack's count.
                // For example, buying 50 from a stack of 30 sets -30.
                row.countToTransfer = (parts[1] == "sell" ? 1 : -1) * Math.Min(count, row.thing.stackCount);
            }
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            // Uses the first argument as the settings folder, otherwise Config under Root.
            ExampleHost.LoadMod(args.Length > 0 ? args[0] : Path.Combine(ExampleHost.Root, "Config"));
            ExampleHost host = new ExampleHost();
            string line;
            // Echoes each input line before its output; Run's result is ignored, and the loop ends
            // when input ends.
            while ((line = System.Console.ReadLine()) != null)
            {
                System.Console.WriteLine("> " + line);
                host.Output.Clear();
                host.Run(line);
                host.Output.ForEach(System.Console.WriteLine);
            }
        }
    }
}
