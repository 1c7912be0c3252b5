/*
 * Lets a pawn call a broker from a comms console to buy mystery crates or trade with a fence, and
 * lets the player settle stolen-goods demands through a letter. A right-click on a console gives a
 * float menu option that orders a contact job. The broker dialog is a chain of node trees: each
 * choice closes the current window and opens a new one, so there is no back stack. Crate purchases
 * check and spend colony silver, unless free dev mode is on, before asking the game component to
 * deliver each crate. Stolen goods are grouped into per-def records, which the letter, the pending
 * raid and the component share and save.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using UnityEngine;

namespace BlackMarketCrates;

/// <summary>
/// Saved record that ties a map cell to a contents summary and the tick it belongs to; only how it
/// is stored is defined here.
/// </summary>
public class PendingReveal : IExposable
{
    public Map map;

    public IntVec3 cell;

    public string contentsSummary;

    public int revealTick;

    public void ExposeData()
    {
        Scribe_References.Look(ref map, "map");
        Scribe_Values.Look(ref cell, "cell");
        Scribe_Values.Look(ref contentsSummary, "contentsSummary");
        Scribe_Values.Look(ref revealTick, "revealTick", 0);
    }
}
/// <summary>
/// Saved pawn and tick pair; the pawn is stored by reference, so loading restores a link to the
/// existing pawn rather than a second pawn.
/// </summary>
public class PendingManhunter : IExposable
{
    public Pawn pawn;

    public int expireTick;

    public void ExposeData()
    {
        Scribe_References.Look(ref pawn, "pawn");
        Scribe_Values.Look(ref expireTick, "expireTick", 0);
    }
}
/// <summary>
/// Saved state for a delayed raid. Its faction, points, tier, goods and letter keys match the
/// fields of ChoiceLetter_StolenGoodsRecovery, so a refused demand can carry the same data forward.
/// </summary>
public class PendingPirateTraceRaid : IExposable
{
    public Map map;

    public Faction faction;

    public int fireTick;

    public float points;

    public string tierId;

    public string pointsKind;

    public bool isStolenGoodsRecovery;

    public List<StolenGoodRecord> stolenGoods = new List<StolenGoodRecord>();

    public string letterLabelKey;

    public string letterTextKey;

    public string demandTextKey;

    public void ExposeData()
    {
        Scribe_References.Look(ref map, "map");
        Scribe_References.Look(ref faction, "faction");
        Scribe_Values.Look(ref fireTick, "fireTick", 0);
        Scribe_Values.Look(ref points, "points", 0f);
        Scribe_Values.Look(ref tierId, "tierId");
        Scribe_Values.Look(ref pointsKind, "pointsKind");
        Scribe_Values.Look(ref isStolenGoodsRecovery, "isStolenGoodsRecovery", defaultValue: false);
        Scribe_Collections.Look(ref stolenGoods, "stolenGoods", LookMode.Deep);
        Scribe_Values.Look(ref letterLabelKey, "letterLabelKey");
        Scribe_Values.Look(ref letterTextKey, "letterTextKey");
        Scribe_Values.Look(ref demandTextKey, "demandTextKey");
        // A save without a stolenGoods node loads the list as null; resetting it to an empty list
        // lets later code loop over it without null checks.
        if (Scribe.mode == LoadSaveMode.PostLoadInit && stolenGoods == null)
        {
            stolenGoods = new List<StolenGoodRecord>();
        }
    }
}
/// <summary>
/// Demand letter offering to return goods or refuse. It does not open on its own, so it waits in
/// the letter stack until the player clicks it.
/// </summary>
public class ChoiceLetter_StolenGoodsRecovery : ChoiceLetter
{
    public Map map;

    public Faction faction;

    public float points;

    public string tierId;

    public string pointsKind;

    public List<StolenGoodRecord> stolenGoods = new List<StolenGoodRecord>();

    public string letterLabelKey;

    public string letterTextKey;

    public string demandTextKey;

    public override IEnumerable<DiaOption> Choices
    {
        // The options are rebuilt each time the letter is opened, so whether paying is enabled
        // reflects the colony's goods at that moment, not when the letter arrived.
        get
        {
            bool canPay = BlackMarketCratesGameComponent.CanPayStolenGoods(map, stolenGoods);
            DiaOption payOption = new DiaOption("BMC_StolenGoodsDemandPay".Translate(BlackMarketCratesGameComponent.StolenGoodsReturnConsequence(faction)));
            if (canPay)
            {
                // Takes the goods, posts a message with the faction name (or the unknown-contents
                // text if the faction is null), and removes the letter so it cannot be paid a
                // second time.
                payOption.action = delegate
                {
                    BlackMarketCratesGameComponent.TakeStolenGoods(map, stolenGoods);
                    Messages.Message("BMC_StolenGoodsReturned".Translate(faction?.Name ?? (string)"BMC_CrateContentsUnknown".Translate()), new LookTargets(map.Center, map), MessageTypeDefOf.NeutralEvent);
                    Find.LetterStack.RemoveLetter(this);
                };
                payOption.resolveTree = true;
            }
            else
            {
                // A disabled option shows this reason and has no action to run.
                payOption.Disable("BMC_StolenGoodsDemandMissing".Translate());
            }
            yield return payOption;

            DiaOption refuseOption = new DiaOption("BMC_StolenGoodsDemandRefuse".Translate());
            // Refusing turns the stored fields into a pending raid record, hands it to the
            // component, and then removes the letter.
            refuseOption.action = delegate
            {
                BlackMarketCratesGameComponent.ResolveStolenGoodsRefusal(BlackMarketCratesGameComponent.MakeStolenGoodsRecoveryPending(map, faction, points, stolenGoods, letterLabelKey, letterTextKey, demandTextKey, tierId, pointsKind));
                Find.LetterStack.RemoveLetter(this);
            };
            refuseOption.resolveTree = true;
            yield return refuseOption;

            // Postponing closes the dialog but leaves the letter in the stack to answer later.
            yield return Option_Postpone;
        }
    }

    public override bool ShouldAutomaticallyOpenLetter => false;

    public override void ExposeData()
    {
        base.ExposeData();
        Scribe_References.Look(ref map, "map");
        Scribe_References.Look(ref faction, "faction");
        Scribe_Values.Look(ref points, "points", 0f);
        Scribe_Values.Look(ref tierId, "tierId");
        Scribe_Values.Look(ref pointsKind, "pointsKind");
        Scribe_Collections.Look(ref stolenGoods, "stolenGoods", LookMode.Deep);
        Scribe_Values.Look(ref letterLabelKey, "letterLabelKey");
        Scribe_Values.Look(ref letterTextKey, "letterTextKey");
        Scribe_Values.Look(ref demandTextKey, "demandTextKey");
        // After loading, a missing list becomes empty, and an empty letter body is rebuilt from
        // the demand key, faction and goods, so the letter still has text to show.
        if (Scribe.mode == LoadSaveMode.PostLoadInit)
        {
            if (stolenGoods == null)
            {
                stolenGoods = new List<StolenGoodRecord>();
            }
            if (Text.NullOrEmpty())
            {
                Text = BlackMarketCratesGameComponent.StolenGoodsDemandText(demandTextKey, faction, stolenGoods);
            }
        }
    }
}
/// <summary>
/// One line of stolen goods: a def, a total count, and an optional stored label that takes
/// precedence over the def's own label when displayed.
/// </summary>
public class StolenGoodRecord : IExposable
{
    public ThingDef def;

    public int count;

    public string label;

    public void ExposeData()
    {
        Scribe_Defs.Look(ref def, "def");
        Scribe_Values.Look(ref count, "count", 0);
        Scribe_Values.Look(ref label, "label");
    }

    /// <summary>
    /// Drops nulls, things without a def and empty stacks, then groups by def, sums the counts and
    /// takes the label from the first thing in each group. Example: steel stacks of 30 and 20 plus
    /// a null entry give one record, steel with count 50. Null or empty input returns a new empty
    /// list.
    /// </summary>
    public static List<StolenGoodRecord> FromThings(List<Thing> things)
    {
        if (things.NullOrEmpty())
        {
            return new List<StolenGoodRecord>();
        }
        return (from @group in things.Where(thing => thing?.def != null && thing.stackCount > 0).GroupBy(thing => thing.def)
                select new StolenGoodRecord
                {
                    def = @group.Key,
                    count = @group.Sum(thing => Mathf.Max(1, thing.stackCount)),
                    label = @group.First().LabelCapNoCount
                }).ToList();
    }

    /// <summary>
    /// Gives one line per usable record and adds " xN" only when the count is above 1, for example
    /// "Steel x50" but just "Rifle". Records with no def or a zero count are skipped. A null or
    /// empty list gives the unknown-contents text.
    /// </summary>
    public static string Describe(List<StolenGoodRecord> records)
    {
        if (records.NullOrEmpty())
        {
            return "BMC_CrateContentsUnknown".Translate();
        }
        return string.Join("\n", from record in records.Where(record => record?.def != null && record.count > 0) select record.count > 1 ? $"{record.Label} x{record.count}" : record.Label);
    }

    /// <summary>
    /// Uses the stored label first, then the def label with its first letter capitalized, then the
    /// unknown-contents text.
    /// </summary>
    private string Label
    {
        get
        {
            if (!label.NullOrEmpty())
            {
                return label;
            }
            return def?.label?.CapitalizeFirst() ?? "BMC_CrateContentsUnknown".Translate();
        }
    }
}
/// <summary>
/// Adds the broker option to the right-click menu when exactly one player pawn is selected, drafted
/// or not.
/// </summary>
public class FloatMenuOptionProvider_BlackMarketCrates : FloatMenuOptionProvider
{
    protected override bool Drafted => true;

    protected override bool Undrafted => true;

    protected override bool Multiselect => false;

    public override bool Applies(FloatMenuContext context)
    {
        return context.FirstSelectedPawn != null && context.FirstSelectedPawn.Faction == Faction.OfPlayer;
    }

    public override IEnumerable<FloatMenuOption> GetOptions(FloatMenuContext context)
    {
        var selectedPawn = context.FirstSelectedPawn;
        // Only the first comms console in the clicked cell gets an option; the break stops a
        // second entry if the cell holds more than one.
        foreach (Thing thing in context.ClickedCell.GetThingList(context.map))
        {
            if (thing is Building_CommsConsole console)
            {
                yield return BlackMarketDialogUtility.FloatMenuOptionFor(console, selectedPawn);
                break;
            }
        }
    }
}
/// <summary>
/// Builds the broker and fence dialogs. Any option that moves to another screen sets resolveTree,
/// which closes the current tree, and its action opens a new Dialog_NodeTree.
/// </summary>
public static class BlackMarketDialogUtility
{
    public static void Open(Building_CommsConsole console)
    {
        Find.WindowStack.Add(new Dialog_NodeTree(BrokerRootNode(console), delayInteractivity: false, radioMode: true, "BMC_DialogTitle".Translate()));
    }

    private static DiaNode BrokerRootNode(Building_CommsConsole console)
    {
        return BrokerRootNode(console, RandomDialogText());
    }

    /// <summary>
    /// The text parameter lets back-navigation show a different greeting than the first call. The
    /// leave option uses a link instead of a new window, so its farewell node appears in the same
    /// dialog and ends with End Call.
    /// </summary>
    private static DiaNode BrokerRootNode(Building_CommsConsole console, string text)
    {
        DiaNode diaNode = new DiaNode(text);
        DiaOption buyOption = new DiaOption("BMC_BuyCrates".Translate());
        buyOption.action = delegate
        {
            Find.WindowStack.Add(new Dialog_NodeTree(BuyCratesNode(console), delayInteractivity: false, radioMode: true, "BMC_DialogTitle".Translate()));
        };
        buyOption.resolveTree = true;
        diaNode.options.Add(buyOption);

        DiaOption fenceOption = new DiaOption("BMC_ContactFence".Translate());
        fenceOption.action = delegate
        {
            Find.WindowStack.Add(new Dialog_NodeTree(FenceNode(console), delayInteractivity: false, radioMode: true, "BMC_DialogTitle".Translate()));
        };
        fenceOption.resolveTree = true;
        diaNode.options.Add(fenceOption);

        DiaOption leaveOption = new DiaOption("BMC_LeaveBroker".Translate());
        leaveOption.link = new DiaNode(RandomNoDealText())
        {
            options =
            {
                new DiaOption("BMC_EndCall".Translate()) { resolveTree = true }
            }
        };
        diaNode.options.Add(leaveOption);
        return diaNode;
    }

    /// <summary>
    /// Single-crate options for every tier are listed first, then five-pack options. Each price is
    /// captured per loop pass, so each button charges the price shown on it.
    /// </summary>
    private static DiaNode BuyCratesNode(Building_CommsConsole console)
    {
        DiaNode diaNode = new DiaNode(RandomBuyCratesText());
        foreach (CrateTier tier in CrateTierUtility.AllTiers)
        {
            int localPrice = tier.Price;
            DiaOption opt = new DiaOption("BMC_CrateOption".Translate(tier.Label, localPrice));
            opt.action = delegate
            {
                if (TryOrderCrates(console.Map, tier, 1, localPrice))
                {
                    Find.WindowStack.Add(new Dialog_NodeTree(PurchaseResponseNode(fivePack: false), delayInteractivity: false, radioMode: true, "BMC_DialogTitle".Translate()));
                }
                else
                {
                    Find.WindowStack.Add(new Dialog_NodeTree(NotEnoughSilverNode(console, tier, localPrice), delayInteractivity: false, radioMode: true, "BMC_DialogTitle".Translate()));
                }
            };
            opt.resolveTree = true;
            diaNode.options.Add(opt);
        }
        foreach (CrateTier tier in CrateTierUtility.AllTiers)
        {
            int fivePrice = FiveCratePrice(tier);
            DiaOption option = new DiaOption("BMC_CrateOptionFive".Translate(tier.Label, fivePrice));
            option.action = delegate
            {
                if (TryOrderCrates(console.Map, tier, 5, fivePrice))
                {
                    Find.WindowStack.Add(new Dialog_NodeTree(PurchaseResponseNode(fivePack: true), delayInteractivity: false, radioMode: true, "BMC_DialogTitle".Translate()));
                }
                else
                {
                    Find.WindowStack.Add(new Dialog_NodeTree(NotEnoughSilverNode(console, tier, fivePrice), delayInteractivity: false, radioMode: true, "BMC_DialogTitle".Translate()));
                }
            };
            option.resolveTree = true;
            diaNode.options.Add(option);
        }
        diaNode.options.Add(new DiaOption("BMC_Back".Translate())
        {
            action = delegate
            {
                Find.WindowStack.Add(new Dialog_NodeTree(BrokerRootNode(console, RandomBuyBackText()), delayInteractivity: false, radioMode: true, "BMC_DialogTitle".Translate()));
            },
            resolveTree = true
        });
        diaNode.options.Add(new DiaOption("BMC_EndCall".Translate()) { resolveTree = true });
        return diaNode;
    }

    /// <summary>
    /// The fence trade option closes this dialog before the trade window opens; Back returns to the
    /// broker root with a fence-specific greeting.
    /// </summary>
    private static DiaNode FenceNode(Building_CommsConsole console)
    {
        DiaOption tradeOption = new DiaOption("BMC_StartFenceTrade".Translate());
        tradeOption.action = delegate
        {
            OpenFenceTrade(console);
        };
        tradeOption.resolveTree = true;

        DiaOption backOption = new DiaOption("BMC_Back".Translate());
        backOption.action = delegate
        {
            Find.WindowStack.Add(new Dialog_NodeTree(BrokerRootNode(console, RandomFenceBackText()), delayInteractivity: false, radioMode: true, "BMC_DialogTitle".Translate()));
        };
        backOption.resolveTree = true;
        return new DiaNode(RandomFenceText())
        {
            options =
            {
                tradeOption,
                backOption,
                new DiaOption("BMC_EndCall".Translate()) { resolveTree = true }
            }
        };
    }

    /// <summary>
    /// Uses the selected pawn as negotiator if it is a free colonist on the console's map who is
    /// not downed and can talk. Otherwise it picks a random such colonist on that map. If no such
    /// pawn exists, it shows a rejection message and opens no trade.
    /// </summary>
    private static void OpenFenceTrade(Building_CommsConsole console)
    {
        List<Pawn> negotiators = console.Map.mapPawns.FreeColonistsSpawned.Where(delegate(Pawn candidate)
        {
            return candidate != null && !candidate.Downed && candidate.health.capacities.CapableOf(PawnCapacityDefOf.Talking);
        }).ToList();
        Pawn pawn = Find.Selector?.SingleSelectedThing as Pawn;
        if (pawn == null || pawn.Map != console.Map || !negotiators.Contains(pawn))
        {
            pawn = negotiators.RandomElementWithFallback();
        }
        if (pawn == null)
        {
            Messages.Message("BMC_NoFenceNegotiator".Translate(), MessageTypeDefOf.RejectInput, historical: false);
            return;
        }

        Find.WindowStack.Add(new Dialog_Trade(pawn, new BlackMarketFenceTrader(console.Map)));
    }

    /// <summary>
    /// The cheap tier gets its own text and only End Call; other tiers also offer Back to the crate
    /// list.
    /// </summary>
    private static DiaNode NotEnoughSilverNode(Building_CommsConsole console, CrateTier tier, int requiredPrice)
    {
        bool cheapTier = tier == CrateTierUtility.Cheap;
        DiaNode diaNode = new DiaNode(cheapTier ? RandomTooPoorText() : RandomNotEnoughSilverText());
        if (!cheapTier)
        {
            diaNode.options.Add(new DiaOption("BMC_Back".Translate())
            {
                action = delegate
                {
                    Find.WindowStack.Add(new Dialog_NodeTree(BuyCratesNode(console), delayInteractivity: false, radioMode: true, "BMC_DialogTitle".Translate()));
                },
                resolveTree = true
            });
        }
        diaNode.options.Add(new DiaOption("BMC_EndCall".Translate()) { resolveTree = true });
        return diaNode;
    }

    /// <summary>
    /// The five-pack flag only chooses which pool of responses is used.
    /// </summary>
    private static DiaNode PurchaseResponseNode(bool fivePack)
    {
        return new DiaNode(fivePack ? RandomFivePurchaseResponseText() : RandomPurchaseResponseText())
        {
            options =
            {
                new DiaOption("BMC_EndCall".Translate()) { resolveTree = true }
            }
        };
    }

    /// <summary>
    /// Each random line builds a translation key by adding a number. The range is inclusive, so
    /// every key from 1 to 10 (1 to 14 for single purchases) can be requested.
    /// </summary>
    private static string RandomDialogText()
    {
        return ("BMC_DialogText" + Rand.RangeInclusive(1, 10)).Translate();
    }

    private static string RandomBuyCratesText()
    {
        return ("BMC_BuyCratesText" + Rand.RangeInclusive(1, 10)).Translate();
    }

    private static string RandomFenceText()
    {
        return ("BMC_FenceText" + Rand.RangeInclusive(1, 10)).Translate();
    }

    private static string RandomBuyBackText()
    {
        return ("BMC_BuyBackText" + Rand.RangeInclusive(1, 10)).Translate();
    }

    private static string RandomFenceBackText()
    {
        return ("BMC_FenceBackText" + Rand.RangeInclusive(1, 10)).Translate();
    }

    private static string RandomNoDealText()
    {
        return ("BMC_NoDealText" + Rand.RangeInclusive(1, 10)).Translate();
    }

    private static string RandomPurchaseResponseText()
    {
        return ("BMC_PurchaseResponse" + Rand.RangeInclusive(1, 14)).Translate();
    }

    private static string RandomFivePurchaseResponseText()
    {
        return ("BMC_PurchaseResponseFive" + Rand.RangeInclusive(1, 10)).Translate();
    }

    private static string RandomNotEnoughSilverText()
    {
        return ("BMC_NotEnoughSilverBroker" + Rand.RangeInclusive(1, 10)).Translate();
    }

    private static string RandomTooPoorText()
    {
        return ("BMC_TooPoorBroker" + Rand.RangeInclusive(1, 10)).Translate();
    }

    /// <summary>
    /// Checks run in this order: comms available, a path to the interaction cell, then the ability
    /// to talk. The first failure gives a disabled option (null action) that shows its reason. On
    /// success the action orders the contact job on the console and marks the OpeningComms concept
    /// as fully learned.
    /// </summary>
    public static FloatMenuOption FloatMenuOptionFor(Building_CommsConsole console, Pawn pawn)
    {
        if (!console.CanUseCommsNow)
        {
            return new FloatMenuOption("BMC_NoPower".Translate(), null);
        }
        if (!pawn.CanReach(console, PathEndMode.InteractionCell, Danger.Some))
        {
            return new FloatMenuOption("CannotUseNoPath".Translate(), null);
        }
        if (!pawn.health.capacities.CapableOf(PawnCapacityDefOf.Talking))
        {
            return new FloatMenuOption("CannotUseReason".Translate("IncapableOfCapacity".Translate(PawnCapacityDefOf.Talking.label, pawn.Named("PAWN"))), null);
        }
        return new FloatMenuOption("BMC_CommandLabel".Translate(), delegate
        {
            Job job = JobMaker.MakeJob(BlackMarketDefOf.BMC_ContactBlackMarketBroker, console);
            pawn.jobs.TryTakeOrderedJob(job);
            PlayerKnowledgeDatabase.KnowledgeDemonstrated(ConceptDefOf.OpeningComms, KnowledgeAmount.Total);
        });
    }

    /// <summary>
    /// Five crates cost 14/15 of five single prices, rounded to the nearest 50. Example: a price of
    /// 300 gives 1500 × 14/15 = 1400, and 1400/50 = 28, so the result is 1400. A price of 250 gives
    /// 1166.67, and /50 = 23.33 rounds to 23, so the result is 1150.
    /// </summary>
    private static int FiveCratePrice(CrateTier tier)
    {
        return Mathf.RoundToInt(tier.Price * 5f * 14f / 15f / 50f) * 50;
    }

    /// <summary>
    /// A count below 1 is treated as 1. Outside free dev mode, the colony must hold the full price,
    /// or a message appears and false is returned. Silver is spent once, before any crate is
    /// delivered.
    /// </summary>
    private static bool TryOrderCrates(Map map, CrateTier tier, int count, int price)
    {
        count = Mathf.Max(1, count);
        if (!BlackMarketCratesMod.Settings.freeDevMode && !TradeUtility.ColonyHasEnoughSilver(map, price))
        {
            Messages.Message("BMC_NotEnoughSilver".Translate(price), MessageTypeDefOf.RejectInput, historical: false);
            return false;
        }
        if (!BlackMarketCratesMod.Settings.freeDevMode)
        {
            TradeUtility.LaunchSilver(map, price);
        }
        for (int i = 0; i < count; i++)
        {
            // One Deliver call per crate. The third argument is true only for single-crate orders,
            // and the fourth only for the last crate of the order.
            BlackMarketCratesGameComponent.Deliver(map, tier, count == 1, i == count - 1);
        }
        // Orders of five or more get the five-pack acceptance message.
        Messages.Message((count >= 5 ? "BMC_OrderAcceptedFive" : "BMC_OrderAccepted").Translate(), MessageTypeDefOf.PositiveEvent, historical: false);
        return true;
    }
}
