/*
 * Builds crate contents for anomaly, equipment, mixed-jackpot and recruit crates. The anomaly path
 * merges a fixed list of defs with defs found by scanning names and labels, then filters the
 * result, weights it per tier and caps rare specials. The equipment path fills a value window
 * stack by stack, picking a category group first and then an item within it. Mixed jackpots pick
 * three to five weighted groups and split the budget among them. Recruits are generated as several
 * boosted candidates; one is chosen by value closeness and shooting bias, the rest are discarded,
 * and the chosen pawn is sedated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using UnityEngine;

namespace BlackMarketCrates
{
    public static partial class CrateRewardGenerator
    {
        /// <summary>
        /// Scales the base weight from PackItemWeight by a per-def factor, some of which depend on
        /// tier. For example, a Shard with base weight 1.0 becomes 3.6 in a Cheap crate and 2.4 in
        /// a Premium or Legendary one. A null def returns the base weight unchanged and skips the
        /// floor; any other def is floored at 0.02 so it can still be drawn.
        /// </summary>
        private static float AnomalyItemWeight(ThingDef def, CrateTier tier, PackValueProfile profile)
        {
            float weight = PackItemWeight(def, tier, profile);
            if (def == null)
            {
                return weight;
            }

            if (def.defName == "RA_BlackberryWine")
            {
                weight *= 0.65f;
            }
            else if (def.defName == "RA_SweetCandy")
            {
                weight *= 0.75f;
            }
            else if (def.defName == "GoldenCube")
            {
                weight *= 0.35f;
            }
            else if (def.defName == "RevenantSpine")
            {
                weight *= 0.55f;
            }
            else if (def.defName == "Shard")
            {
                weight *= tier == CrateTierUtility.Cheap ? 3.6f : tier == CrateTierUtility.Standard ? 3.0f : 2.4f;
            }
            else if (def.defName == "Bioferrite")
            {
                weight *= tier == CrateTierUtility.Legendary ? 2.2f : 3.4f;
            }
            else if (def.defName == "Apparel_ShardPsychicShockLance" ||
                     def.defName == "Apparel_ShardPsychicInsanityLance" ||
                     def.defName == "Apparel_BiomutationLance" ||
                     def.defName == "ShardAnimalPulser" ||
                     def.defName == "BiomutationPulser")
            {
                // Lances and pulsers are strongly damped. They are rarer outside Legendary crates,
                // where their factor is 0.22 instead of 0.12.
                weight *= tier == CrateTierUtility.Legendary ? 0.22f : 0.12f;
            }
            else if (def.defName == "GhoulResurrectionSerum")
            {
                weight *= 1.8f;
            }
            else if (def.defName == "MonolithFragment")
            {
                weight *= tier == CrateTierUtility.Legendary ? 0.70f : 0.18f;
            }
            else if (def.defName == "UnnaturalCorpse")
            {
                weight *= 1.8f;
            }

            return Mathf.Max(0.02f, weight);
        }

        /// <summary>
        /// The fixed names are concatenated with every def that IsDynamicAnomalyThing accepts. The
        /// combined list then has to pass IsAnomalyThing and the exclusion list, so a scanned def
        /// survives only if it also matches IsAnomalyThing's narrower set of name fragments or is
        /// special cargo. Distinct removes defs that appear in both sources.
        /// </summary>
        private static List<ThingDef> BuildAnomalyItemPool()
        {
            List<ThingDef> vanillaAnomaly = Defs(
                "Shard",
                "Bioferrite",
                "Shell_Deadlife",
                "GhoulResurrectionSerum",
                "VoidsightSerum",
                "MetalbloodSerum",
                "JuggernautSerum",
                "MindNumbSerum",
                "MonolithFragment",
                "Apparel_ShardPsychicShockLance",
                "Apparel_ShardPsychicInsanityLance",
                "Apparel_BiomutationLance",
                "ShardAnimalPulser",
                "BiomutationPulser",
                "GoldenCube",
                "RevenantSpine",
                "RA_BlackberryWine");
            List<ThingDef> dynamicAnomaly = DefDatabase<ThingDef>.AllDefsListForReading
                .Where(IsDynamicAnomalyThing)
                .ToList();
            return vanillaAnomaly
                .Concat(dynamicAnomaly)
                .Where(IsAnomalyThing)
                .Where(def => !IsExcludedAnomalyThing(def))
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Enforces one shared limit across all limited specials, not a separate limit per def.
        /// With maxSpecialCount 2, a GoldenCube stack of 3 is cut to 2, and any later RevenantSpine
        /// is destroyed. Null entries are dropped from the result.
        /// </summary>
        private static List<Thing> CapAnomalySpecialItems(List<Thing> things, int maxSpecialCount)
        {
            int specialCount = 0;
            List<Thing> capped = new List<Thing>();
            foreach (Thing thing in things)
            {
                if (thing == null)
                {
                    continue;
                }

                if (IsLimitedAnomalySpecial(thing.def))
                {
                    int allowed = Mathf.Max(0, maxSpecialCount - specialCount);
                    if (allowed <= 0)
                    {
                        // Surplus specials are destroyed with Vanish rather than just left out of
                        // the list, so no leftover Thing remains.
                        thing.Destroy(DestroyMode.Vanish);
                        continue;
                    }
                    if (thing.stackCount > allowed)
                    {
                        thing.stackCount = allowed;
                    }
                    specialCount += thing.stackCount;
                }
                capped.Add(thing);
            }

            // If nothing survives, a Cheap-tier junk pack is returned so the crate is never empty.
            return capped.Any() ? capped : GenerateJunk(CrateTierUtility.Cheap);
        }

        /// <summary>
        /// Special cargo is accepted even when IsDropPodItem rejects it. Every other def must pass
        /// IsDropPodItem and contain one of the listed fragments in its defName.
        /// </summary>
        private static bool IsAnomalyThing(ThingDef def)
        {
            if (def == null)
            {
                return false;
            }
            if (IsSpecialAnomalyCargo(def))
            {
                return true;
            }
            if (!IsDropPodItem(def))
            {
                return false;
            }

            return ContainsAny(def.defName ?? string.Empty, new[]
            {
                "GoldenCube",
                "RevenantSpine",
                "UnnaturalCorpse",
                "Serum",
                "Shard",
                "Bioferrite",
                "Deadlife",
                "Biomutation"
            });
        }

        /// <summary>
        /// A null def counts as excluded, so the pool filter drops it.
        /// </summary>
        private static bool IsExcludedAnomalyThing(ThingDef def)
        {
            if (def == null)
            {
                return true;
            }

            return def.defName == "MechSerumHealer" ||
                   def.defName == "MechSerumResurrector" ||
                   def.defName == "DeathrestCapacitySerum" ||
                   def.defName == "RA_DustyWatch" ||
                   def.defName == "RA_SweetCandy" ||
                   def.defName == "GrayFleshSample" ||
                   def.defName == "FleshmassNeuralLump" ||
                   def.defName == "RevenantFleshChunk";
        }

        /// <summary>
        /// This is the broad discovery scan. It matches fragments in either the defName or the
        /// lowercase-listed label, and a null name or label is treated as an empty string.
        /// </summary>
        private static bool IsDynamicAnomalyThing(ThingDef def)
        {
            if (def == null)
            {
                return false;
            }
            if (IsSpecialAnomalyCargo(def))
            {
                return true;
            }
            if (!IsDropPodItem(def))
            {
                return false;
            }

            string defName = def.defName ?? string.Empty;
            string label = def.label ?? string.Empty;
            return ContainsAny(defName, new[]
            {
                "Anomaly",
                "Void",
                "Dark",
                "Shard",
                "Serum",
                "Bioferrite",
                "Deadlife",
                "Biomutation",
                "Revenant",
                "Unnatural",
                "Nociosphere"
            }) || ContainsAny(label, new[]
            {
                "anomaly",
                "void",
                "dark",
                "shard",
                "serum",
                "bioferrite",
                "deadlife",
                "biomutation",
                "revenant",
                "unnatural"
            });
        }

        private static bool IsSpecialAnomalyCargo(ThingDef def)
        {
            if (def == null)
            {
                return false;
            }

            return def.defName == "GoldenCube" ||
                   def.defName == "RevenantSpine" ||
                   def.defName == "UnnaturalCorpse" ||
                   def.defName == "RA_BlackberryWine";
        }

        /// <summary>
        /// Matches by substring through ContainsAny, so any defName that contains one of these
        /// names also counts toward the cap in CapAnomalySpecialItems.
        /// </summary>
        private static bool IsLimitedAnomalySpecial(ThingDef def)
        {
            return def != null && ContainsAny(def.defName, new[]
            {
                "GoldenCube",
                "RevenantSpine",
                "RA_BlackberryWine"
            });
        }

        private static List<Thing> GenerateEquipment(int budget, CrateTier tier)
        {
            // Stuff-made items and items with no cost list are allowed at any price. Other crafted
            // items must be worth less than the whole budget, and every candidate must be worth
            // more than 50 and be tradeable.
            List<ThingDef> pool = BuildSpecializedPool(def => IsDropPodItem(def) &&
                (def.IsWeapon || def.IsApparel) &&
                !IsRareGood(def) &&
                !IsSpecialOrQuestItem(def) &&
                def.tradeability != Tradeability.None &&
                def.BaseMarketValue > 50f &&
                (def.MadeFromStuff || def.costList.NullOrEmpty() || def.BaseMarketValue < budget))
                .Where(def => (def.IsWeapon || def.IsApparel) && !IsRareGood(def) && !IsSpecialOrQuestItem(def))
                .ToList();

            List<Thing> equipmentThings = GenerateGroupedEquipmentPack(
                pool,
                budget,
                tier,
                PackTypeValueMultiplier("equipment"));
            // Every generated item that has a quality comp gets its quality replaced with a
            // tier-rolled one, whatever quality MakeRewardThing gave it.
            foreach (Thing t in equipmentThings)
            {
                CompQuality quality = t.TryGetComp<CompQuality>();
                quality?.SetQuality(GenerateTierQuality(tier), ArtGenerationContext.Outsider);
            }
            return equipmentThings;
        }

        /// <summary>
        /// Adds stacks until the value reaches 90% of the target or the stack count hits the tier
        /// cap. Each pass adds one entry, so the loop always ends. The cap counts stacks, not
        /// distinct defs. For example, a budget of 1000 with multiplier 1 gives a target of 1000, a
        /// minimum of 900 and a maximum of 1100.
        /// </summary>
        private static List<Thing> GenerateGroupedEquipmentPack(List<ThingDef> pool, int budget, CrateTier tier, float packMultiplier)
        {
            List<Thing> result = new List<Thing>();
            if (pool.NullOrEmpty())
            {
                return result;
            }

            int targetValue = Mathf.Max(80, Mathf.RoundToInt(budget * packMultiplier));
            int minimumValue = Mathf.RoundToInt(targetValue * 0.90f);
            int maximumValue = Mathf.RoundToInt(targetValue * 1.10f);
            int currentValue = 0;
            int maxDifferentTypes = tier == CrateTierUtility.Legendary ? 10 :
                tier == CrateTierUtility.Premium ? 8 :
                tier == CrateTierUtility.Standard ? 6 : 4;

            while (currentValue < minimumValue && result.Count < maxDifferentTypes)
            {
                // Candidates are limited to items worth up to 120% of the remaining room, plus any
                // stuff-made item. If nothing qualifies, the full pool is used so that a pick is
                // always possible.
                int remainingMax = Mathf.Max(1, maximumValue - currentValue);
                List<ThingDef> affordablePool = pool
                    .Where(def => BudgetMarketValue(def, PackValueProfile.Neutral) <= remainingMax * 1.2f || def.MadeFromStuff)
                    .ToList();
                if (!affordablePool.Any())
                {
                    affordablePool = pool;
                }

                // This is a two-stage pick: a category group is chosen by EquipmentGroupWeight,
                // then an item inside that group is chosen by its pack weight, floored at 0.1.
                ThingDef chosenDef = affordablePool
                    .GroupBy(EquipmentGroupKey)
                    .RandomElementByWeight(grouping => EquipmentGroupWeight(grouping.Key, tier))
                    .RandomElementByWeight(item => Mathf.Max(0.1f, PackItemWeight(item, tier, PackValueProfile.Neutral)));

                Thing thing = MakeRewardThing(chosenDef);
                float unitValue = BudgetMarketValue(chosenDef, PackValueProfile.Neutral);
                // Traced example: with currentValue 600 and unitValue 200, remainingMax is 500.
                // That gives a cap of floor(500/200) = 2 and a need of ceil(300/200) = 2, so the
                // stack is a random 1..2, further limited by SoftStackLimit.
                int maxByValueCap = Mathf.Max(1, Mathf.FloorToInt(remainingMax / Mathf.Max(unitValue, 1f)));
                int neededToMinimum = Mathf.CeilToInt(Mathf.Max(1, minimumValue - currentValue) / Mathf.Max(unitValue, 1f));
                int stackCount = Mathf.Clamp(Rand.RangeInclusive(1, neededToMinimum), 1, Mathf.Min(SoftStackLimit(chosenDef), maxByValueCap));
                thing.stackCount = stackCount;
                result.Add(thing);
                currentValue += Mathf.RoundToInt(unitValue * stackCount);
            }

            return result;
        }

        /// <summary>
        /// Order matters here. Shield belts are checked before the apparel test, so they land in
        /// "shield". Weapons split into melee or ranged by name fragment. Apparel whose name has
        /// both a head fragment and an armour fragment goes to "headgear".
        /// </summary>
        private static string EquipmentGroupKey(ThingDef def)
        {
            if (def == null)
            {
                return "equipment";
            }

            string defName = def.defName ?? string.Empty;
            if (ContainsAny(defName, "ShieldBelt"))
            {
                return "shield";
            }
            if (def.IsWeapon)
            {
                return ContainsAny(defName,
                    "Melee", "Knife", "Sword", "Gladius", "Spear", "Hammer", "Club", "Axe", "Zeushammer", "Monosword", "Persona")
                    ? "meleeWeapon"
                    : "rangedWeapon";
            }
            if (def.IsApparel)
            {
                if (ContainsAny(defName, "Helmet", "Mask", "Hat", "Head"))
                {
                    return "headgear";
                }
                return ContainsAny(defName, "Armor", "Vest", "Recon", "Marine", "Cataphract", "Prestige", "Plate", "Flak")
                    ? "armor"
                    : "apparel";
            }
            return "equipment";
        }

        /// <summary>
        /// Only armour and shields scale with tier. Armour weighs 2.1 × 0.78 ≈ 1.64 in Cheap crates
        /// and 2.1 × 1.2 = 2.52 in Legendary ones, and unknown keys weigh 1.
        /// </summary>
        private static float EquipmentGroupWeight(string key, CrateTier tier)
        {
            float tierMultiplier = tier == CrateTierUtility.Legendary ? 1.2f :
                tier == CrateTierUtility.Premium ? 1.08f :
                tier == CrateTierUtility.Standard ? 0.95f : 0.78f;
            switch (key)
            {
                case "rangedWeapon":
                    return 2.4f;
                case "meleeWeapon":
                    return 1.7f;
                case "armor":
                    return 2.1f * tierMultiplier;
                case "headgear":
                    return 1.4f;
                case "shield":
                    return 1.1f * tierMultiplier;
                case "apparel":
                    return 1.2f;
                default:
                    return 1f;
            }
        }

        private static List<Thing> GenerateRecruit(CrateTier tier)
        {
            float packMultiplier = PackTypeValueMultiplier("recruit");
            Pawn recruit = GenerateRecruitByValue(tier, packMultiplier);
            ApplyBlackMarketAnesthetic(recruit);
            return new List<Thing>() { recruit };
        }

        /// <summary>
        /// If the pawn already has the hediff, it is reused instead of adding a duplicate. Either
        /// way, severity is set to full and the disappear timer is reset to 120000 ticks, so
        /// applying it again extends the sedation.
        /// </summary>
        private static void ApplyBlackMarketAnesthetic(Pawn pawn)
        {
            if (pawn?.health == null)
            {
                return;
            }

            HediffDef anesthetic = DefDatabase<HediffDef>.GetNamedSilentFail("Anesthetic");
            if (anesthetic == null)
            {
                return;
            }

            Hediff existing = pawn.health.hediffSet.GetFirstHediffOfDef(anesthetic);
            Hediff hediff = existing ?? HediffMaker.MakeHediff(anesthetic, pawn);
            hediff.Severity = 1.0f;
            if (existing == null)
            {
                pawn.health.AddHediff(hediff);
            }

            HediffComp_Disappears disappears = hediff.TryGetComp<HediffComp_Disappears>();
            if (disappears != null)
            {
                disappears.ticksToDisappear = 120000;
            }
        }

        /// <summary>
        /// Example: Premium with a normalized multiplier of 2.0 gives 4 + round(0.6) = 5
        /// candidates. The target is 3600 × Lerp(1, 2, 0.35) = 4860. The candidate count is clamped
        /// to 1..8.
        /// </summary>
        private static Pawn GenerateRecruitByValue(CrateTier tier, float packMultiplier)
        {
            float multiplier = RewardWeightSetting.NormalizeMultiplier(packMultiplier);
            int candidateCount = tier == CrateTierUtility.Legendary ? 6 :
                tier == CrateTierUtility.Premium ? 4 :
                tier == CrateTierUtility.Standard ? 3 : 2;
            candidateCount = Mathf.Clamp(candidateCount + Mathf.RoundToInt((multiplier - 1f) * 0.6f), 1, 8);
            float target = RecruitTargetValue(tier) * Mathf.Lerp(1f, multiplier, 0.35f);
            List<Pawn> candidates = new List<Pawn>();
            for (int i = 0; i < candidateCount; i++)
            {
                Pawn candidate = RecruitRaceUtility.GenerateRecruit();
                if (candidate != null)
                {
                    RandomizeRecruitIdeo(candidate);
                    BoostRecruit(candidate, tier, packMultiplier);
                    candidates.Add(candidate);
                }
            }
            // When every candidate came back null, one more pawn is generated and returned without
            // weighting.
            if (!candidates.Any())
            {
                Pawn fallback = RecruitRaceUtility.GenerateRecruit();
                RandomizeRecruitIdeo(fallback);
                BoostRecruit(fallback, tier, packMultiplier);
                return fallback;
            }

            Pawn selected = null;
            // The finally block discards every unchosen candidate, and it also runs if the
            // weighted pick throws. In that case selected is still null, so all candidates are
            // discarded.
            try
            {
                selected = candidates.RandomElementByWeight(candidate => RecruitCandidateWeight(candidate, target, tier, packMultiplier));
                return selected;
            }
            finally
            {
                foreach (Pawn candidate in candidates)
                {
                    if (candidate != selected)
                    {
                        RecruitRaceUtility.DiscardGeneratedPawn(candidate);
                    }
                }
            }
        }

        /// <summary>
        /// These are the per-tier value targets that candidate weighting aims at before the pack
        /// multiplier is applied.
        /// </summary>
        private static float RecruitTargetValue(CrateTier tier)
        {
            return tier == CrateTierUtility.Legendary ? 6200f :
                tier == CrateTierUtility.Premium ? 3600f :
                tier == CrateTierUtility.Standard ? 1900f : 850f;
        }

        /// <summary>
        /// This does nothing unless Ideology is active and the pawn should have an ideo. It pools
        /// ideos from the ideo manager and from every faction, removes duplicates, and assigns one
        /// at random.
        /// </summary>
        private static void RandomizeRecruitIdeo(Pawn pawn)
        {
            if (!ModsConfig.IdeologyActive || pawn?.ideo == null || !pawn.ShouldHaveIdeo)
            {
                return;
            }

            List<Ideo> ideos = new List<Ideo>();
            if (Find.IdeoManager?.IdeosListForReading != null)
            {
                ideos.AddRange(Find.IdeoManager.IdeosListForReading.Where(ideo => ideo != null));
            }
            if (Find.FactionManager?.AllFactionsListForReading != null)
            {
                foreach (Faction faction in Find.FactionManager.AllFactionsListForReading)
                {
                    if (faction?.ideos?.AllIdeos != null)
                    {
                        ideos.AddRange(faction.ideos.AllIdeos.Where(ideo => ideo != null));
                    }
                }
            }
            ideos = ideos.Distinct().ToList();
            if (ideos.NullOrEmpty())
            {
                return;
            }

            TryAssignRecruitIdeo(pawn, ideos.RandomElement());
        }

        private static void TryAssignRecruitIdeo(Pawn pawn, Ideo ideo)
        {
            if (pawn?.ideo == null || ideo == null)
            {
                return;
            }

            // When the reflected field is available, the ideo is written directly, certainty is
            // rolled in 0.55–1, and the recache method is invoked if present. Only when the field
            // is missing does it fall back to SetIdeo, logging a warning on failure.
            if (PawnIdeoField != null)
            {
                PawnIdeoField.SetValue(pawn.ideo, ideo);
                PawnIdeoCertaintyField?.SetValue(pawn.ideo, Rand.Range(0.55f, 1f));
                PawnIdeoRecacheMethod?.Invoke(pawn.ideo, null);
                return;
            }

            try
            {
                pawn.ideo.SetIdeo(ideo);
            }
            catch (Exception ex)
            {
                Log.Warning("[Black Market Crates] Failed to randomize recruit ideology for " + pawn + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Falling short of the target is penalized more than overshooting. A Premium pawn 600
        /// below the target scores 768, while one 600 above scores 600. Cheap and Standard share
        /// the 1.12 factor.
        /// </summary>
        private static float RecruitValueDistance(Pawn pawn, float target, CrateTier tier)
        {
            float value = EstimatePawnValue(pawn);
            float raw = Mathf.Abs(value - target);
            if (value < target)
            {
                raw *= tier == CrateTierUtility.Legendary ? 1.45f : tier == CrateTierUtility.Premium ? 1.28f : 1.12f;
            }
            return raw;
        }

        /// <summary>
        /// Combines closeness to the target with a ratio reward whose exponent grows by tier. Cheap
        /// relies mostly on closeness, while Legendary strongly favours pawns above target.
        /// Example: Premium, target 3600, value 3000, scale factor 1 gives closeness ≈ 0.824 and
        /// ratio ≈ 0.833, so the weight is ≈ 0.80 × 0.806 ≈ 0.645 times the shooting bias. The
        /// result is floored at 0.05.
        /// </summary>
        private static float RecruitCandidateWeight(Pawn pawn, float target, CrateTier tier, float packMultiplier)
        {
            float value = EstimatePawnValue(pawn);
            float safeTarget = Mathf.Max(250f, target);
            float closeness = 1f / (1f + RecruitValueDistance(pawn, safeTarget, tier) / safeTarget);
            // The ratio is clamped to 0.25–2.2 so extreme pawn values cannot dominate the weighted
            // pick.
            float valueRatio = Mathf.Clamp(value / safeTarget, 0.25f, 2.2f);
            float exponent = tier == CrateTierUtility.Legendary ? 1.55f :
                tier == CrateTierUtility.Premium ? 1.18f :
                tier == CrateTierUtility.Standard ? 0.82f : 0.28f;
            exponent *= Mathf.Lerp(0.9f, 1.18f, Mathf.InverseLerp(0.45f, 2.6f, SoftPawnMultiplier(packMultiplier)));
            float shootingBias = ShootingCandidateBias(pawn, tier);
            return Mathf.Max(0.05f, Mathf.Pow(closeness, 1.15f) * Mathf.Pow(valueRatio, exponent) * shootingBias);
        }

        /// <summary>
        /// Groups may repeat, and each selected group gets its own budget share. For example,
        /// Premium with a 3000 budget and the groups materials, equipment, medical, materials has a
        /// total weight of 4.43. Each materials entry then gets about 779, randomized by ±14% and
        /// never below 80.
        /// </summary>
        private static List<Thing> GenerateMixedJackpot(CrateTier tier)
        {
            int budget = Mathf.RoundToInt(GoodBudget(tier) * PackTypeValueMultiplier("mixedJackpot"));
            List<Thing> result = new List<Thing>();
            int groups = tier == CrateTierUtility.Legendary ? 5 :
                tier == CrateTierUtility.Premium ? 4 : 3;
            List<string> selectedGroups = new List<string>();
            for (int i = 0; i < groups; i++)
            {
                selectedGroups.Add(RandomMixedJackpotGroup(tier, selectedGroups));
            }
            float totalBudgetWeight = selectedGroups.Sum(group => MixedJackpotBudgetWeight(group, tier));
            if (totalBudgetWeight <= 0f)
            {
                totalBudgetWeight = selectedGroups.Count;
            }
            foreach (string group in selectedGroups)
            {
                float groupShare = MixedJackpotBudgetWeight(group, tier) / totalBudgetWeight;
                int groupBudget = Mathf.Max(80, Mathf.RoundToInt(budget * groupShare * Rand.Range(0.86f, 1.14f)));
                result.AddRange(GenerateMixedJackpotGroup(group, groupBudget, tier));
            }

            return result;
        }

        /// <summary>
        /// Repeats are damped rather than forbidden. A group already chosen once keeps 42% of its
        /// weight, and one chosen twice or more keeps 16%. Every weight is floored at 0.05.
        /// </summary>
        private static string RandomMixedJackpotGroup(CrateTier tier, List<string> alreadySelected)
        {
            return new List<string> { "materials", "equipment", "medical", "rareGoods", "allItems" }
                .RandomElementByWeight(group =>
                {
                    float weight = MixedJackpotGroupWeight(group, tier);
                    int count = alreadySelected.Count(existing => existing == group);
                    if (count > 0)
                    {
                        weight *= count == 1 ? 0.42f : 0.16f;
                    }
                    return Mathf.Max(0.05f, weight);
                });
        }

        /// <summary>
        /// Medical and rare goods become likelier in higher tiers, while materials, equipment and
        /// all-items weights stay fixed.
        /// </summary>
        private static float MixedJackpotGroupWeight(string group, CrateTier tier)
        {
            float tierMultiplier = tier == CrateTierUtility.Legendary ? 1.25f :
                tier == CrateTierUtility.Premium ? 1.08f :
                tier == CrateTierUtility.Standard ? 0.92f : 0.75f;
            switch (group)
            {
                case "materials":
                    return 4.2f;
                case "equipment":
                    return 3.8f;
                case "allItems":
                    return 2.4f;
                case "medical":
                    return 1.55f * tierMultiplier;
                case "rareGoods":
                    return 1.15f * tierMultiplier;
                default:
                    return 1f;
            }
        }

        private static float MixedJackpotBudgetWeight(string group, CrateTier tier)
        {
            float tierMultiplier = tier == CrateTierUtility.Legendary ? 1.18f :
                tier == CrateTierUtility.Premium ? 1.08f : 1f;
            switch (group)
            {
                case "materials":
                    return 1.15f;
                case "equipment":
                    return 1.05f;
                case "medical":
                    return 1.0f * tierMultiplier;
                case "rareGoods":
                    return 1.15f * tierMultiplier;
                case "allItems":
                    return 0.85f;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Unknown group names fall back to the all-items generator.
        /// </summary>
        private static List<Thing> GenerateMixedJackpotGroup(string group, int budget, CrateTier tier)
        {
            switch (group)
            {
                case "materials":
                    return GenerateMaterials(budget, tier);
                case "equipment":
                    return GenerateEquipment(budget, tier);
                case "medical":
                    return GenerateMedical(budget, tier);
                case "rareGoods":
                    return GenerateRareGoods(budget, tier);
                case "allItems":
                    return GenerateAllItems(budget, tier);
                default:
                    return GenerateAllItems(budget, tier);
            }
        }

        /// <summary>
        /// Example: Legendary with multiplier 1 raises 5 random skills to at least a random value
        /// in 11–14. Each of those skills then has its passion overwritten, so an existing Major
        /// passion can drop to Minor.
        /// </summary>
        private static void BoostRecruit(Pawn pawn, CrateTier tier, float packMultiplier)
        {
            if (pawn?.skills == null)
            {
                return;
            }
            float multiplier = SoftPawnMultiplier(packMultiplier);

            int minimumSkill = tier == CrateTierUtility.Legendary ? 14 :
                tier == CrateTierUtility.Premium ? 10 :
                tier == CrateTierUtility.Standard ? 6 : 2;
            minimumSkill = Mathf.Clamp(minimumSkill + Mathf.RoundToInt((multiplier - 1f) * 3f), 1, 18);
            // Cheap may end up with zero boosted skills. With multiplier 0.5, 1 + RoundToInt(-0.6)
            // = 0, and the lower clamp of 0 allows it. Other tiers always boost at least one
            // skill.
            int skillCount = Mathf.Clamp(
                (tier == CrateTierUtility.Legendary ? 5 :
                    tier == CrateTierUtility.Premium ? 3 :
                    tier == CrateTierUtility.Standard ? 2 : 1) + Mathf.RoundToInt((multiplier - 1f) * 1.2f),
                tier == CrateTierUtility.Cheap ? 0 : 1,
                7);
            float majorPassionChance = tier == CrateTierUtility.Legendary ? 0.56f :
                tier == CrateTierUtility.Premium ? 0.38f :
                tier == CrateTierUtility.Standard ? 0.22f : 0.06f;
            majorPassionChance = Mathf.Clamp(majorPassionChance + (multiplier - 1f) * 0.10f, 0.02f, 0.74f);

            // InRandomOrder with Take picks distinct skills. Skills the pawn lacks a record for
            // are skipped without being replaced.
            foreach (SkillDef skill in DefDatabase<SkillDef>.AllDefsListForReading.InRandomOrder().Take(skillCount))
            {
                SkillRecord record = pawn.skills.GetSkill(skill);
                if (record != null)
                {
                    record.Level = Mathf.Max(record.Level, Rand.RangeInclusive(Mathf.Max(1, minimumSkill - 3), minimumSkill));
                    record.passion = Rand.Chance(majorPassionChance) ? Passion.Major : Passion.Minor;
                }
            }

            BoostShootingSkill(pawn, tier, multiplier, minimumSkill, majorPassionChance);
            ApplyTierTraits(pawn, tier, multiplier);
        }

        /// <summary>
        /// This is a separate chance roll, so shooting can be boosted even when the random skill
        /// pass missed it. Example: Legendary with a minimum of 14 gives a target of 16 and a roll
        /// in 14–17, capped at 20. Passion is raised to at least Minor, and non-Cheap tiers get an
        /// extra roll for Major.
        /// </summary>
        private static void BoostShootingSkill(Pawn pawn, CrateTier tier, float softMultiplier, int minimumSkill, float majorPassionChance)
        {
            SkillRecord shooting = pawn?.skills?.GetSkill(SkillDefOf.Shooting);
            // Pawns whose shooting is totally disabled are left alone.
            if (shooting == null || shooting.TotallyDisabled)
            {
                return;
            }

            float exceptionalChance = (tier == CrateTierUtility.Legendary ? 0.90f :
                tier == CrateTierUtility.Premium ? 0.68f :
                tier == CrateTierUtility.Standard ? 0.36f : 0.12f) + (softMultiplier - 1f) * 0.12f;
            if (!Rand.Chance(Mathf.Clamp01(exceptionalChance)))
            {
                return;
            }

            int shootingSkill = tier == CrateTierUtility.Legendary ? minimumSkill + 2 :
                tier == CrateTierUtility.Premium ? minimumSkill + 1 : minimumSkill;
            shooting.Level = Mathf.Max(
                shooting.Level,
                Rand.RangeInclusive(Mathf.Max(1, shootingSkill - 2), Mathf.Clamp(shootingSkill + 1, 1, 20)));
            if (shooting.passion < Passion.Minor)
            {
                shooting.passion = Passion.Minor;
            }
            if (tier != CrateTierUtility.Cheap && Rand.Chance(majorPassionChance + 0.12f))
            {
                shooting.passion = Passion.Major;
            }
        }

        /// <summary>
        /// Desired traits are 4/3/2/0 by tier, shifted by the multiplier and clamped to 0–5. For
        /// example, Premium with multiplier 2 gives 3 + round(1.1) = 4. Negative and conflicting
        /// traits are removed before trimming and adding.
        /// </summary>
        private static void ApplyTierTraits(Pawn pawn, CrateTier tier, float softMultiplier)
        {
            if (pawn?.story?.traits == null)
            {
                return;
            }

            int desiredTraits = tier == CrateTierUtility.Legendary ? 4 :
                tier == CrateTierUtility.Premium ? 3 :
                tier == CrateTierUtility.Standard ? 2 : 0;
            desiredTraits = Mathf.Clamp(desiredTraits + Mathf.RoundToInt((softMultiplier - 1f) * 1.1f), 0, 5);

            RemoveNegativeTraits(pawn, tier, softMultiplier);
            RemoveConflictingTraits(pawn);
            TrimExcessTraits(pawn, desiredTraits, tier);
            AddBonusTraits(pawn, tier, desiredTraits, softMultiplier);
        }

        /// <summary>
        /// When the pawn has both the negative-degree shooting accuracy trait and Brawler, the one
        /// with the lower GetTraitValue is removed straight from the trait list. On a tie, Brawler
        /// is removed.
        /// </summary>
        private static void RemoveConflictingTraits(Pawn pawn)
        {
            List<Trait> allTraits = pawn?.story?.traits?.allTraits;
            if (allTraits == null)
            {
                return;
            }

            Trait badShooting = allTraits.FirstOrDefault(trait => trait?.def?.defName == "ShootingAccuracy" && trait.Degree == -1);
            Trait brawler = allTraits.FirstOrDefault(trait => trait?.def?.defName == "Brawler");
            if (badShooting != null && brawler != null)
            {
                allTraits.Remove(GetTraitValue(badShooting) >= GetTraitValue(brawler) ? brawler : badShooting);
            }
        }
    }
}
