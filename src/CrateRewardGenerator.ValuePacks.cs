/*
 * Fills mystery-crate rewards by spending a value budget on item definitions drawn from a pool,
 * then splits the chosen counts into stacks. GenerateValuePack scales the budget with a random
 * luck roll and either spends it on one stackable definition through GenerateSingleStack or on a
 * weighted mix through GenerateThingsByBudget. GenerateGroupedAllItemsPack spreads its picks over
 * category groups, making groups it has already used less likely. GenerateMaterialThingsByBudget
 * either buys one material or mixes materials while capping the value spent on non-bulk ones.
 * MergeStackableRewards can later fold duplicate definitions back into capped stacks, and
 * GenerateTierQuality rolls a quality level from the crate tier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace BlackMarketCrates
{
    public static partial class CrateRewardGenerator
    {
        /// <summary>
        /// Collapses every group of stackable items with the same def into as few stacks as
        /// SoftStackLimit allows, and keeps non-stackable items and pawns as separate items. Pawns
        /// are left out of the grouping and added at the end. Example: steel stacks of 50, 50 and
        /// 40 with an ordinary cap of 75 give 140 units. The first steel Thing is reused with 75,
        /// and a new one is made with 65.
        /// </summary>
        public static List<Thing> MergeStackableRewards(List<Thing> things)
        {
            // A null list comes back as a new empty list, and an empty list comes back as the same
            // instance.
            if (things.NullOrEmpty())
            {
                return things ?? new List<Thing>();
            }

            List<Thing> merged = new List<Thing>();
            // Null entries are dropped here and never reach the result.
            foreach (IGrouping<ThingDef, Thing> group in things.Where(thing => thing != null && !(thing is Pawn)).GroupBy(thing => thing.def))
            {
                ThingDef def = group.Key;
                if (def == null || def.stackLimit <= 1)
                {
                    merged.AddRange(group);
                    continue;
                }

                // A stack count of zero or below still counts as one unit, so no item in the group
                // disappears from the total.
                int remaining = group.Sum(thing => Mathf.Max(1, thing.stackCount));
                Thing first = group.FirstOrDefault();
                bool useFirst = true;
                while (remaining > 0)
                {
                    // Only the first Thing of each group is kept as an object. Every later stack
                    // is a fresh Thing from MakeRewardThing, so the other original instances are
                    // not returned.
                    Thing stack = useFirst ? first : MakeRewardThing(def);
                    useFirst = false;
                    stack.stackCount = Mathf.Min(SoftStackLimit(def), remaining);
                    merged.Add(stack);
                    remaining -= stack.stackCount;
                }
            }

            merged.AddRange(things.Where(thing => thing is Pawn));
            return merged;
        }

        /// <summary>
        /// Gives the largest stack count a reward may hold. It takes the smallest of the def's own
        /// stack limit, the special limit and 75. Example: an ordinary def with stackLimit 500
        /// gives min(500, 500, 75) = 75, and a techprint with stackLimit 75 gives min(75, 2, 75) =
        /// 2.
        /// </summary>
        private static int SoftStackLimit(ThingDef def)
        {
            if (def == null || def.stackLimit <= 1)
            {
                return 1;
            }

            return Mathf.Min(Mathf.Max(1, def.stackLimit), SpecialRewardStackLimit(def), 75);
        }

        /// <summary>
        /// The one-off check runs first, so a def that matches both lists gets 5 rather than 2.
        /// </summary>
        private static int SpecialRewardStackLimit(ThingDef def)
        {
            if (def == null)
            {
                return 1;
            }

            if (IsOneOffReward(def))
            {
                return 5;
            }

            if (IsLimitedKnowledgeReward(def))
            {
                return 2;
            }

            return Mathf.Max(1, def.stackLimit);
        }

        /// <summary>
        /// Adds items until the total value reaches 90% of the budget, the tier's item cap is hit,
        /// or the pool is empty. Example with a budget of 1000: the target is 900 and the soft
        /// ceiling is 1100. Each pass adds at least one item while the count is below the cap, so
        /// the loop always ends.
        /// </summary>
        private static List<Thing> GenerateThingsByBudget(List<ThingDef> pool, int budget, CrateTier tier = null, PackValueProfile profile = PackValueProfile.Neutral)
        {
            List<Thing> things = new List<Thing>();
            int minValue = Mathf.RoundToInt(budget * 0.9f);
            int maxValue = Mathf.RoundToInt(budget * 1.1f);
            int totalValue = 0;
            // The item cap is 16 for Legendary, 12 for Premium and 10 for Standard. Any other
            // tier, null included, gets 8.
            int maxItems = tier == CrateTierUtility.Legendary
                ? 16
                : tier == CrateTierUtility.Premium
                    ? 12
                    : tier == CrateTierUtility.Standard
                        ? 10
                        : 8;

            while (totalValue < minValue && things.Count < maxItems && pool.Any())
            {
                // This is never below 1, so every pick can still afford at least one unit. An item
                // costing more than what is left still goes in once, and the total can then pass
                // maxValue.
                int remainingMax = Mathf.Max(1, maxValue - totalValue);
                // Stackable defs always pass this filter, because their count is clamped to the
                // remaining value later. A non-stackable def passes only if one unit costs at most
                // 115% of what is left. If nothing passes, the whole pool is used.
                List<ThingDef> stackableOrPrecise = pool
                    .Where(def => BudgetMarketValue(def, profile) <= remainingMax * 1.15f || def.stackLimit > 1)
                    .ToList();
                ThingDef def = (stackableOrPrecise.Any() ? stackableOrPrecise : pool)
                    .RandomElementByWeight(d => PackItemWeight(d, tier, profile));

                // Under the Bad profile, slag is added as several separate one-item entries at the
                // fixed junk value instead of as one stack. Each entry counts toward maxItems.
                if (profile == PackValueProfile.Bad && def.defName == "ChunkSlagSteel")
                {
                    float junkValue = BudgetMarketValue(def, profile);
                    int maxJunkCount = Mathf.Max(1, Mathf.FloorToInt(remainingMax / Mathf.Max(junkValue, 1f)));
                    // Example with a budget of 1000 and nothing picked yet: remainingMax is 1100,
                    // so at most 1100 / 85 = 12 slag fit by value. The tier roll and the free item
                    // slots can lower that further.
                    int junkCount = Mathf.Min(JunkSlagMixedCount(tier), maxJunkCount, Mathf.Max(1, maxItems - things.Count));
                    for (int i = 0; i < junkCount; i++)
                    {
                        Thing junk = MakeRewardThing(def);
                        things.Add(junk);
                        totalValue += Mathf.RoundToInt(junkValue);
                    }
                    continue;
                }

                Thing thing = MakeRewardThing(def);
                float value = BudgetMarketValue(def, profile);
                int maxCount = Mathf.Max(1, Mathf.FloorToInt(remainingMax / Mathf.Max(value, 1f)));
                // minCount is how many units would reach the 90% target on their own. Example: a
                // value of 20 and a target of 900 give 45. The random count from 1 to 45 is then
                // clamped to at most min(SoftStackLimit, 1100 / 20 = 55).
                int minCount = Mathf.CeilToInt(Mathf.Max(1, minValue - totalValue) / Mathf.Max(value, 1f));
                int stackCount = Mathf.Clamp(Rand.RangeInclusive(1, minCount), 1, Mathf.Min(SoftStackLimit(def), maxCount));
                thing.stackCount = stackCount;
                things.Add(thing);
                totalValue += Mathf.RoundToInt(value * stackCount);
            }

            return things;
        }

        /// <summary>
        /// Slag under the Bad profile is priced at a fixed 85 for budgeting. Every other def uses
        /// its base market value with a floor of 1, so cheap defs never cause a division by zero.
        /// </summary>
        private static float BudgetMarketValue(ThingDef def, PackValueProfile profile)
        {
            if (profile == PackValueProfile.Bad && def?.defName == "ChunkSlagSteel")
            {
                return 85f;
            }

            return Mathf.Max(def?.BaseMarketValue ?? 1f, 1f);
        }

        /// <summary>
        /// Gives the number of slag entries for one junk pick, with tier ranges of 7–14, 5–10, 3–7,
        /// and 2–5 for any other tier.
        /// </summary>
        private static int JunkSlagMixedCount(CrateTier tier)
        {
            if (tier == CrateTierUtility.Legendary)
            {
                return Rand.RangeInclusive(7, 14);
            }

            if (tier == CrateTierUtility.Premium)
            {
                return Rand.RangeInclusive(5, 10);
            }

            if (tier == CrateTierUtility.Standard)
            {
                return Rand.RangeInclusive(3, 7);
            }

            return Rand.RangeInclusive(2, 5);
        }

        /// <summary>
        /// Scales the budget by the tier and luck multiplier and by packMultiplier, with a floor of
        /// 50. Example: 400 × 1.0 (Standard) × 0.9 (a middling roll) gives 360. With
        /// favorSingleStack there is a 55% chance to spend everything on one stackable def. If no
        /// stackable def exists, the mixed path runs instead.
        /// </summary>
        private static List<Thing> GenerateValuePack(List<ThingDef> pool, int budget, CrateTier tier, PackValueProfile profile, bool favorSingleStack, float packMultiplier = 1f)
        {
            if (pool.NullOrEmpty())
            {
                return new List<Thing>();
            }

            int packBudget = Mathf.Max(50, Mathf.RoundToInt(budget * ValueMultiplier(tier, profile) * packMultiplier));

            if (favorSingleStack && Rand.Chance(0.55f))
            {
                List<ThingDef> singleStackCandidates = pool.Where(def => def.stackLimit > 1).ToList();
                if (singleStackCandidates.Any())
                {
                    // The weight has a floor of 0.1, so a def whose pack weight is zero or less
                    // can still be chosen here.
                    return GenerateSingleStack(singleStackCandidates.RandomElementByWeight(definition => Mathf.Max(0.1f, PackItemWeight(definition, tier, profile))), packBudget, true);
                }
            }

            return GenerateThingsByBudget(pool, packBudget, tier, profile);
        }

        /// <summary>
        /// Works like GenerateThingsByBudget, but picks a category group first and then a def
        /// inside it. It prices items with the Neutral profile and does not apply the luck
        /// multiplier. The early return makes sure the pool is not empty, which the loop condition
        /// relies on.
        /// </summary>
        private static List<Thing> GenerateGroupedAllItemsPack(List<ThingDef> pool, int budget, CrateTier tier, float packMultiplier)
        {
            if (pool.NullOrEmpty())
            {
                return new List<Thing>();
            }

            int packBudget = Mathf.Max(50, Mathf.RoundToInt(budget * packMultiplier));
            List<Thing> things = new List<Thing>();
            int minValue = Mathf.RoundToInt(packBudget * 0.9f);
            int maxValue = Mathf.RoundToInt(packBudget * 1.1f);
            int totalValue = 0;
            Dictionary<string, int> pickedGroups = new Dictionary<string, int>();
            string lastGroupKey = null;
            int maxItems = tier == CrateTierUtility.Legendary
                ? 16
                : tier == CrateTierUtility.Premium
                    ? 12
                    : tier == CrateTierUtility.Standard
                        ? 10
                        : 8;

            while (totalValue < minValue && things.Count < maxItems)
            {
                int remainingMax = Mathf.Max(1, maxValue - totalValue);
                List<ThingDef> healthyValuePool = pool
                    .Where(def => BudgetMarketValue(def, PackValueProfile.Neutral) <= remainingMax * 1.15f || def.stackLimit > 1)
                    .ToList();
                if (!healthyValuePool.Any())
                {
                    healthyValuePool = pool;
                }

                // Groups are rebuilt from the filtered pool on every pass, so a group can leave
                // the draw once its defs no longer fit the remaining value.
                var group = healthyValuePool
                    .GroupBy(AllItemGroupKey)
                    .RandomElementByWeight(grouping => AllItemGroupWeight(grouping, pickedGroups, lastGroupKey));
                ThingDef def = group.RandomElementByWeight(item => Mathf.Max(0.1f, AllItemWeight(item, tier)));
                Thing thing = MakeRewardThing(def);
                float value = BudgetMarketValue(def, PackValueProfile.Neutral);
                int maxCount = Mathf.Max(1, Mathf.FloorToInt(remainingMax / Mathf.Max(value, 1f)));
                int minCount = Mathf.CeilToInt(Mathf.Max(1, minValue - totalValue) / Mathf.Max(value, 1f));
                int stackCount = Mathf.Clamp(Rand.RangeInclusive(1, minCount), 1, Mathf.Min(SoftStackLimit(def), maxCount));
                thing.stackCount = stackCount;
                things.Add(thing);
                totalValue += Mathf.RoundToInt(value * stackCount);
                string groupKey = group.Key ?? "other";
                // The pick counts and the last key are fed back into AllItemGroupWeight on the
                // next pass. This spreads the picks across categories.
                pickedGroups[groupKey] = pickedGroups.TryGetValue(groupKey, out int pickedCount) ? pickedCount + 1 : 1;
                lastGroupKey = groupKey;
            }

            return things;
        }

        /// <summary>
        /// The checks are tried in order and the first match wins. For example, a weapon that also
        /// counts as high-end goes to "rareSpecial", not "weapons". Defs that match nothing use
        /// their first thing category's defName, or "other".
        /// </summary>
        private static string AllItemGroupKey(ThingDef def)
        {
            if (def == null)
            {
                return "unknown";
            }

            if (IsHighEndAllItem(def)) return "rareSpecial";
            if (IsBasicMaterial(def)) return "materials";
            if (IsMedicineOrDrug(def)) return "medicine";
            if (IsImplantOrBodyPart(def)) return "bodyParts";
            if (def.IsWeapon) return "weapons";
            if (def.IsApparel) return "apparel";
            if (HasAnyCategory(def, "Books")) return "books";
            if (IsKnowledgeReward(def)) return "knowledge";
            if (IsSpecialFoodAllItem(def)) return "specialFood";
            if (HasAnyCategory(def, "Foods", "FoodMeals")) return "food";
            if (HasAnyCategory(def, "ItemsMisc")) return "misc";
            if (HasAnyCategory(def, "Manufactured")) return "manufactured";
            return def.FirstThingCategory?.defName ?? "other";
        }

        private static float AllItemGroupWeight(IGrouping<string, ThingDef> group)
        {
            return AllItemGroupWeight(group, null, null);
        }

        /// <summary>
        /// Lowers a group's base weight if it was picked before: to 45% after one pick and to 20%
        /// after two or more. It is lowered again to 35% if it was the last group picked. Example:
        /// materials at 8.5, picked once and also last, gives 8.5 × 0.45 × 0.35 ≈ 1.34. The result
        /// never drops below 0.05.
        /// </summary>
        private static float AllItemGroupWeight(IGrouping<string, ThingDef> group, Dictionary<string, int> pickedGroups, string lastGroupKey)
        {
            if (group == null)
            {
                return 0.1f;
            }

            float weight = AllItemBaseGroupWeight(group.Key);
            if (pickedGroups != null && pickedGroups.TryGetValue(group.Key ?? "other", out int pickedCount))
            {
                weight *= pickedCount == 1 ? 0.45f : 0.2f;
            }

            if (!lastGroupKey.NullOrEmpty() && lastGroupKey == (group.Key ?? "other"))
            {
                weight *= 0.35f;
            }

            return Mathf.Max(0.05f, weight);
        }

        /// <summary>
        /// Unlisted keys, such as thing-category names from the fallback in AllItemGroupKey, get a
        /// weight of 2.
        /// </summary>
        private static float AllItemBaseGroupWeight(string key)
        {
            switch (key)
            {
                case "materials": return 8.5f;
                case "misc": return 6.5f;
                case "weapons": return 5.2f;
                case "apparel": return 4.8f;
                case "manufactured": return 4.2f;
                case "medicine": return 3.6f;
                case "food": return 3.2f;
                case "books": return 1.8f;
                case "bodyParts": return 1.4f;
                case "knowledge": return 0.7f;
                case "specialFood": return 0.45f;
                case "rareSpecial": return 0.22f;
                default: return 2f;
            }
        }

        /// <summary>
        /// Combines the Neutral pack weight with the tier value bias. Rare-special and special-food
        /// defs get a further cut inside their group.
        /// </summary>
        private static float AllItemWeight(ThingDef def, CrateTier tier)
        {
            float weight = PackItemWeight(def, tier, PackValueProfile.Neutral) * AllItemTierValueBias(def, tier);
            string key = AllItemGroupKey(def);
            if (key == "rareSpecial") weight *= 0.18f;
            if (key == "specialFood") weight *= 0.28f;
            return weight;
        }

        /// <summary>
        /// Higher tiers make cheap items less likely. Example for Legendary: a value of 25 gives
        /// InverseLerp(10, 40, 25) = 0.5 and so a bias of 0.42 + 0.5 × 0.36 = 0.60. A value of 39
        /// gives about 0.77, and the bias jumps to 1 at a value of 40. For Premium, a value of 15
        /// gives 0.77. A null tier, a null def, or any tier not listed gives 1.
        /// </summary>
        private static float AllItemTierValueBias(ThingDef def, CrateTier tier)
        {
            if (def == null || tier == null)
            {
                return 1f;
            }

            float value = Mathf.Max(def.BaseMarketValue, 1f);
            if (tier == CrateTierUtility.Legendary)
            {
                if (value < 10f) return 0.28f;
                if (value < 40f) return Mathf.Lerp(0.42f, 0.78f, Mathf.InverseLerp(10f, 40f, value));
                if (value > 180f) return 1.18f;
                return 1f;
            }

            if (tier == CrateTierUtility.Premium)
            {
                if (value < 6f) return 0.45f;
                if (value < 24f) return Mathf.Lerp(0.62f, 0.92f, Mathf.InverseLerp(6f, 24f, value));
                if (value > 140f) return 1.08f;
                return 1f;
            }

            if (tier == CrateTierUtility.Standard)
            {
                return value < 4f ? 0.78f : 1f;
            }

            return 1f;
        }

        /// <summary>
        /// Calls CommitMultiplierBuffers on the mod instance, when one is found, before reading the
        /// multiplier for rewardId from the settings. The commit call has to come before the
        /// lookup.
        /// </summary>
        private static float PackTypeValueMultiplier(string rewardId)
        {
            LoadedModManager.GetMod<BlackMarketCratesMod>()?.CommitMultiplierBuffers();
            return BlackMarketCratesMod.Settings.ValueMultiplierFor(rewardId);
        }

        /// <summary>
        /// Draws one roll to choose a band, then a second random value inside that band, and
        /// multiplies by the tier base. Good: 8% get 0.85–1.18, 10% get the rare windfall, and the
        /// rest get 1.12–2.05. Bad: 65% get 0.18–0.65 and the rest get 0.58–1.08. Neutral: 12% low,
        /// 26% mid-low, 37% 0.72–1.34, 18% high, and 7% a windfall that is widest for Cheap.
        /// </summary>
        private static float ValueMultiplier(CrateTier tier, PackValueProfile profile)
        {
            float tierMultiplier = TierBaseValueMultiplier(tier);

            float roll = Rand.Value;
            if (profile == PackValueProfile.Good)
            {
                if (roll < 0.08f)
                {
                    return tierMultiplier * Rand.Range(0.85f, 1.18f);
                }
                if (roll > 0.9f)
                {
                    return tierMultiplier * RareWindfallMultiplier(tier);
                }
                return tierMultiplier * Rand.Range(1.12f, 2.05f);
            }

            if (profile == PackValueProfile.Bad)
            {
                if (roll < 0.65f)
                {
                    return tierMultiplier * Rand.Range(0.18f, 0.65f);
                }
                return tierMultiplier * Rand.Range(0.58f, 1.08f);
            }

            if (roll < 0.12f)
            {
                return tierMultiplier * Rand.Range(0.16f, 0.5f);
            }
            if (roll < 0.38f)
            {
                return tierMultiplier * Rand.Range(0.42f, 0.86f);
            }
            if (roll > 0.93f)
            {
                // Example: a Premium crate rolling 0.95 gets 1.45–2.75, and multiplied by 0.94
                // that becomes about 1.36–2.59 times the budget.
                float windfall = tier == CrateTierUtility.Cheap
                    ? Rand.Range(2.35f, 5f)
                    : tier == CrateTierUtility.Standard
                        ? Rand.Range(1.9f, 3.8f)
                        : tier == CrateTierUtility.Premium
                            ? Rand.Range(1.45f, 2.75f)
                            : Rand.Range(1.15f, 2.35f);
                return tierMultiplier * windfall;
            }
            if (roll > 0.75f)
            {
                return tierMultiplier * Rand.Range(1.12f, 1.85f);
            }

            return tierMultiplier * Rand.Range(0.72f, 1.34f);
        }

        /// <summary>
        /// Legendary, a null tier and any tier not listed all fall through to 0.88.
        /// </summary>
        private static float TierBaseValueMultiplier(CrateTier tier)
        {
            if (tier == CrateTierUtility.Cheap) return 1.08f;
            if (tier == CrateTierUtility.Standard) return 1f;
            if (tier == CrateTierUtility.Premium) return 0.94f;
            return 0.88f;
        }

        /// <summary>
        /// The Bad profile returns early, so it ignores the tier weight and the rare-quest cut. Its
        /// weight shrinks with value: a value of 1 gives 1, and a value of 100 gives 1 / 100^0.65 ≈
        /// 0.05. Slag gets 18 times its weight on top. The Good profile favours value: an item
        /// worth 1000 gets about 3.98 times its tier weight.
        /// </summary>
        private static float PackItemWeight(ThingDef def, CrateTier tier, PackValueProfile profile)
        {
            float weight;
            if (profile == PackValueProfile.Bad)
            {
                weight = 1f / Mathf.Pow(Mathf.Max(def.BaseMarketValue, 1f), 0.65f);
                if (def.defName == "ChunkSlagSteel")
                {
                    weight *= 18f;
                }
                return weight;
            }

            weight = TierItemWeight(def, tier);
            if (IsExtremelyRareQuestItem(def))
            {
                weight *= 0.03f;
            }
            if (profile == PackValueProfile.Good)
            {
                weight *= Mathf.Pow(Mathf.Max(def.BaseMarketValue, 1f), 0.2f);
            }
            return weight;
        }

        private static bool IsExtremelyRareQuestItem(ThingDef def)
        {
            return def != null && def.defName == "Apparel_CerebrexNode";
        }

        /// <summary>
        /// A def counts here if it is in the Techprints category or if its defName holds one of
        /// these fragments. A defName equal to "Neurotrainer" in any letter case is excluded.
        /// </summary>
        private static bool IsLimitedKnowledgeReward(ThingDef def)
        {
            if (def == null)
            {
                return false;
            }

            if (HasAnyCategory(def, "Techprints"))
            {
                return true;
            }

            string defName = def.defName ?? string.Empty;
            return ContainsAny(defName, "Techprint", "Psytrainer", "PsylinkNeuroformer", "Neuroformer") && !defName.Equals("Neurotrainer", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches the defName against these fragments through ContainsAny. A match limits the def
        /// to stacks of 5 in SpecialRewardStackLimit.
        /// </summary>
        private static bool IsOneOffReward(ThingDef def)
        {
            if (def == null)
            {
                return false;
            }

            return ContainsAny(
                def.defName ?? string.Empty,
                "Mechlink",
                "AIPersonaCore",
                "TechprofSubpersonaCore",
                "BroadshieldCore",
                "OrbitalTargeter",
                "TornadoGenerator",
                "PsychicEmanator",
                "VanometricPowerCell",
                "InfiniteChemreactor",
                "UnstablePowerCell",
                "VoidBattery",
                "CerebrexNode");
        }

        /// <summary>
        /// One uniform roll is read against cumulative thresholds. Legendary gives 8% Good, 20%
        /// Excellent, 40% Masterwork and 32% Legendary. Premium gives 8/22/38/24/8 percent from
        /// Normal to Legendary, and Standard gives 10/28/34/22/6 from Poor to Masterwork. A null
        /// tier or any other tier gives 16/26/30/21/7 from Awful to Excellent.
        /// </summary>
        private static QualityCategory GenerateTierQuality(CrateTier tier)
        {
            float roll = Rand.Value;

            if (tier == CrateTierUtility.Legendary)
            {
                if (roll < 0.08f) return QualityCategory.Good;
                if (roll < 0.28f) return QualityCategory.Excellent;
                if (roll < 0.68f) return QualityCategory.Masterwork;
                return QualityCategory.Legendary;
            }

            if (tier == CrateTierUtility.Premium)
            {
                if (roll < 0.08f) return QualityCategory.Normal;
                if (roll < 0.30f) return QualityCategory.Good;
                if (roll < 0.68f) return QualityCategory.Excellent;
                if (roll < 0.92f) return QualityCategory.Masterwork;
                return QualityCategory.Legendary;
            }

            if (tier == CrateTierUtility.Standard)
            {
                if (roll < 0.10f) return QualityCategory.Poor;
                if (roll < 0.38f) return QualityCategory.Normal;
                if (roll < 0.72f) return QualityCategory.Good;
                if (roll < 0.94f) return QualityCategory.Excellent;
                return QualityCategory.Masterwork;
            }

            if (roll < 0.16f) return QualityCategory.Awful;
            if (roll < 0.42f) return QualityCategory.Poor;
            if (roll < 0.72f) return QualityCategory.Normal;
            if (roll < 0.93f) return QualityCategory.Good;
            return QualityCategory.Excellent;
        }

        /// <summary>
        /// Has a 55% chance to spend the whole budget on one stackable material picked by group.
        /// Otherwise it mixes materials. If the mix comes back empty, it spends the budget on
        /// SafeFallbackMaterials through the general filler, with no tier and therefore a cap of 8
        /// items.
        /// </summary>
        private static List<Thing> GenerateMaterialThingsByBudget(List<ThingDef> pool, int budget, CrateTier tier = null, float packMultiplier = 1f)
        {
            int materialBudget = Mathf.Max(50, Mathf.RoundToInt(budget * packMultiplier));
            if (Rand.Chance(0.55f))
            {
                List<ThingDef> stackableCandidates = pool.Where(def => def.stackLimit > 1).ToList();
                if (stackableCandidates.Any())
                {
                    return GenerateSingleMaterialByValue(RandomMaterialDefByGroup(stackableCandidates, tier), materialBudget);
                }
            }

            List<Thing> things = GenerateGroupedMaterialThingsByBudget(pool, materialBudget, tier);
            if (!things.Any())
            {
                things.AddRange(GenerateThingsByBudget(SafeFallbackMaterials(), materialBudget));
            }
            return things;
        }

        /// <summary>
        /// Turns the budget into a unit count using the template's own MarketValue rather than the
        /// def's base value. It then splits the count into stacks, making at most 30 Things.
        /// Example: a budget of 500 at a value of 2 gives 250 units. With applySoftGroupLimit the
        /// count is first cut to SoftStackLimit, for example 75, so one stack is returned.
        /// </summary>
        private static List<Thing> GenerateSingleStack(ThingDef def, int budget, bool applySoftGroupLimit = false)
        {
            List<Thing> things = new List<Thing>();
            if (def == null)
            {
                return things;
            }

            Thing template = MakeRewardThing(def);
            int stackCount = Mathf.Max(1, Mathf.RoundToInt(budget / Mathf.Max(template.MarketValue, 0.01f)));
            if (applySoftGroupLimit)
            {
                stackCount = Mathf.Min(stackCount, SoftStackLimit(def));
            }
            int maxStack = applySoftGroupLimit ? SoftStackLimit(def) : Mathf.Max(1, def.stackLimit);
            while (stackCount > 0 && things.Count < 30)
            {
                Thing thing = things.Count == 0 ? template : MakeRewardThing(def);
                thing.stackCount = Mathf.Min(maxStack, stackCount);
                things.Add(thing);
                stackCount -= thing.stackCount;
            }

            return things;
        }

        /// <summary>
        /// Works like GenerateSingleStack with the soft limit, except that the count is not cut, so
        /// the full budget is paid out in several stacks. Example: a budget of 1000 at a value of 2
        /// gives 500 units, which become six stacks of 75 and one of 50.
        /// </summary>
        private static List<Thing> GenerateSingleMaterialByValue(ThingDef def, int budget)
        {
            List<Thing> things = new List<Thing>();
            if (def == null)
            {
                return things;
            }

            Thing template = MakeRewardThing(def);
            int stackCount = Mathf.Max(1, Mathf.RoundToInt(budget / Mathf.Max(template.MarketValue, 0.01f)));
            int maxStack = SoftStackLimit(def);
            while (stackCount > 0)
            {
                Thing thing = things.Count == 0 ? template : MakeRewardThing(def);
                thing.stackCount = Mathf.Min(maxStack, stackCount);
                things.Add(thing);
                stackCount -= thing.stackCount;
            }

            return things;
        }

        /// <summary>
        /// Gives the share of a material budget that non-bulk materials may use: 65%, 50%, 35%, or
        /// 20% for any other tier.
        /// </summary>
        private static float MaterialRareBudgetCap(CrateTier tier)
        {
            if (tier == CrateTierUtility.Legendary) return 0.65f;
            if (tier == CrateTierUtility.Premium) return 0.50f;
            if (tier == CrateTierUtility.Standard) return 0.35f;
            return 0.20f;
        }

        /// <summary>
        /// Fills to 90% of the budget, with at most 500 passes. Example for Standard with a budget
        /// of 1000: the target is 900 and the rare cap is 350. The cap is checked before each pick,
        /// so a rare stack that takes rareValue past 350 is still kept. After that only common bulk
        /// materials are picked, or the whole pool if there are none.
        /// </summary>
        private static List<Thing> GenerateGroupedMaterialThingsByBudget(List<ThingDef> pool, int budget, CrateTier tier)
        {
            List<Thing> things = new List<Thing>();
            int minValue = Mathf.RoundToInt(budget * 0.9f);
            int totalValue = 0;
            int rareValue = 0;
            int rareBudgetCap = Mathf.RoundToInt(budget * MaterialRareBudgetCap(tier));
            int attempts = 0;
            while (totalValue < minValue && pool.Any() && attempts++ < 500)
            {
                List<ThingDef> currentPool = pool
                    .Where(def => rareValue < rareBudgetCap || IsCommonBulkMaterial(def))
                    .ToList();
                if (!currentPool.Any())
                {
                    currentPool = pool;
                }
                ThingDef def = RandomMaterialDefByGroup(currentPool, tier);
                Thing thing = MakeRewardThing(def);
                // The limit here is the plain budget rather than the 110% used elsewhere. The
                // one-unit minimum still lets the total go above it.
                int remainingBudget = Mathf.Max(1, budget - totalValue);
                int maxCount = Mathf.Max(1, Mathf.FloorToInt(remainingBudget / Mathf.Max(thing.MarketValue, 0.01f)));
                int minCount = Mathf.CeilToInt((minValue - totalValue) / Mathf.Max(thing.MarketValue, 0.01f));
                thing.stackCount = Mathf.Clamp(Rand.RangeInclusive(1, minCount), 1, Mathf.Min(SoftStackLimit(def), maxCount));
                things.Add(thing);
                int itemValue = Mathf.RoundToInt(thing.MarketValue * thing.stackCount);
                totalValue += itemValue;
                if (!IsCommonBulkMaterial(def))
                {
                    rareValue += itemValue;
                }
            }

            return things;
        }

        /// <summary>
        /// Picks a material group first and then a def inside it, so for example all leathers
        /// compete as a single choice. If every entry in the pool is null, it falls back to a
        /// random element of the pool.
        /// </summary>
        private static ThingDef RandomMaterialDefByGroup(List<ThingDef> pool, CrateTier tier)
        {
            var groups = pool.Where(def => def != null).GroupBy(MaterialGroupKey).ToList();
            if (!groups.Any())
            {
                return pool.RandomElement();
            }

            var group = groups.RandomElementByWeight(grouping => MaterialGroupWeight(grouping, tier));
            return group.RandomElementByWeight(def => Mathf.Max(0.1f, MaterialSingleStackWeight(def, tier)));
        }

        /// <summary>
        /// Leathers, wools, stone blocks and cloth are pooled. Any other material keys on its own
        /// defName, so it forms a group of its own.
        /// </summary>
        private static string MaterialGroupKey(ThingDef def)
        {
            if (HasAnyCategory(def, "Leathers")) return "leather";
            if (HasAnyCategory(def, "Wools")) return "wool";
            if (HasAnyCategory(def, "StoneBlocks") || ContainsAny(def.defName, "Blocks")) return "stoneBlocks";
            if (HasAnyCategory(def, "Textiles") || ContainsAny(def.defName, "Cloth")) return "cloth";
            return def?.defName ?? "unknown";
        }
    }
}
