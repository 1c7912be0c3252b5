/*
 * Holds def references that the game's DefOf mechanism fills by matching these field names to
 * loaded defs; the static constructor calls the init helper.
 */
using RimWorld;
using Verse;
using Verse.AI;

namespace BlackMarketCrates
{
    [DefOf]
    public static class BlackMarketDefOf
    {
        public static JobDef BMC_ContactBlackMarketBroker;
        public static TraderKindDef BMC_BlackMarketFence;
        public static HistoryEventDef BMC_StolenGoodsRefused;

        static BlackMarketDefOf()
        {
            DefOfHelper.EnsureInitializedInCtor(typeof(BlackMarketDefOf));
        }
    }
}
