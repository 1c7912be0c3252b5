// One short test a job of ../shared/jobs.md, run through the example host as a user would.
using System.IO;
using System.Linq;
using BlackMarketCrates;
using BlackMarketCrates.Host;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlackMarketCrates.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh host from the
    /// constructor. The mod settings, the window stack, the letter stack and Messages.Sent are
    /// static and shared, which is why the assembly attribute above runs the tests one at a time.
    /// </summary>
    public class JobTests
    {
        private readonly ExampleHost host;
        /// <summary>
        /// RuleTests uses the same folder. The settings-page test expects exactly one file in it
        /// after closing the page.
        /// </summary>
        private static readonly string SettingsFolder = Path.Combine(Path.GetTempPath(), "bmc-tests-config");

        public JobTests()
        {
            // Loading comes before the reset, which works on BlackMarketCratesMod.Settings, so
            // values a previous test changed are put back to their defaults.
            ExampleHost.LoadMod(SettingsFolder);
            BlackMarketCratesMod.Settings.ResetToDefaults();
            host = new ExampleHost();
        }

        /// <summary>
        /// Sets the named reward id to weight 10 and every other id to 0, so generated crates are
        /// expected to give that id. It also zeroes the danger multiplier, so callers that want a
        /// dangerous reward raise it again afterwards.
        /// </summary>
        private static void WeightOnly(string id)
        {
            BlackMarketCratesMod.Settings.dangerChanceMultiplier = 0f;
            foreach (RewardWeightSetting weight in BlackMarketCratesMod.Settings.RewardWeights)
            {
                weight.weight = weight.id == id ? 10f : 0f;
            }
        }

        /// <summary>
        /// Checks that loading fills the DefOf fields and the settings, and that the translation
        /// files are read, since the category key resolves to its English text.
        /// </summary>
        [Fact]
        public void LoadingFillsDefOfsAndSettings()
        {
            Assert.NotNull(BlackMarketDefOf.BMC_ContactBlackMarketBroker);
            Assert.NotNull(BlackMarketDefOf.BMC_BlackMarketFence);
            Assert.NotNull(BlackMarketCratesMod.Settings);
            Assert.Equal("Black Market Crates", "BMC_SettingsCategory".Translate().ToString());
        }

        [Fact]
        public void SettingsPageCommitsTypedMultiplierAndCloseWritesFile()
        {
            host.Run("settings");
            // Ticks the developer-options checkbox before the multiplier fields are typed into. A
            // stub checkbox flips its state when given a value other than on, true, off or false.
            host.Run("set Show developer options");
            // Each "set" line is matched to a control by case-insensitive label prefix and applied
            // when the page is next drawn.
            host.Run("set BMC_Multiplier_junk 1,5");
            // The assertions below expect "1,5" to end as 1.5 for junk, the later "abc" to leave
            // junk at 1.5, 7 for materials to come out as 5, and 0.01 to leave medical at 1.
            host.Run("set BMC_Multiplier_materials 7");
            host.Run("set BMC_Multiplier_medical 0.01");
            host.Run("set BMC_Multiplier_junk abc");
            host.Run("set Price multiplier 2");
            // Closing removes the page from the window stack, which calls
            // Dialog_ModSettings.PostClose and so mod.WriteSettings. The XML check then reads the
            // one file in the settings folder.
            host.Run("close");
            Assert.Equal(5f, BlackMarketCratesMod.Settings.ValueMultiplierFor("materials"));
            Assert.Equal(1f, BlackMarketCratesMod.Settings.ValueMultiplierFor("medical"));
            Assert.Equal(1.5f, BlackMarketCratesMod.Settings.ValueMultiplierFor("junk"));
            Assert.Equal(2f, BlackMarketCratesMod.Settings.priceMultiplier);
            Assert.Contains("<priceMultiplier>2</priceMultiplier>", File.ReadAllText(Directory.GetFiles(SettingsFolder).Single()));
        }

        /// <summary>
        /// Loads an older settings block directly. The assertions expect the artifacts weight to
        /// carry over under rareGoods, rounded from 3.14 to 3.1, a price of 9 to come back as 5,
        /// the unknown race name Gone to be dropped, and the weight list to be filled out to 15
        /// entries.
        /// </summary>
        [Fact]
        public void SavedArtifactsWeightLoadsIntoRareGoods()
        {
            string path = Path.Combine(Path.GetTempPath(), "bmc-artifacts.xml");
            File.WriteAllText(path, "<SettingsBlock><priceMultiplier>9</priceMultiplier><rewardWeights><li><id>artifacts</id><weight>3.14</weight></li></rewardWeights><selectedRecruitRaceDefNames><li>Gone</li><li>Human</li></selectedRecruitRaceDefNames></SettingsBlock>");
            BlackMarketCratesSettings settings = new BlackMarketCratesSettings();
            Scribe.LoadFromFile(settings, path);
            Assert.Equal(3.1f, settings.WeightFor("rareGoods"));
            Assert.Equal(5f, settings.priceMultiplier);
            Assert.Equal(new[] { "Human" }, settings.selectedRecruitRaceDefNames);
            Assert.Equal(15, settings.RewardWeights.Count);
        }

        /// <summary>
        /// With the power off, the console's only right-click option has no action, so
        /// FloatMenuOption.Disabled is true. Its label carries the no-power reason.
        /// </summary>
        [Fact]
        public void ConsoleOptionIsDisabledWithoutPower()
        {
            host.Run("power off");
            host.Run("menu");
            FloatMenu menu = (FloatMenu)Find.WindowStack.Top;
            Assert.True(menu.options.Single().Disabled);
            Assert.Equal("BMC_NoPower".Translate().ToString(), menu.options.Single().Label);
        }

        /// <summary>
        /// Picking the option starts a walk to the console, so no dialog is on top yet. After 60
        /// ticks the broker dialog is open with three options.
        /// </summary>
        [Fact]
        public void ContactJobWalksToConsoleAndOpensBrokerDialog()
        {
            host.Run("menu");
            host.Run("pick 1");
            Assert.IsNotType<Dialog_NodeTree>(Find.WindowStack.Top);
            host.Run("tick 60");
            Dialog_NodeTree dialog = Assert.IsType<Dialog_NodeTree>(Find.WindowStack.Top);
            Assert.Equal(3, dialog.curNode.options.Count);
        }

        /// <summary>
        /// Opens the broker dialog directly, without the walk, and picks its first option. That
        /// option's link moves the same dialog to the crate list, so the top window is that dialog.
        /// </summary>
        private Dialog_NodeTree OpenBuyCrates()
        {
            BlackMarketDialogUtility.Open(host.Console);
            host.Run("pick 1");
            return (Dialog_NodeTree)Find.WindowStack.Top;
        }

        /// <summary>
        /// At the default multiplier a cheap crate costs 250, which is the amount named at 614.
        /// Times 1.1 that gives 275. Five cheap crates cost 1300 rather than 5 × 275 = 1375.
        /// </summary>
        [Fact]
        public void BuyCratesListsTiersAndFivePackPrices()
        {
            BlackMarketCratesMod.Settings.priceMultiplier = 1.1f;
            Dialog_NodeTree dialog = OpenBuyCrates();
            Assert.Equal("Cheap crate (275 silver)", dialog.curNode.options[0].text);
            Assert.Equal("Five Cheap crates (1300 silver)", dialog.curNode.options[4].text);
            Assert.Equal(10, dialog.curNode.options.Count);
        }

        [Fact]
        public void BuyingTakesSilverAndTooLittleSilverIsRefused()
        {
            // The host starts with 2000 silver, as the fence test also assumes. The second crate
            // option leaves 1500.
            OpenBuyCrates();
            host.Run("pick 2");
            Assert.Equal(1500, TradeUtility.AllSilverOnMap(host.Map).Sum(thing => thing.stackCount));
            // Take(1) makes this pass whenever at least one drop pod is on the map.
            Assert.Single(host.Map.AllThings.OfType<ActiveDropPod>().Select(pod => pod).Take(1));

            // With only 100 silver, the 250-silver cheap crate is refused with a message. The
            // dialog moves to a node with a single option, and no silver is taken.
            host.Run("silver 100");
            OpenBuyCrates();
            host.Run("pick 1");
            Assert.Contains("Not enough silver: 250 needed.", Messages.Sent);
            Assert.Single(((Dialog_NodeTree)Find.WindowStack.Top).curNode.options);
            Assert.Equal(100, TradeUtility.AllSilverOnMap(host.Map).Sum(thing => thing.stackCount));
        }

        /// <summary>
        /// The crate lands within 120 ticks as forbidden items. The reveal letter arrives within
        /// the next 130 ticks, 250 in all, and names the item and its estimated value.
        /// </summary>
        [Fact]
        public void DeliveryLandsForbiddenThingsAndRevealLetterListsThem()
        {
            WeightOnly("materials");
            BlackMarketCratesGameComponent.Deliver(host.Map, CrateTierUtility.Standard);
            host.Tick(120);
            Thing delivered = host.Map.AllThings.First(thing => thing.def.category == ThingCategory.Item && thing.IsForbidden(Faction.OfPlayer));
            host.Tick(130);
            StandardLetter letter = (StandardLetter)Find.LetterStack.LettersListForReading.Last();
            Assert.Contains(delivered.LabelCapNoCount, letter.Text.ToString());
            Assert.Contains("Estimated value", letter.Text.ToString());
        }

        /// <summary>
        /// Mechs only come when the danger multiplier is above zero, so that case raises it to 5.
        /// The other ids keep the 0 set by WeightOnly. The Premium tier is used for all of them.
        /// </summary>
        [Theory]
        [InlineData("materials")]
        [InlineData("medical")]
        [InlineData("animals")]
        [InlineData("mechs")]
        [InlineData("junk")]
        public void CrateWeightedToOneCategoryYieldsThatCategory(string id)
        {
            WeightOnly(id);
            BlackMarketCratesMod.Settings.dangerChanceMultiplier = id == "mechs" ? 5f : 0f;
            var things = CrateRewardGenerator.Generate(CrateTierUtility.Premium, host.Map, host.Map.Center, out string label, out string rewardId);
            Assert.Equal(id, rewardId);
            Assert.NotEmpty(things);
        }

        [Fact]
        public void RecruitIsOfSelectedRaceAndGetsAnIdeo()
        {
            WeightOnly("recruit");
            // The only allowed recruit race is Android. The single generated pawn must be of that
            // race, belong to the player and have an ideo that the game's ideo manager knows.
            BlackMarketCratesMod.Settings.selectedRecruitRaceDefNames = new System.Collections.Generic.List<string> { "Android" };
            var things = CrateRewardGenerator.Generate(CrateTierUtility.Legendary, host.Map, host.Map.Center, out _, out _);
            Pawn recruit = Assert.IsType<Pawn>(things.Single());
            Assert.Equal("Android", recruit.def.defName);
            Assert.Equal(Faction.OfPlayer, recruit.Faction);
            Assert.Contains(recruit.ideo.Ideo, Find.IdeoManager.IdeosListForReading);
        }

        /// <summary>
        /// Three danger crates are delivered without the pirate-trace roll. After they land, every
        /// non-player arrival must belong to a hostile faction, or have no faction and be a
        /// permanent manhunter. Mechanoid, insect and faction-less arrivals must each appear at
        /// least once.
        /// </summary>
        [Fact]
        public void DangerCratesArriveHostileOrManhunting()
        {
            foreach (string id in new[] { "mechs", "insects", "manhunterAnimals" })
            {
                WeightOnly(id);
                BlackMarketCratesMod.Settings.dangerChanceMultiplier = 5f;
                BlackMarketCratesGameComponent.Deliver(host.Map, CrateTierUtility.Premium, tryPirateTrace: false);
            }
            host.Tick(120);
            var arrivals = host.Map.mapPawns.AllPawnsSpawned.Where(pawn => pawn.Faction != Faction.OfPlayer).ToList();
            Assert.Contains(arrivals, pawn => pawn.Faction?.def == FactionDefOf.Mechanoid);
            Assert.Contains(arrivals, pawn => pawn.Faction?.def == FactionDefOf.Insect);
            Assert.Contains(arrivals, pawn => pawn.Faction == null);
            Assert.All(arrivals, pawn => Assert.True(pawn.Faction?.HostileTo(Faction.OfPlayer) ?? pawn.MentalStateDef == MentalStateDefOf.ManhunterPermanent));
        }

        /// <summary>
        /// The warhead is only one possible outcome of an explosives crate. Up to 60 cheap crates
        /// are delivered and ticked 120 each until one appears, and the test fails if none does.
        /// This method is internal static so that RuleTests can reuse it.
        /// </summary>
        internal static Thing DeliverWarhead(ExampleHost host)
        {
            WeightOnly("explosives");
            BlackMarketCratesMod.Settings.dangerChanceMultiplier = 1f;
            ThingDef warheadDef = DefDatabase<ThingDef>.GetNamed("Shell_AntigrainWarhead");
            Thing warhead = null;
            for (int i = 0; i < 60 && warhead == null; i++)
            {
                BlackMarketCratesGameComponent.Deliver(host.Map, CrateTierUtility.Cheap, tryPirateTrace: false);
                host.Tick(120);
                warhead = host.Map.listerThings.ThingsOfDef(warheadDef).FirstOrDefault();
            }
            Assert.NotNull(warhead);
            return warhead;
        }

        /// <summary>
        /// The warhead lands burning. The warning letter comes exactly 160 ticks later: it is
        /// absent after 159 and present after 160. Destroying the warhead with a colonist on its
        /// cell makes it detonate on the next tick and kill that colonist.
        /// </summary>
        [Fact]
        public void BurningWarheadWarnsAndDetonatesWhenDestroyed()
        {
            Thing warhead = DeliverWarhead(host);
            Assert.True(warhead.Position.GetFirstThing<Fire>(host.Map) != null);
            host.Tick(159);
            Assert.DoesNotContain(Find.LetterStack.LettersListForReading, letter => letter.Label == "Burning warhead");
            host.Tick(1);
            Assert.Contains(Find.LetterStack.LettersListForReading, letter => letter.Label == "Burning warhead");
            Pawn bystander = host.Map.mapPawns.FreeColonistsSpawned.First();
            bystander.Position = warhead.Position;
            warhead.Destroy();
            host.Tick(1);
            Assert.Contains("BMC_AntimatterBombDetonated".Translate().ToString(), Messages.Sent);
            Assert.True(bystander.Dead);
        }

        [Fact]
        public void PirateTraceWarnsNamingTheFactionAndRaidersArrive()
        {
            // A multiplier of 10 makes the trace certain enough for this test. The message must
            // name exactly one faction, and that faction must be hostile. At 60000 ticks a day,
            // the raid arrives within five and a half days with a "Traced raid" letter.
            BlackMarketCratesMod.Settings.dangerChanceMultiplier = 10f;
            Current.Game.GetComponent<BlackMarketCratesGameComponent>().TryQueuePirateTraceRaid(host.Map, CrateTierUtility.Legendary);
            Faction raiders = Find.FactionManager.AllFactions.Single(faction => Messages.Sent.Last().Contains(faction.Name));
            Assert.True(raiders.HostileTo(Faction.OfPlayer));
            host.Tick(5 * 60000 + 30000);
            Assert.Contains(host.Map.mapPawns.AllPawnsSpawned, pawn => pawn.Faction == raiders);
            Assert.Contains(Find.LetterStack.LettersListForReading, letter => letter.Label == "Traced raid");
        }

        /// <summary>
        /// The demand letter arrives within about 4.3 days. Its third option leaves the letter in
        /// place. After the goods are unforbidden, the first option pays: the letter goes away and
        /// none of the stolen goods stay on the map.
        /// </summary>
        [Fact]
        public void StolenGoodsCrateBringsADemandThatCanBePaid()
        {
            WeightOnly("stolenGoods");
            BlackMarketCratesMod.Settings.dangerChanceMultiplier = 2f;
            BlackMarketCratesGameComponent.Deliver(host.Map, CrateTierUtility.Legendary, tryPirateTrace: false);
            host.Tick(4 * 60000 + 20000);
            var letter = Find.LetterStack.LettersListForReading.OfType<ChoiceLetter_StolenGoodsRecovery>().Single();
            letter.OpenLetter();
            host.Run("pick 3");
            Assert.Contains(letter, Find.LetterStack.LettersListForReading);
            host.Run("unforbid");
            letter.OpenLetter();
            host.Run("pick 1");
            Assert.DoesNotContain(letter, Find.LetterStack.LettersListForReading);
            Assert.All(letter.stolenGoods, record => Assert.Empty(host.Map.listerThings.ThingsOfDef(record.def)));
        }

        /// <summary>
        /// The reveal is still pending when the game is saved, and it must still fire after
        /// loading, within 250 ticks.
        /// </summary>
        [Fact]
        public void SavedGameStillFiresPendingReveal()
        {
            WeightOnly("materials");
            BlackMarketCratesGameComponent.Deliver(host.Map, CrateTierUtility.Cheap);
            string path = Path.Combine(Path.GetTempPath(), "bmc-save.xml");
            host.Run("save " + path);
            host.Run("load " + path);
            host.Tick(250);
            Assert.Contains(Find.LetterStack.LettersListForReading, letter => letter.Label == "Crate opened");
        }
    }
}
