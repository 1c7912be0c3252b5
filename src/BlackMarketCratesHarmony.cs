/*
 * Applies this assembly's Harmony patches once, when the game starts up.
 */
using HarmonyLib;
using Verse;

namespace BlackMarketCrates
{
    [StaticConstructorOnStartup]
    public static class BlackMarketCratesHarmony
    {
        static BlackMarketCratesHarmony()
        {
            // PatchAll finds annotated patch classes in the calling assembly; the id tags their
            // patches.
            new Harmony("blackmarketcrates.compat").PatchAll();
        }
    }
}
