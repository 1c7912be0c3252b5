// Rules the jobs rest on: translation keys, stolen-goods demands, fence trade, trace raid switch.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BlackMarketCrates;
using BlackMarketCrates.Host;
using RimWorld;
using Verse;
using Xunit;

namespace BlackMarketCrates.Tests
{
    /// <summary>
    /// Each test gets a fresh host and default settings, just as in JobTests, and both classes
    /// share the same settings folder.
    /// </summary>
    public class RuleTests
    {
        private readonly ExampleHost host;

        public RuleTests()
        {
            ExampleHost.LoadMod(Path.Combine(Path.GetTempPath(), "bmc-tests-config"));
            BlackMarketCratesMod.Settings.ResetToDefaults();
            host = new ExampleHost();
        }

        [Fact]
        public void EveryRandomKeyTheCodeCanAskForExists()
        {
            // Each key is picked at random as a numbered variant from 1 up to the given count, so
            // every variant in that range must have a translation. The failure message names the
            // missing key.
            var ranges = new Dictionary<string, int> { ["BMC_DialogText"] = 10, ["BMC_FenceTraderName"] = 10, ["BMC_PurchaseResponse"] = 14, ["BMC_PirateTraceRaidText"] = 6, ["BMC_PirateTraceWarning"] = 8, ["BMC_StolenGoodsDemandText"] = 3, ["BMC_CrateCommentAnomaly"] = 4, ["BMC_CrateCommentGoldenCube"] = 5, ["BMC_CrateCommentRecruit"] = 6, ["BMC_CrateCommentDisaster"] = 18, ["BMC_CrateCommentLoss"] = 19, ["BMC_CrateCommentProfit"] = 16, ["BMC_CrateCommentJackpot"] = 16, ["BMC_CrateCommentEven"] = 20 };
            foreach (var range in ranges)
            {
                for (int i = 1; i <= range.Value; i++)
                {
                    Assert.True((range.Key + i).CanTranslate(), range.Key + i);
                }
            }
            // Each tier also needs its own name key, built from the tier id.
            Assert.All(CrateTierUtility.AllTiers, tier => Assert.True(("BMC_Tier" + tier.id).CanTranslate()));
        }

        /// <summary>
        /// Spawns a steel stack of the given size at (5, 0, 5) and sends a letter from owner
        /// demanding 60 steel back for a Cheap crate. ReceiveLetter gives the letter its ID and
        /// adds it to the stack.
        /// </summary>
        private ChoiceLetter_StolenGoodsRecovery Demand(Faction owner, int steel)
        {
            Thing stack = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Steel"));
            stack.stackCount = steel;
            GenSpawn.Spawn(stack, new IntVec3(5, 0, 5), host.Map);
            var letter = new ChoiceLetter_StolenGoodsRecovery { def = LetterDefOf.ThreatSmall, map = host.Map, faction = owner, tierId = "Cheap", stolenGoods = new List<StolenGoodRecord> { new StolenGoodRecord { def = stack.def, count = 60 } } };
            Find.LetterStack.ReceiveLetter(letter);
            return letter;
        }

        /// <summary>
        /// 40 steel is below the 60 demanded, so pay starts disabled. Adding 30 more makes 70, and
        /// paying takes 60, which leaves 10 and removes the letter.
        /// </summary>
        [Fact]
        public void PayIsDisabledWithoutTheGoodsAndTakesThemWhenPresent()
        {
            Faction outlanders = Find.FactionManager.FirstFactionOfDef(DefDatabase<FactionDef>.GetNamed("OutlanderCivil"));
            var letter = Demand(outlanders, 40);
            Assert.True(letter.Choices.First().disabled);
            Thing more = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Steel"));
            more.stackCount = 30;
            GenSpawn.Spawn(more, new IntVec3(6, 0, 5), host.Map);
            letter.OpenLetter();
            host.Run("pick 1");
            Assert.Equal(10, host.Map.listerThings.ThingsOfDef(more.def).Sum(thing => thing.stackCount));
            Assert.DoesNotContain(letter, Find.LetterStack.LettersListForReading);
        }

        /// <summary>
        /// Refusing a non-hostile owner only costs goodwill, which must end between -50 and -30,
        /// and queues nothing. Refusing pirates queues one raid by them that arrives within 2501
        /// ticks.
        /// </summary>
        [Fact]
        public void RefusalCostsGoodwillAndHostileOwnersRaid()
        {
            Faction outlanders = Find.FactionManager.FirstFactionOfDef(DefDatabase<FactionDef>.GetNamed("OutlanderCivil"));
            Demand(outlanders, 0).OpenLetter();
            host.Run("pick 2");
            Assert.InRange(outlanders.PlayerGoodwill, -50, -30);
            Assert.Empty(Find.Storyteller.incidentQueue.Queued);

            Faction pirates = Find.FactionManager.FirstFactionOfDef(FactionDefOf.Pirate);
            Demand(pirates, 0).OpenLetter();
            host.Run("pick 2");
            QueuedIncident raid = Find.Storyteller.incidentQueue.Queued.Single();
            Assert.Equal(pirates, raid.parms.faction);
            host.Tick(2501);
            Assert.Contains(host.Map.mapPawns.AllPawnsSpawned, pawn => pawn.Faction == pirates);
        }

