// Stand-in for the game's trading and drop pods: silver on a map, sellable checks that ask the
// trader kind's stock generators, drop spots (near a trade beacon when one stands), drop pods that
// land their contents after a delay, and a trade window where the player picks counts and accepts.
using System.Collections.Generic;
using System.Linq;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace RimWorld.Planet
{
    public struct PlanetTile
    {
        public int tileId;
    }
}

namespace RimWorld
{
    public interface ITrader
    {
        TraderKindDef TraderKind { get; }
        IEnumerable<Thing> Goods { get; }
        int RandomPriceFactorSeed { get; }
        string TraderName { get; }
        bool CanTradeNow { get; }
        float TradePriceImprovementOffsetForPlayer { get; }
        Faction Faction { get; }
        TradeCurrency TradeCurrency { get; }
        IEnumerable<Thing> ColonyThingsWillingToBuy(Pawn playerNegotiator);
        void GiveSoldThingToTrader(Thing toGive, int countToGive, Pawn playerNegotiator);
        void GiveSoldThingToPlayer(Thing toGive, int countToGive, Pawn playerNegotiator);
    }

    public abstract class StockGenerator
    {
        public abstract IEnumerable<Thing> GenerateThings(PlanetTile forTile, Faction faction = null);

        public abstract bool HandlesThingDef(ThingDef thingDef);
    }

    public static class TradeUtility
    {
        public static IEnumerable<Thing> AllSilverOnMap(Map map) => map.listerThings.ThingsOfDef(ThingDefOf.Silver).Where(thing => !thing.IsForbidden(Faction.OfPlayer) && !thing.Position.Fogged(map));

        public static bool ColonyHasEnoughSilver(Map map, int fee) => AllSilverOnMap(map).Sum(thing => thing.stackCount) >= fee;

        /// <summary>Takes the fee from the map's silver stacks, one stack after another.</summary>
        public static void LaunchSilver(Map map, int fee)
        {
            foreach (Thing silver in AllSilverOnMap(map).ToList())
            {
                if (fee <= 0)
                {
                    break;
                }
                int take = Mathf.Min(fee, silver.stackCount);
                silver.SplitOff(take).Destroy(DestroyMode.Vanish);
                fee -= take;
            }
        }

        public static bool EverPlayerSellable(ThingDef def) => def.tradeability == Tradeability.All || def.tradeability == Tradeability.Sellable;

        public static bool PlayerSellableNow(Thing thing, ITrader trader)
        {
            return EverPlayerSellable(thing.def) && !thing.IsForbidden(Faction.OfPlayer) && trader.TraderKind.WillTrade(thing.def);
        }

        public static IEnumerable<Thing> AllLaunchableThingsForTrade(Map map, ITrader trader = null)
        {
            // Ignores the trader argument and returns every spawned, unforbidden item anywhere on
            // the map, while the game gathers only items in range of orbital trade beacons.
            return map.AllThings.Where(thing => thing.def.category == ThingCategory.Item && thing.Spawned && !thing.IsForbidden(Faction.OfPlayer)).ToList();
        }

        public static void SpawnDropPod(IntVec3 dropSpot, Map map, Thing thing) => DropPodUtility.DropThingsNear(dropSpot, map, new List<Thing> { thing }, 110, false, false, true);
    }

    public static class DropCellFinder
    {
        public static IntVec3 RandomDropSpot(Map map)
        {
            return map.AllCells.Where(cell => cell.Standable(map) && !cell.Fogged(map)).RandomElementWithFallback(map.Center);
        }

        /// <summary>Near a trade beacon when one stands on the map, else near the centre.</summary>
        public static IntVec3 TradeDropSpot(Map map)
        {
            Thing beacon = map.AllThings.OfType<Building_OrbitalTradeBeacon>().FirstOrDefault();
            IntVec3 root = beacon?.Position ?? map.Center;
            return CellFinder.RandomClosewalkCellNear(root, map, 3, cell => cell.Standable(map));
        }
    }

    /// <summary>A pod on the ground; after its delay it places its contents around its cell and vanishes.</summary>
    public class ActiveDropPod : Thing
    {
        public List<Thing> innerContainer = new List<Thing>();
        public int openDelay = 110;
        public bool forbid = true;

        public override void Tick()
        {
            if (--openDelay > 0)
            {
                return;
            }
            Map map = Map;
            IntVec3 cell = Position;
            Destroy(DestroyMode.Vanish);
            foreach (Thing thing in innerContainer)
            {
                GenSpawn.Spawn(thing, CellFinder.RandomClosewalkCellNear(cell, map, 2), map);
                if (forbid && !(thing is Pawn))
                {
                    thing.SetForbidden(true);
                }
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref openDelay, "openDelay");
            Scribe_Values.Look(ref forbid, "forbid");
            Scribe_Collections.Look(ref innerContainer, "innerContainer", LookMode.Deep);
        }
    }

