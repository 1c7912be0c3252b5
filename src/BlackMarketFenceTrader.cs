/*
 * Runs a fence trader with no faction whose only stock is one huge silver stack. It offers the
 * colony's launchable trade items plus its spawned animals, as long as each can be sold right now.
 * Anything the player sells to it is split off and vanished, and anything bought, in practice
 * silver, is split off its stock and dropped by pod at the negotiator map's trade drop spot. Every
 * instance rolls its own price seed and name once, so prices stay steady for as long as that
 * trader object lives.
 */
using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace BlackMarketCrates
{
    public class BlackMarketFenceTrader : ITrader
    {
        private readonly Map map;
        private readonly List<Thing> goods;
        private readonly int randomPriceFactorSeed;
        private readonly string traderName;

        public BlackMarketFenceTrader(Map map)
        {
            this.map = map;
            // Rolled once per trader, so the price factors the trade screen derives from it stay
            // the same for this trader's whole life.
            randomPriceFactorSeed = Rand.Int;
            // RangeInclusive includes both ends, so the key ends in a number from 1 to 10 and
            // needs ten matching translation entries.
            traderName = ("BMC_FenceTraderName" + Rand.RangeInclusive(1, 10)).Translate();
            goods = new List<Thing>();

            Thing silver = ThingMaker.MakeThing(ThingDefOf.Silver);
            // This one stack of 2,000,000 silver is the fence's entire stock and the pool it pays
            // the player from.
            silver.stackCount = 2000000;
            goods.Add(silver);
        }

        public TraderKindDef TraderKind => BlackMarketDefOf.BMC_BlackMarketFence;

        public IEnumerable<Thing> Goods => goods;

        public int RandomPriceFactorSeed => randomPriceFactorSeed;

        public string TraderName => traderName;

        /// <summary>
        /// Trading is allowed whenever the trader was built with a map; nothing else is checked
        /// here.
        /// </summary>
        public bool CanTradeNow => map != null;

        public float TradePriceImprovementOffsetForPlayer => 0f;

        public Faction Faction => null;

        public TradeCurrency TradeCurrency => TradeCurrency.Silver;

        public IEnumerable<Thing> ColonyThingsWillingToBuy(Pawn playerNegotiator)
        {
            // Without a negotiator or a map there is nothing to offer, so the sequence is empty.
            if (playerNegotiator?.Map == null)
            {
                yield break;
            }

            foreach (Thing thing in TradeUtility.AllLaunchableThingsForTrade(playerNegotiator.Map, this))
            {
                if (thing != null && TradeUtility.PlayerSellableNow(thing, this))
                {
                    yield return thing;
                }
            }

            // Animals are offered after the items, and dead or destroyed pawns are skipped before
            // the sellability check.
            foreach (Pawn pawn in playerNegotiator.Map.mapPawns.SpawnedColonyAnimals)
            {
                if (pawn != null && !pawn.Dead && !pawn.Destroyed && TradeUtility.PlayerSellableNow(pawn, this))
                {
                    yield return pawn;
                }
            }
        }

        public void GiveSoldThingToTrader(Thing toGive, int countToGive, Pawn playerNegotiator)
        {
            if (toGive == null)
            {
                return;
            }

            // SplitOff removes countToGive from the stack. The split part is passed through
            // PreTraded and then vanished, so sold goods leave the game instead of being stored.
            Thing sold = toGive.SplitOff(countToGive);
            sold.PreTraded(TradeAction.PlayerSells, playerNegotiator, this);
            sold.Destroy(DestroyMode.Vanish);
        }

        public void GiveSoldThingToPlayer(Thing toGive, int countToGive, Pawn playerNegotiator)
        {
            if (toGive == null || playerNegotiator?.Map == null)
            {
                return;
            }

            // The split comes from the silver stack in goods, so that stack shrinks with each
            // purchase.
            Thing bought = toGive.SplitOff(countToGive);
            bought.PreTraded(TradeAction.PlayerBuys, playerNegotiator, this);
            TradeUtility.SpawnDropPod(DropCellFinder.TradeDropSpot(playerNegotiator.Map), playerNegotiator.Map, bought);
        }
    }
}