        /// <summary>
        /// Choosing the fence from the broker dialog opens a trade with the fence trader kind.
        /// Selling the rifle destroys it at once, and the payment of 240 silver lands on the 2000
        /// the host starts with within 120 ticks.
        /// </summary>
        [Fact]
        public void FenceSaleVanishesTheItemAndDropsSilver()
        {
            Thing rifle = GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Gun_AssaultRifle")), new IntVec3(8, 0, 8), host.Map);
            BlackMarketDialogUtility.Open(host.Console);
            host.Run("pick 2");
            host.Run("pick 1");
            Dialog_Trade trade = Assert.IsType<Dialog_Trade>(Find.WindowStack.Top);
            Assert.Equal(BlackMarketDefOf.BMC_BlackMarketFence, trade.trader.TraderKind);
            host.Run("trade sell Assault rifle 1");
            host.Run("trade accept");
            Assert.True(rifle.Destroyed);
            host.Tick(120);
            Assert.Equal(2000 + 240, host.Map.listerThings.ThingsOfDef(ThingDefOf.Silver).Sum(thing => thing.stackCount));
        }

        /// <summary>
        /// With the danger multiplier at 0, twenty attempts at each danger must give no trace
        /// warning. After five days there must be no letters at all, so no demand arrives either.
        /// </summary>
        [Fact]
        public void DangerMultiplierZeroSwitchesOffTraceRaidsAndDemands()
        {
            BlackMarketCratesMod.Settings.dangerChanceMultiplier = 0f;
            var component = Current.Game.GetComponent<BlackMarketCratesGameComponent>();
            for (int i = 0; i < 20; i++)
            {
                component.TryQueuePirateTraceRaid(host.Map, CrateTierUtility.Legendary);
                component.QueueStolenGoodsRetaliation(host.Map, CrateTierUtility.Legendary, new List<Thing> { ThingMaker.MakeThing(ThingDefOf.Silver) });
            }
            Assert.DoesNotContain(Messages.Sent, text => text.Contains("traced your black-market purchase"));
            host.Tick(5 * 60000);
            Assert.Empty(Find.LetterStack.LettersListForReading);
        }

        /// <summary>
        /// Putting out the fire defuses the warhead on the next tick. Destroying it after that must
        /// not detonate it.
        /// </summary>
        [Fact]
        public void WarheadIsDefusedWhenItsFireIsOut()
        {
            Thing warhead = JobTests.DeliverWarhead(host);
            warhead.Position.GetFirstThing<Fire>(host.Map).Destroy();
            host.Tick(1);
            Assert.Contains("BMC_AntimatterBombDefused".Translate().ToString(), Messages.Sent);
            warhead.Destroy();
            host.Tick(1);
            Assert.DoesNotContain("BMC_AntimatterBombDetonated".Translate().ToString(), Messages.Sent);
        }

        [Fact]
        public void ValueVerdictBandsStartAtTheirLowerBound()
        {
            // The method is found by name and signature through reflection, so renaming it makes
            // this lookup return null. The cases put the band edges at 0.45, 0.85, 1.25 and 2
            // times the price, with each edge starting its band: 449 of 1000 is still Disaster,
            // while 450 is already Loss. A price of 0 gives Unknown.
            var verdict = typeof(BlackMarketCratesGameComponent).GetMethod("CrateValueVerdictKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var cases = new[] { (449f, 1000, "Disaster"), (450f, 1000, "Loss"), (850f, 1000, "Even"), (1250f, 1000, "Profit"), (2000f, 1000, "Jackpot"), (100f, 0, "Unknown") };
            Assert.All(cases, c => Assert.Equal("BMC_ValueVerdict" + c.Item3, verdict.Invoke(null, new object[] { c.Item1, c.Item2 })));
        }

        [Fact]
        public void AnomalyStacksCountFullyAndTheCorpseComesUnnaturalAndUnspawned()
        {
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            var pool = new List<ThingDef> { DefDatabase<ThingDef>.GetNamed("Bioferrite") };
            // The budget is 1000, and the total value may reach 1100 at most.
            var things = (List<Thing>)typeof(CrateRewardGenerator).GetMethod("GenerateAnomalyThingsByBudget", flags).Invoke(null, new object[] { pool, 1000, CrateTierUtility.Legendary, PackValueProfile.Good });
            Assert.True(things.Sum(thing => thing.MarketValue * thing.stackCount) <= 1100f);
            // The corpse must come unspawned, and its tracker must point back at that same corpse.
            var corpse = Assert.IsType<UnnaturalCorpse>(typeof(CrateRewardGenerator).GetMethod("TryGenerateUnnaturalCorpse", flags).Invoke(null, new object[] { host.Map }));
            Assert.False(corpse.Spawned);
            Assert.Same(corpse, corpse.tracker.corpse);
        }

        [Fact]
        public void RewardChoiceFallsBackToEveryDefaultWhenNothingIsWeighted()
        {
            // With every weight at 0, forty cheap crates must give more than five different ids,
            // including at least one dangerous one. This shows the choice falls back to the
            // default set, not to a single id.
            BlackMarketCratesMod.Settings.RewardWeights.ForEach(weight => weight.weight = 0f);
            var ids = Enumerable.Range(0, 40).Select(_ => { CrateRewardGenerator.Generate(CrateTierUtility.Cheap, host.Map, host.Map.Center, out string label, out string id); return id; }).Distinct().ToList();
            Assert.True(ids.Count > 5);
            Assert.Contains(ids, id => id == "mechs" || id == "insects" || id == "explosives" || id.StartsWith("manhunter"));
        }

        [Fact]
        public void FenceTradeWithoutAnyoneToTalkIsRejected()
        {
            // With nothing selected and no colonists left, the fence trade is refused with a
            // message, and no trade window opens.
            Find.Selector.selected.Clear();
            host.Map.mapPawns.FreeColonistsSpawned.ForEach(pawn => pawn.Destroy());
            BlackMarketDialogUtility.Open(host.Console);
            host.Run("pick 2");
            host.Run("pick 1");
            Assert.Contains("BMC_NoFenceNegotiator".Translate().ToString(), Messages.Sent);
            Assert.IsNotType<Dialog_Trade>(Find.WindowStack.Top);
        }
    }
}
