/*
 * Defines one reward category for mystery crates: its id, label key, draw weight and value
 * multiplier, along with the built-in default list and the rules that clamp and round both
 * numbers. A multiplier of -1 is a sentinel meaning no value was set. Saved data is normalized on
 * load.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;

namespace BlackMarketCrates
{
    public class RewardWeightSetting : IExposable
    {
        public string id;
        public string labelKey;
        public float weight;
        /// <summary>
        /// -1 means no multiplier was set; the settings repair step swaps any value at or below 0
        /// for the category default.
        /// </summary>
        public float valueMultiplier = -1f;

        public string Label => labelKey.Translate();

        /// <summary>
        /// Builds a new set from Defaults() on every access.
        /// </summary>
        public static HashSet<string> KnownIds => new HashSet<string>(Defaults().Select(setting => setting.id));

        public void ExposeData()
        {
            Scribe_Values.Look(ref id, "id");
            Scribe_Values.Look(ref labelKey, "labelKey");
            // A saved entry with no weight loads with a weight of 1.
            Scribe_Values.Look(ref weight, "weight", 1f);
            Scribe_Values.Look(ref valueMultiplier, "valueMultiplier", -1f);

            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                weight = Normalize(weight);
                // Any value at or below 0 becomes the -1 sentinel, so it is not normalized to 1
                // here.
                valueMultiplier = valueMultiplier <= 0f ? -1f : NormalizeMultiplier(valueMultiplier);
            }
        }

        /// <summary>
        /// NaN, infinity and anything below 0.001 become 0; otherwise the weight is clamped to 20
        /// and rounded to tenths, so 3.14 gives 3.1 and 25 gives 20.
        /// </summary>
        public static float Normalize(float weight)
        {
            if (float.IsNaN(weight) || float.IsInfinity(weight) || weight < 0.001f)
            {
                return 0f;
            }

            return Mathf.Round(Mathf.Clamp(weight, 0f, 20f) * 10f) / 10f;
        }

        /// <summary>
        /// Invalid values, or anything below 0.05, fall back to 1 rather than to the lower bound.
        /// Otherwise the value is clamped to 5 and rounded to hundredths, so 0.04 gives 1 and 1.234
        /// gives 1.23.
        /// </summary>
        public static float NormalizeMultiplier(float multiplier)
        {
            if (float.IsNaN(multiplier) || float.IsInfinity(multiplier) || multiplier < 0.05f)
            {
                return 1f;
            }

            return Mathf.Round(Mathf.Clamp(multiplier, 0.05f, 5f) * 100f) / 100f;
        }

        public static int SortOrder(string id)
        {
            int index = Defaults().FindIndex(setting => setting.id == id);
            // Unknown ids get 999 and sort after every known category.
            return index >= 0 ? index : 999;
        }

        /// <summary>
        /// Builds new instances on every call, so callers may change them or add them to other
        /// lists; the order here sets the display and sort order.
        /// </summary>
        public static List<RewardWeightSetting> Defaults()
        {
            return new List<RewardWeightSetting>
            {
                New("materials", "BMC_RewardMaterials", 9f, 0.95f),
                New("allItems", "BMC_RewardAllItems", 7f, 0.9f),
                New("equipment", "BMC_RewardEquipment", 8f, 1.05f),
                New("medical", "BMC_RewardMedical", 7f, 1.15f),
                New("rareGoods", "BMC_RewardRareGoods", 6f, 1.05f),
                New("stolenGoods", "BMC_RewardStolenGoods", 4f, 1.55f),
                New("anomaly", "BMC_RewardAnomaly", 5f, 1f),
                New("animals", "BMC_RewardAnimals", 5f, 1f),
                New("recruit", "BMC_RewardRecruit", 6f, 1f),
                New("mixedJackpot", "BMC_RewardMixedJackpot", 2.5f, 1.75f),
                New("mechs", "BMC_RewardMechs", 3f, 1f),
                New("insects", "BMC_RewardInsects", 2.5f, 1f),
                New("manhunterAnimals", "BMC_RewardManhunterAnimals", 3f, 1f),
                New("explosives", "BMC_RewardExplosives", 2.5f, 0.85f),
                New("junk", "BMC_RewardJunk", 6f, 0.35f)
            };
        }

        private static RewardWeightSetting New(string id, string labelKey, float weight, float valueMultiplier)
        {
            return new RewardWeightSetting
            {
                id = id,
                labelKey = labelKey,
                weight = weight,
                valueMultiplier = valueMultiplier
            };
        }
    }
}
