/*
 * Supplies no stock of its own but claims every def that can be traded and that a player could
 * ever sell, so a trader kind using it accepts almost anything.
 */
using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace BlackMarketCrates
{
    public class StockGenerator_BlackMarketFenceAll : StockGenerator
    {
        public override IEnumerable<Thing> GenerateThings(PlanetTile forTile, Faction faction)
        {
            yield break;
        }

        public override bool HandlesThingDef(ThingDef thingDef)
        {
            return thingDef != null
                && thingDef.tradeability != Tradeability.None
                && TradeUtility.EverPlayerSellable(thingDef);
        }
    }
}
