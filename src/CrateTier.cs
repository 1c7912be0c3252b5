/*
 * The four crate tiers the broker sells. Each tier is one shared instance, so callers compare
 * tiers by reference; the saved id finds the instance again. The price shown and charged is the
 * base price times the price multiplier of the settings.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;

namespace BlackMarketCrates
{
    public class CrateTier
    {
        public string id;
        public int basePrice;
        public int valueBudget;
        public float dangerChance;

        public CrateTier(string id, int basePrice, int valueBudget, float dangerChance)
        {
            this.id = id;
            this.basePrice = basePrice;
            this.valueBudget = valueBudget;
            this.dangerChance = dangerChance;
        }

        public string Label => ("BMC_Tier" + id).Translate();

        public int Price => Mathf.RoundToInt(basePrice * BlackMarketCratesMod.Settings.priceMultiplier);
    }

    public static class CrateTierUtility
    {
        public static readonly CrateTier Cheap = new CrateTier("Cheap", 250, 250, 0.3f);
        public static readonly CrateTier Standard = new CrateTier("Standard", 500, 500, 0.25f);
        public static readonly CrateTier Premium = new CrateTier("Premium", 1000, 1000, 0.2f);
        public static readonly CrateTier Legendary = new CrateTier("Legendary", 2000, 2000, 0.15f);

        public static readonly List<CrateTier> AllTiers = new List<CrateTier> { Cheap, Standard, Premium, Legendary };

        public static CrateTier Get(string id)
        {
            return AllTiers.FirstOrDefault(tier => tier.id == id);
        }
    }

    public enum PackValueProfile
    {
        Bad,
        Neutral,
        Good,
        High
    }

    public enum BlackMarketDropMode
    {
        RandomMap,
        MapEdge,
        TradeBeacon
    }

    public class WeightedRewardOption
    {
        public string id;
        public float weight;

        public WeightedRewardOption(string id, float weight)
        {
            this.id = id;
            this.weight = weight;
        }
    }
}
