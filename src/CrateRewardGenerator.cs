/*
 * Rolls a crate's reward category and builds the items that fill it. Generate asks ChooseRewardId
 * for an id, which draws from the configured reward weights with danger ids scaled by the tier's
 * danger chance times the global danger multiplier, falling back to equal default weights and then
 * to materials. It then picks a money budget from NeutralBudget or GoodBudget and hands it to that
 * category's generator. The medical and rare-goods generators build a pool of defs and filter it
 * by tier. A loop then picks a group by tier weight and an item within it, stacking items until
 * spent value reaches 90% of the target or an entry cap is hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace BlackMarketCrates
{
    public static partial class CrateRewardGenerator
    {
        /// <summary>
        /// Resolved once through Harmony's AccessTools by member name on the pawn's ideo tracker
        /// (Pawn_IdeoTracker, which holds the ideo and certainty), so later reads or calls skip
        /// repeated reflection lookups.
        /// </summary>
        private static readonly FieldInfo PawnIdeoField = AccessTools.Field(typeof(Pawn_IdeoTracker), "ideo");

        private static readonly FieldInfo PawnIdeoCertaintyField = AccessTools.Field(typeof(Pawn_IdeoTracker), "certainty");

        private static readonly MethodInfo PawnIdeoRecacheMethod = AccessTools.Method(typeof(Pawn_IdeoTracker), "RecacheIdeo", null, null);

        /// <summary>
        /// Fixed integer scores keyed by exact trait defName strings; the sign carries direction,
        /// so a lookup only hits when a name matches character for character.
        /// </summary>
        private static readonly Dictionary<string, int> VanillaTraitScoreOverrides = new Dictionary<string, int>
        {
            {
                "DeathlyAdverseReaction",
                -14
            },
            {
                "Greedy",
                -4
            },
            {
                "DislikesMen",
                3
            },
            {
                "DislikesWomen",
                3
            },
            {
                "CreepyBreathing",
                3
            },
            {
                "NaturalMood",
                5
            },
            {
                "Ascetic",
                1
            },
            {
                "Industriousness",
                2
            },
            {
                "Nerves",
                3
            },
            {
                "Fairskinned",
                1
            },
            {
                "Darkskinned",
                1
            },
            {
                "Abrasive",
                -2
            },
            {
                "Lazy",
                -3
            },
            {
                "Quick",
                3
            },
            {
                "TreeConnection",
                1
            },
            {
                "Undergrounder",
                1
            },
            {
                "Careful Shooter",
                2
            },
            {
                "Bloodlust",
                3
            },
            {
                "Pyromaniac",
                3
            },
            {
                "Social Fighter",
                2
            }
        };

        /// <summary>
        /// Sets both out values on every path. Materials, allItems, equipment and medical budgets
        /// come from NeutralBudget, while rareGoods and stolenGoods use GoodBudget, which skews
        /// higher. The remaining categories take the tier directly, and anomaly also gets the map
        /// and drop cell.
        /// </summary>
        public static List<Thing> Generate(CrateTier tier, Map map, IntVec3 dropCell, out string rewardLabel, out string rewardId)
        {
            string selectedRewardId = ChooseRewardId(tier);
            // Assigned before the switch because the manhunterAnimals branch passes rewardId by
            // ref, letting that generator replace it.
            rewardId = selectedRewardId;

            switch (selectedRewardId)
            {
                case "materials":
                    rewardLabel = "BMC_RewardMaterials".Translate();
                    return GenerateMaterials(NeutralBudget(tier), tier);
                case "allItems":
                    rewardLabel = "BMC_RewardAllItems".Translate();
                    return GenerateAllItems(NeutralBudget(tier), tier);
                case "equipment":
                    rewardLabel = "BMC_RewardEquipment".Translate();
                    return GenerateEquipment(NeutralBudget(tier), tier);
                case "medical":
                    rewardLabel = "BMC_RewardMedical".Translate();
                    return GenerateMedical(NeutralBudget(tier), tier);
                case "rareGoods":
                    rewardLabel = "BMC_RewardRareGoods".Translate();
                    return GenerateRareGoods(GoodBudget(tier), tier);
                case "stolenGoods":
                    rewardLabel = "BMC_RewardStolenGoods".Translate();
                    return GenerateStolenGoods(GoodBudget(tier), tier);
                case "anomaly":
                    rewardLabel = "BMC_RewardAnomaly".Translate();
                    return GenerateAnomaly(tier, map, dropCell);
                case "animals":
                    rewardLabel = "BMC_RewardAnimals".Translate();
                    return GenerateAnimals(tier);
                case "recruit":
                    rewardLabel = "BMC_RewardRecruit".Translate();
                    return GenerateRecruit(tier);
                case "mixedJackpot":
                    rewardLabel = "BMC_RewardMixedJackpot".Translate();
                    return GenerateMixedJackpot(tier);
                case "mechs":
                    rewardLabel = "BMC_RewardMechs".Translate();
                    return GenerateHostileMechs(tier);
                case "insects":
                    rewardLabel = "BMC_RewardInsects".Translate();
                    return GenerateHostileInsects(tier);
                case "manhunterAnimals":
                    rewardLabel = "BMC_RewardManhunterAnimals".Translate();
                    return GenerateManhunterAnimals(tier, ref rewardId);
                case "explosives":
                    rewardLabel = "BMC_RewardExplosives".Translate();
                    // Explosives size from price alone with no minimum: a price of 500 gives a
                    // budget between 300 and 525.
                    return GenerateExplosives(Mathf.RoundToInt(tier.Price * Rand.Range(0.6f, 1.05f)), tier);
                case "junk":
                    rewardLabel = "BMC_RewardJunk".Translate();
                    return GenerateJunk(tier);
                // An id with no case, such as an unfamiliar id in the settings list, yields a
                // materials crate and label, while rewardId keeps the unmatched id.
                default:
                    rewardLabel = "BMC_RewardMaterials".Translate();
                    return GenerateMaterials(NeutralBudget(tier), tier);
            }
        }

        /// <summary>
        /// One roll chooses among three bands. Below 0.08 (8%) is a poor crate at 12–45% of price
        /// with a floor of 80. Above 0.92 (about 8%) is a windfall using the tier multiplier with a
        /// floor of 180. Otherwise (84%) it is 70–135% of price with a floor of 120, so a price of
        /// 1000 gives 700 to 1350.
        /// </summary>
        private static int NeutralBudget(CrateTier tier)
        {
            float roll = Rand.Value;
            if (roll < 0.08f)
                return Mathf.Max(80, Mathf.RoundToInt(tier.Price * Rand.Range(0.12f, 0.45f)));
            if (roll > 0.92f)
                return Mathf.Max(180, Mathf.RoundToInt(tier.Price * RareWindfallMultiplier(tier)));

            return Mathf.Max(120, Mathf.RoundToInt(tier.Price * Rand.Range(0.7f, 1.35f)));
        }

        /// <summary>
        /// Four bands on one roll: 8% poor (35–72%), 16% fair (72–108%), about 8% windfall, and the
        /// remaining 68% at 105–162% of price. Most rolls therefore exceed the crate price.
        /// </summary>
        private static int GoodBudget(CrateTier tier)
        {
            float roll = Rand.Value;
            if (roll < 0.08f)
                return Mathf.Max(120, Mathf.RoundToInt(tier.Price * Rand.Range(0.35f, 0.72f)));
            // Rolls under 0.08 already returned, so this band covers 0.08 up to 0.24.
            if (roll < 0.24f)
                return Mathf.Max(160, Mathf.RoundToInt(tier.Price * Rand.Range(0.72f, 1.08f)));
            // The price+200 floor only bites for small prices: at price 200 the lowest multiplier,
            // 1.45, gives 290, so the result is 400.
            if (roll > 0.92f)
                return Mathf.Max(tier.Price + 200, Mathf.RoundToInt(tier.Price * RareWindfallMultiplier(tier)));

            return Mathf.Max(180, Mathf.RoundToInt(tier.Price * Rand.Range(1.05f, 1.62f)));
        }

        /// <summary>
        /// Cheaper tiers get larger windfall multipliers relative to price. Tiers are compared by
        /// reference, and any tier other than Cheap, Standard or Premium gets the 1.45–2.4 range.
        /// </summary>
        private static float RareWindfallMultiplier(CrateTier tier)
        {
            if (tier == CrateTierUtility.Cheap)
                return Rand.Range(2.5f, 5f);
            if (tier == CrateTierUtility.Standard)
                return Rand.Range(2f, 4f);
            if (tier == CrateTierUtility.Premium)
                return Rand.Range(1.7f, 3f);

            return Rand.Range(1.45f, 2.4f);
        }

        /// <summary>
        /// Weighted roulette over the active options. If none are active, or their total is not
        /// positive, it retries with the default ids at equal weight, and returns materials when
        /// even those are empty.
        /// </summary>
        private static string ChooseRewardId(CrateTier tier)
        {
            List<WeightedRewardOption> options = BuildActiveRewardOptions(BlackMarketCratesMod.Settings.RewardWeights, tier);
            if (!options.Any())
            {
                options = BuildDefaultFallbackRewardOptions(tier);

                if (!options.Any())
                    return "materials";
            }

            float totalWeight = options.Sum(option => option.weight);
            if (totalWeight <= 0f)
            {
                options = BuildDefaultFallbackRewardOptions(tier);
                totalWeight = options.Sum(option => option.weight);

                if (totalWeight <= 0f)
                    return "materials";
            }

            // The roll walks options in list order. With materials 3, medical 1 and mechs 0.5
            // (total 4.5), a roll of 3.2 leaves 0.2 after materials and goes negative at medical,
            // so medical wins.
            float roll = Rand.Range(0f, totalWeight);
            foreach (WeightedRewardOption option in options)
            {
                roll -= option.weight;
                if (roll <= 0f)
                    return option.id;
            }

            // Reached only when float rounding leaves the roll just above zero after the last
            // subtraction.
            return options.Last().id;
        }

        private static List<WeightedRewardOption> BuildActiveRewardOptions(List<RewardWeightSetting> weights, CrateTier tier)
        {
            // Clamped to 0..1, so dangerChance 0.3 with a setting of 2 gives 0.6, while a setting
            // of 5 caps at 1. A setting of 0 removes every danger reward from the draw.
            float dangerMultiplier = Mathf.Clamp01(tier.dangerChance * BlackMarketCratesMod.Settings.dangerChanceMultiplier);

            // Keeps the settings order, which the roulette walks. Options at or below 0.001
            // weight, and anomaly without the Anomaly expansion, are dropped.
            return weights
                .Select(setting => new WeightedRewardOption(
                    setting.id,
                    EffectiveWeight(setting, dangerMultiplier)))
                .Where(option => IsRewardAvailable(option.id))
                .Where(option => option.weight > 0.001f)
                .ToList();
        }

        /// <summary>
        /// Every default id gets weight 1 regardless of tier, so danger rewards are as likely as
        /// the others here. Only anomaly is gated.
        /// </summary>
        private static List<WeightedRewardOption> BuildDefaultFallbackRewardOptions(CrateTier tier)
        {
            return RewardWeightSetting.Defaults()
                .Select(setting => new WeightedRewardOption(setting.id, 1f))
                .Where(option => IsRewardAvailable(option.id))
                .Where(option => option.weight > 0.001f)
                .ToList();
        }

        /// <summary>
        /// Only anomaly has an availability condition; every other id passes.
        /// </summary>
        private static bool IsRewardAvailable(string id)
        {
            return id != "anomaly" || ModsConfig.AnomalyActive;
        }

        /// <summary>
        /// A null setting or a weight at or below 0.001 (negatives clamp to 0) gives 0. Danger ids
        /// are multiplied by the clamped danger multiplier, so a weight of 4 at 0.25 becomes 1.
        /// </summary>
        private static float EffectiveWeight(RewardWeightSetting setting, float dangerMultiplier)
        {
            if (setting == null)
                return 0f;

            float baseWeight = Mathf.Max(0f, setting.weight);
            if (baseWeight <= 0.001f)
                return 0f;

            if (!IsDangerReward(setting.id))
                return baseWeight;

            return baseWeight * Mathf.Max(0f, dangerMultiplier);
        }

        private static bool IsDangerReward(string id)
        {
            return id == "mechs" || id == "insects" || id == "manhunterAnimals" || id == "explosives" || id == "anomaly";
        }

        /// <summary>
        /// Tier is optional because GenerateRareGoods falls back here without one. The three named
        /// defs are concatenated after the IsSafeMaterial pass, so they are checked only with
        /// IsDropPodItem. Distinct removes overlaps before the pool is budgeted, and an empty pool
        /// switches to SafeFallbackMaterials.
        /// </summary>
        private static List<Thing> GenerateMaterials(int budget, CrateTier tier = null)
        {
            List<ThingDef> specializedPool = BuildSpecializedPool(def =>
                def?.tradeability != Tradeability.None &&
                IsDropPodItem(def) &&
                HasAnyMaterialCategory(def) &&
                IsSafeMaterial(def) &&
                def.BaseMarketValue > 0f &&
                IsMaterialLike(def));

            specializedPool = specializedPool
                .Where(IsSafeMaterial)
                .Concat(Defs("Milira_SunLightFuel", "Milira_SolarCrystal", "Milira_SunPlateSteel")
                    .Where(IsDropPodItem))
                .Distinct()
                .ToList();

            return GenerateMaterialThingsByBudget(specializedPool.Any()
                ? specializedPool
                : SafeFallbackMaterials(), budget, tier, PackTypeValueMultiplier("materials"));
        }

        /// <summary>
        /// Broadest pool of any generator: any tradeable, valued drop-pod def that IsBadAllItemRoll
        /// does not exclude. If nothing qualifies, it produces a materials crate with the same
        /// budget and tier.
        /// </summary>
        private static List<Thing> GenerateAllItems(int budget, CrateTier tier = null)
        {
            List<ThingDef> pool = BuildSpecializedPool(def =>
                def != null &&
                def.tradeability != Tradeability.None &&
                IsDropPodItem(def) &&
                def.BaseMarketValue > 0f &&
                !IsBadAllItemRoll(def));

            if (!pool.Any())
                return GenerateMaterials(budget, tier);

            return GenerateGroupedAllItemsPack(pool, budget, tier, PackTypeValueMultiplier("allItems"));
        }

        private static List<Thing> GenerateMedical(int budget, CrateTier tier)
        {
            // Named advanced items added on top of the predicate pool. They must still pass
            // IsDropPodItem.
            List<ThingDef> explicitAdvancedMedical = Defs(
                "MechSerumHealer",
                "MechSerumResurrector",
                "BionicArm",
                "BionicLeg",
                "BionicEye",
                "BionicEar",
                "BionicSpine",
                "ArchotechArm",
                "ArchotechLeg",
                "ArchotechEye",
                "ArchotechSpine",
                "Painstopper",
                "Joywire",
                "PsychicSensitizer",
                "PsychicReader");

            List<ThingDef> pool = BuildSpecializedPool(def =>
                    IsDropPodItem(def) &&
                    def.BaseMarketValue > 0f &&
                    !IsBasicMaterial(def) &&
                    !IsSpecialOrQuestItem(def) &&
                    !def.IsWeapon &&
                    !def.IsApparel &&
                    (IsMedicineOrDrug(def) || IsImplantOrBodyPart(def)))
                .Concat(explicitAdvancedMedical.Where(IsDropPodItem))
                .Distinct()
                .ToList();

            // The second pass lets the named entries stay even when they are neither medicine nor
            // implant. It still strips basic materials and special or quest items from them, but
            // does not recheck weapon or apparel.
            pool = pool.Where(def =>
                    !IsBasicMaterial(def) &&
                    !IsSpecialOrQuestItem(def) &&
                    (IsMedicineOrDrug(def) || IsImplantOrBodyPart(def) || explicitAdvancedMedical.Contains(def)))
                .ToList();

            pool = ApplyTierItemFilter(pool, tier, false);

            // If tier filtering empties the pool, SafeFallbackMedical supplies the defs instead.
            return GenerateMedicalPack(pool.Any() ? pool : SafeFallbackMedical(), budget, tier, PackTypeValueMultiplier("medical"));
        }

        /// <summary>
        /// The pack multiplier is applied with a floor of 80. A showpiece's value, jittered by
        /// 0.92–1.12, is deducted first. With a budget of 1000 and a showpiece worth 900 at jitter
        /// 1.0, 100 is left, which is at least 80, so grouped fill still runs. A 1200 showpiece
        /// leaves 0 and the crate holds it alone.
        /// </summary>
        private static List<Thing> GenerateMedicalPack(List<ThingDef> pool, int budget, CrateTier tier, float packMultiplier)
        {
            List<Thing> items = new List<Thing>();
            int scaledBudget = Mathf.Max(80, Mathf.RoundToInt(budget * packMultiplier));

            Thing showpiece = TryGenerateMedicalShowpiece(tier);
            if (showpiece != null)
            {
                items.Add(showpiece);
                scaledBudget = Mathf.Max(0, scaledBudget - Mathf.RoundToInt(showpiece.MarketValue * Rand.Range(0.92f, 1.12f)));
            }

            // Without a showpiece the fill always runs, even on a small budget, so the crate is
            // never empty when the pool has defs.
            if (scaledBudget >= 80 || !items.Any())
                items.AddRange(GenerateGroupedMedicalThingsByBudget(pool, scaledBudget, tier));

            return items;
        }

        /// <summary>
        /// Fills a value window of ±10% around the budget. Each pass adds one stack, so maxTypes
        /// caps entries rather than distinct defs, and the same def may appear in several stacks.
        /// The cap also bounds the loop if a unit value rounds to nothing.
        /// </summary>
        private static List<Thing> GenerateGroupedMedicalThingsByBudget(
            List<ThingDef> pool,
            int budget,
            CrateTier tier)
        {
            List<Thing> things = new List<Thing>();

            if (pool.NullOrEmpty())
                return things;

            int targetBudget = Mathf.Max(50, Mathf.RoundToInt(budget));
            int targetMin = Mathf.RoundToInt(targetBudget * 0.90f);
            int targetMax = Mathf.RoundToInt(targetBudget * 1.10f);
            int used = 0;
            // Stack-entry caps by tier: 14, 11, 9 and 7, with any unlisted tier using 7.
            int maxTypes = tier == CrateTierUtility.Legendary ? 14 : tier == CrateTierUtility.Premium ? 11 : tier == CrateTierUtility.Standard ? 9 : 7;

            while (used < targetMin && things.Count < maxTypes)
            {
                // Kept at least 1 so the divisions below never see zero after overshooting
                // targetMax.
                int remainingMax = Mathf.Max(1, targetMax - used);
                // A def qualifies if one unit fits within 115% of the remaining room, or if it
                // stacks and can be bought in small counts.
                List<ThingDef> affordable = pool
                    .Where(def => BudgetMarketValue(def, PackValueProfile.Neutral) <= remainingMax * 1.15f || def.stackLimit > 1)
                    .ToList();
                // When nothing fits, the whole pool is used, so a single expensive unit can push
                // the total past targetMax.
                if (!affordable.Any())
                    affordable = pool;

                // Two-stage pick: first a group weighted by tier, then an item inside that group.
                // Rare groups therefore depend on the tier table, not on how many defs they
                // contain.
                string key = affordable.GroupBy(MedicalGroupKey)
                    .RandomElementByWeight(grouping => MedicalGroupWeight(grouping.Key, tier)).Key;
                ThingDef def = affordable.Where(item => MedicalGroupKey(item) == key)
                    .RandomElementByWeight(item => Mathf.Max(0.1f, MedicalItemWeight(item, tier)));
                Thing thing = MakeRewardThing(def);
                float unitValue = BudgetMarketValue(def, PackValueProfile.Neutral);
                // With a target of 1000 (min 900, max 1100) and a unit value of 30,
                // affordableCount is floor(1100/30)=36. countNeeded is ceil(900/30)=30, and the
                // count is a random 1–30 capped by min(SoftStackLimit, 36). A unit worth 2000
                // still gets count 1.
                int affordableCount = Mathf.Max(1, Mathf.FloorToInt(remainingMax / Mathf.Max(unitValue, 1f)));
                int countNeeded = Mathf.CeilToInt(Mathf.Max(1, targetMin - used) / Mathf.Max(unitValue, 1f));
                int count = Mathf.Clamp(Rand.RangeInclusive(1, countNeeded), 1, Mathf.Min(SoftStackLimit(def), affordableCount));

                thing.stackCount = count;
                things.Add(thing);
                // Rounded per stack, and the loop stops once this reaches targetMin.
                used += Mathf.RoundToInt(unitValue * count);
            }

            return things;
        }

        /// <summary>
        /// Checks run in order and the first match wins, so archotech outranks ultra, mechtech and
        /// bionic, and a def that is both drug and medicine counts as a drug. Null gives the
        /// generic "medical" key.
        /// </summary>
        private static string MedicalGroupKey(ThingDef def)
        {
            if (def == null)
                return "medical";
            if (HasAnyCategory(def, "BodyPartsArchotech") || ContainsAny(def.defName, "Archotech", "Archo"))
                return "archotech";
            if (HasAnyCategory(def, "BodyPartsUltra"))
                return "ultra";
            if (HasAnyCategory(def, "BodyPartsMechtech"))
                return "mechtech";
            if (HasAnyCategory(def, "BodyPartsBionic") || ContainsAny(def.defName, "Bionic"))
                return "bionic";
            if (HasAnyCategory(def, "BodyPartsProsthetic") || ContainsAny(def.defName, "Prosthetic"))
                return "prosthetic";
            if (HasAnyCategory(def, "BodyPartsSimple"))
                return "simpleBodyPart";
            if (HasAnyCategory(def, "BodyPartsNatural"))
                return "naturalBodyPart";
            if (def.IsDrug || HasAnyCategory(def, "Drugs"))
                return "drug";
            if (def.IsMedicine || HasAnyCategory(def, "Medicine"))
                return "medicine";
            if (IsImplantOrBodyPart(def))
                return "implant";

            return "medical";
        }

        /// <summary>
        /// Separate tables per tier, with any tier not matched above using the last one. Keys
        /// absent from a table take its default, so prosthetic in Legendary weighs 0.8. In the last
        /// table, a choice between only medicine (3.5) and bionic (0.75) picks medicine about 82%
        /// of the time.
        /// </summary>
        private static float MedicalGroupWeight(string key, CrateTier tier)
        {
            if (tier == CrateTierUtility.Legendary)
            {
                switch (key)
                {
                    case "archotech": return 5.5f;
                    case "ultra": return 4.5f;
                    case "mechtech": return 3.4f;
                    case "bionic": return 3f;
                    case "medicine": return 2.2f;
                    case "implant": return 1.8f;
                    case "drug": return 0.9f;
                    default: return 0.8f;
                }
            }

            if (tier == CrateTierUtility.Premium)
            {
                switch (key)
                {
                    case "archotech": return 2.4f;
                    case "ultra": return 3f;
                    case "mechtech": return 2.8f;
                    case "bionic": return 4f;
                    case "prosthetic": return 1.4f;
                    case "medicine": return 2.6f;
                    case "implant": return 1.7f;
                    case "drug": return 1.1f;
                    default: return 0.9f;
                }
            }

            if (tier == CrateTierUtility.Standard)
            {
                switch (key)
                {
                    case "archotech": return 0.45f;
                    case "ultra": return 0.8f;
                    case "mechtech": return 1.2f;
                    case "bionic": return 2.1f;
                    case "prosthetic": return 2.4f;
                    case "simpleBodyPart": return 1.7f;
                    case "medicine": return 3.2f;
                    case "drug": return 1.4f;
                    default: return 1.1f;
                }
            }

            switch (key)
            {
                case "archotech": return 0.08f;
                case "ultra": return 0.15f;
                case "mechtech": return 0.35f;
                case "bionic": return 0.75f;
                case "prosthetic": return 1.8f;
                case "simpleBodyPart": return 2.2f;
                case "naturalBodyPart": return 1.2f;
                case "medicine": return 3.5f;
                case "drug": return 1.6f;
                default: return 1f;
            }
        }

        /// <summary>
        /// Starts from PackItemWeight and, only for the medicine group in the top two tiers, favors
        /// pricier medicine. On Legendary a value of 100 scales by about 2.29 and a value of 10 by
        /// about 1.51.
        /// </summary>
        private static float MedicalItemWeight(ThingDef def, CrateTier tier)
        {
            float weight = PackItemWeight(def, tier, PackValueProfile.Neutral);
            if (MedicalGroupKey(def) == "medicine")
                weight *= tier == CrateTierUtility.Legendary
                    ? Mathf.Pow(Mathf.Max(def.BaseMarketValue, 1f), 0.18f)
                    : tier == CrateTierUtility.Premium
                        ? Mathf.Pow(Mathf.Max(def.BaseMarketValue, 1f), 0.10f)
                        : 1f;
            return weight;
        }

        /// <summary>
        /// Showpiece chance by tier is 20%, 8%, 3% and 1%. Candidates are the named serums and
        /// archotech parts that pass IsDropPodItem, and the result is null if the roll fails or
        /// none remain.
        /// </summary>
        private static Thing TryGenerateMedicalShowpiece(CrateTier tier)
        {
            float chance = tier == CrateTierUtility.Legendary
                ? 0.20f
                : tier == CrateTierUtility.Premium
                    ? 0.08f
                    : tier == CrateTierUtility.Standard
                        ? 0.03f
                        : 0.01f;

            if (!Rand.Chance(chance))
                return null;

            List<ThingDef> pool = Defs(
                    "MechSerumHealer",
                    "MechSerumResurrector",
                    "ArchotechArm",
                    "ArchotechLeg",
                    "ArchotechEye",
                    "ArchotechSpine")
                .Where(IsDropPodItem)
                .ToList();

            if (!pool.Any())
                return null;

            return MakeRewardThing(pool.RandomElementByWeight(MedicalShowpieceWeight));
        }

        /// <summary>
        /// Serums are twice as likely as each archotech part.
        /// </summary>
        private static float MedicalShowpieceWeight(ThingDef def)
        {
            return def?.defName == "MechSerumHealer" || def?.defName == "MechSerumResurrector"
                ? 2f
                : 1f;
        }

        /// <summary>
        /// Builds the pool from the predicate plus the named list, with the named entries gated by
        /// IsRareRewardDrop. It then removes basic materials and applies the tier filter. An empty
        /// pool falls back to GenerateMaterials with the budget but no tier.
        /// </summary>
        private static List<Thing> GenerateRareGoods(int budget, CrateTier tier)
        {
            List<ThingDef> explicitRare = Defs(
                "Apparel_PsychicShockLance",
                "Apparel_PsychicInsanityLance",
                "Apparel_PsychicAnimalPulser",
                "Apparel_PsychicSoothePulser",
                "MechSerumHealer",
                "MechSerumResurrector",
                "AIPersonaCore",
                "TechprofSubpersonaCore",
                "PsylinkNeuroformer",
                "Mechlink",
                "BroadshieldCore",
                "GauranlenSeed",
                "ArchiteCapsule",
                "SignalChip",
                "PowerfocusChip",
                "NanostructuringChip",
                "DeathrestCapacitySerum",
                "PoluxSeed",
                "ArcheanSeed",
                "VanometricPowerCell",
                "InfiniteChemreactor",
                "PsychicEmanator",
                "UnstablePowerCell",
                "VoidBattery",
                "VFE_SmallVanometricPowerCell",
                "VFE_LargeVanometricPowerCell",
                "VPE_ArchotechViolenceGenerator",
                "OrbitalTargeterBombardment",
                "OrbitalTargeterPowerBeam",
                "OrbitalTargeterMechCluster",
                "TornadoGenerator",
                "Apparel_ShardPsychicShockLance",
                "Apparel_ShardPsychicInsanityLance",
                "Apparel_CerebrexNode",
                "Neurotrainer",
                "PsychicReader",
                "PsychicSensitizer",
                "PsychicHarmonizer",
                "RevenantSpine",
                "Shard",
                "VoidSculpture",
                "Gravcore",
                "ShuttleEngine",
                "ArchotechEye",
                "ArchotechArm",
                "ArchotechLeg",
                "Shell_AntigrainWarhead",
                "Milira_FurnaceCoreModel",
                "Milira_StarshipBattery",
                "Milira_Feather_gold",
                "Milira_GargantuaCore",
                "Milira_PsionicCore",
                "Milira_DarkMatter");

            List<ThingDef> pool = BuildSpecializedPool(IsRareQuestRewardGood)
                .Concat(explicitRare.Where(IsRareRewardDrop))
                .Distinct()
                .ToList();

            pool = pool
                .Where(def => IsRareQuestRewardGood(def) || explicitRare.Contains(def))
                .Where(def => !IsBasicMaterial(def))
                .ToList();

            pool = ApplyTierItemFilter(pool, tier, false);

            if (!pool.Any())
                return GenerateMaterials(budget);

            return GenerateGroupedRareGoodsPack(pool, budget, tier, PackTypeValueMultiplier("rareGoods"));
        }

        /// <summary>
        /// Uses the same fill algorithm as the medical pack with different settings. The pack
        /// multiplier is applied here, units are priced with the Good profile, and a def fits
        /// within 120% of the remaining room. Entry caps are 10, 8, 6 or 4 by tier.
        /// </summary>
        private static List<Thing> GenerateGroupedRareGoodsPack(
            List<ThingDef> pool,
            int budget,
            CrateTier tier,
            float packMultiplier)
        {
            List<Thing> things = new List<Thing>();

            if (pool.NullOrEmpty())
                return things;

            // A budget of 2000 with multiplier 1.2 gives a target of 2400, filled until at least
            // 2160 with a soft ceiling of 2640.
            int targetBudget = Mathf.Max(50, Mathf.RoundToInt(budget * packMultiplier));
            int targetMin = Mathf.RoundToInt(targetBudget * 0.90f);
            int targetMax = Mathf.RoundToInt(targetBudget * 1.10f);
            int used = 0;
            int maxTypes = tier == CrateTierUtility.Legendary ? 10 : tier == CrateTierUtility.Premium ? 8 : tier == CrateTierUtility.Standard ? 6 : 4;

            while (used < targetMin && things.Count < maxTypes)
            {
                int remainingMax = Mathf.Max(1, targetMax - used);
                List<ThingDef> affordable = pool
                    .Where(def => BudgetMarketValue(def, PackValueProfile.Good) <= remainingMax * 1.2f || def.stackLimit > 1)
                    .ToList();
                if (!affordable.Any())
                    affordable = pool;

                // The group is chosen by tier weight before the item, mirroring the medical loop
                // but with RareGoodsGroupKey and RareGoodsGroupWeight.
                string key = affordable.GroupBy(RareGoodsGroupKey)
                    .RandomElementByWeight(grouping => RareGoodsGroupWeight(grouping.Key, tier)).Key;
                ThingDef def = affordable.Where(item => RareGoodsGroupKey(item) == key)
                    .RandomElementByWeight(item => Mathf.Max(0.1f, RareGoodsItemWeight(item, tier)));
                Thing thing = MakeRewardThing(def);
                float unitValue = BudgetMarketValue(def, PackValueProfile.Good);
                int affordableCount = Mathf.Max(1, Mathf.FloorToInt(remainingMax / Mathf.Max(unitValue, 1f)));
                int countNeeded = Mathf.CeilToInt(Mathf.Max(1, targetMin - used) / Mathf.Max(unitValue, 1f));
                int count = Mathf.Clamp(Rand.RangeInclusive(1, countNeeded), 1, Mathf.Min(SoftStackLimit(def), affordableCount));

                thing.stackCount = count;
                things.Add(thing);
                used += Mathf.RoundToInt(unitValue * count);
            }

            return things;
        }
    }
}