    public static class DropPodUtility
    {
        /// <summary>
        /// Each pod is spawned already on the ground, and the insta-drop, slag, roof-punch,
        /// fogged-cell and faction arguments are ignored, unlike the game, where a pod first falls
        /// as an incoming skyfaller and those arguments are used.
        /// </summary>
        public static void DropThingsNear(IntVec3 dropCenter, Map map, IEnumerable<Thing> things, int openDelay = 110, bool canInstaDropDuringInit = false, bool leaveSlag = false, bool canRoofPunch = true, bool forbid = true, bool allowFogged = true, Faction faction = null)
        {
            foreach (Thing thing in things)
            {
                ActiveDropPod pod = (ActiveDropPod)ThingMaker.MakeThing(ThingDefOf.ActiveDropPod);
                if (thing.Spawned)
                {
                    thing.DeSpawn();
                }
                pod.innerContainer.Add(thing);
                pod.openDelay = openDelay;
                pod.forbid = forbid;
                GenSpawn.Spawn(pod, CellFinder.RandomClosewalkCellNear(dropCenter, map, 2), map);
            }
        }
    }

    /// <summary>One row of the trade window (silver is the currency, never a row): a thing and the count the player chose (positive sells, negative buys).</summary>
    public class Tradeable
    {
        public Thing thing;
        public bool colonyOwned;
        public int countToTransfer;

        /// <summary>
        /// Uses fixed multipliers on market value, so a thing worth 10 sells for 6 and buys for 14;
        /// in the game, prices also depend on the negotiator, the trader and the player's price
        /// improvement offset.
        /// </summary>
        public float UnitPrice => Mathf.Max(0f, thing.MarketValue) * (colonyOwned ? 0.6f : 1.4f);
    }

    public class Dialog_Trade : Window
    {
        public readonly Pawn negotiator;
        public readonly ITrader trader;
        public readonly List<Tradeable> tradeables;

        /// <summary>
        /// The giftsOnly argument is ignored here, while the game's trade window uses it to allow
        /// only gifts.
        /// </summary>
        public Dialog_Trade(Pawn playerNegotiator, ITrader trader, bool giftsOnly = false)
        {
            negotiator = playerNegotiator;
            this.trader = trader;
            tradeables = trader.ColonyThingsWillingToBuy(playerNegotiator).Select(thing => new Tradeable { thing = thing, colonyOwned = true })
                .Concat(trader.Goods.Select(thing => new Tradeable { thing = thing }))
                .Where(row => row.thing.def != ThingDefOf.Silver).ToList();
        }

        public int SilverBalance => Mathf.RoundToInt(tradeables.Sum(row => row.countToTransfer * row.UnitPrice));

        /// <summary>Moves the chosen goods through the trader and settles the balance in silver; false when the colony can't pay.</summary>
        public bool TryAccept()
        {
            int balance = SilverBalance;
            Map map = negotiator.Map;
            if (balance < 0 && !TradeUtility.ColonyHasEnoughSilver(map, -balance))
            {
                Messages.Message("Not enough silver", MessageTypeDefOf.RejectInput, false);
                return false;
            }
            foreach (Tradeable row in tradeables.Where(row => row.countToTransfer != 0))
            {
                if (row.colonyOwned)
                {
                    trader.GiveSoldThingToTrader(row.thing, row.countToTransfer, negotiator);
                }
                else
                {
                    trader.GiveSoldThingToPlayer(row.thing, -row.countToTransfer, negotiator);
                }
            }
            Thing traderSilver = trader.Goods.FirstOrDefault(thing => thing.def == ThingDefOf.Silver);
            if (balance > 0 && traderSilver != null)
            {
                trader.GiveSoldThingToPlayer(traderSilver, balance, negotiator);
            }
            else if (balance < 0)
            {
                TradeUtility.LaunchSilver(map, -balance);
            }
            Close();
            return true;
        }

        public override string Describe()
        {
            return "Trade with " + trader.TraderName + "\n" + string.Join("\n", tradeables.Select(row =>
                (row.colonyOwned ? "  colony: " : "  trader: ") + row.thing.LabelCapNoCount + " x" + row.thing.stackCount + " @ " + row.UnitPrice.ToString("0.##") + (row.countToTransfer != 0 ? " -> " + row.countToTransfer : "")));
        }
    }
}
