/*
 * Stores and saves every setting for the black market, including the reward category list. On load
 * and on each access, that list is repaired against the built-in defaults. The repair adds missing
 * categories, moves an old "artifacts" weight into "rareGoods", refreshes label keys, normalizes
 * weights and multipliers, drops unknown ids and sorts everything into default order. Loading also
 * clamps the two multipliers to their slider ranges and drops recruit race names that no longer
 * resolve to a selectable race.
 */
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace BlackMarketCrates
{
    public class BlackMarketCratesSettings : ModSettings
    {
        public float priceMultiplier = 1f;
        public float dangerChanceMultiplier = 1f;
        public bool showDevOptions;
        public bool freeDevMode;
        public bool allowModItems = true;
        public bool enablePirateTraceRaids = true;
        public bool enableStolenGoodsRetaliation = true;
        public BlackMarketDropMode dropMode = BlackMarketDropMode.RandomMap;
        public List<string> selectedRecruitRaceDefNames = new List<string>();
        /// <summary>
        /// Starts from fresh default entries, so a new install has every category even before any
        /// load.
        /// </summary>
        public List<RewardWeightSetting> rewardWeights = RewardWeightSetting.Defaults();

        /// <summary>
        /// Repairs the list on every read, so callers always see the full, sorted and normalized
        /// set.
        /// </summary>
        public List<RewardWeightSetting> RewardWeights
        {
            get
            {
                EnsureRewardWeights();
                return rewardWeights;
            }
        }

        public override void ExposeData()
        {
            Scribe_Values.Look(ref priceMultiplier, "priceMultiplier", 1f);
            Scribe_Values.Look(ref dangerChanceMultiplier, "dangerChanceMultiplier", 1f);
            Scribe_Values.Look(ref showDevOptions, "showDevOptions");
            Scribe_Values.Look(ref freeDevMode, "freeDevMode");
            Scribe_Values.Look(ref allowModItems, "allowModItems", true);
            Scribe_Values.Look(ref enablePirateTraceRaids, "enablePirateTraceRaids", true);
            // The fallback is enablePirateTraceRaids, loaded just above, so a save without this
            // key takes the trace-raid setting's value.
            Scribe_Values.Look(ref enableStolenGoodsRetaliation, "enableStolenGoodsRetaliation", enablePirateTraceRaids);
            Scribe_Values.Look(ref dropMode, "dropMode", BlackMarketDropMode.RandomMap);
            Scribe_Collections.Look(ref selectedRecruitRaceDefNames, "selectedRecruitRaceDefNames", LookMode.Value);
            Scribe_Collections.Look(ref rewardWeights, "rewardWeights", LookMode.Deep);

            // A saved empty or missing list can load as null, so it is replaced before the
            // RemoveAll below uses it.
            if (Scribe.mode == LoadSaveMode.PostLoadInit && selectedRecruitRaceDefNames == null)
            {
                selectedRecruitRaceDefNames = new List<string>();
            }

            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                // Clamped to the same ranges as the settings sliders, so values edited by hand in
                // the file can't go out of range.
                priceMultiplier = UnityEngine.Mathf.Clamp(priceMultiplier, 0.25f, 5f);
                dangerChanceMultiplier = UnityEngine.Mathf.Clamp(dangerChanceMultiplier, 0f, 5f);
                // GetNamedSilentFail gives null, without logging an error, for def names that no
                // longer exist.
                selectedRecruitRaceDefNames.RemoveAll(defName => !RecruitRaceUtility.IsSelectableRace(DefDatabase<ThingDef>.GetNamedSilentFail(defName)));
                EnsureRewardWeights();
            }
        }

        public float WeightFor(string id)
        {
            EnsureRewardWeights();
            // An unknown id gives a weight of 0.
            return rewardWeights.FirstOrDefault(weight => weight.id == id)?.weight ?? 0f;
        }

        public float ValueMultiplierFor(string id)
        {
            EnsureRewardWeights();
            // An unknown id gives a multiplier of 1; a found one is still normalized.
            return RewardWeightSetting.NormalizeMultiplier(rewardWeights.FirstOrDefault(weight => weight.id == id)?.valueMultiplier ?? 1f);
        }

        /// <summary>
        /// Selects every given race, but only when nothing is selected yet and the list of races is
        /// not empty.
        /// </summary>
        public void EnsureRecruitRaceDefaults(List<ThingDef> races)
        {
            if (selectedRecruitRaceDefNames == null)
            {
                selectedRecruitRaceDefNames = new List<string>();
            }

            if (selectedRecruitRaceDefNames.Count > 0 || races.NullOrEmpty())
            {
                return;
            }

            selectedRecruitRaceDefNames.AddRange(races.Select(race => race.defName));
        }

        public void ResetToDefaults()
        {
            priceMultiplier = 1f;
            dangerChanceMultiplier = 1f;
            showDevOptions = false;
            freeDevMode = false;
            allowModItems = true;
            enablePirateTraceRaids = true;
            enableStolenGoodsRetaliation = true;
            dropMode = BlackMarketDropMode.RandomMap;
            // Selects every currently selectable race, instead of leaving the list empty.
            selectedRecruitRaceDefNames = RecruitRaceUtility.AllSelectableRaces()
                .Select(race => race.defName)
                .ToList();
            rewardWeights = RewardWeightSetting.Defaults();
            EnsureRewardWeights();
        }

        /// <summary>
        /// Brings the list in line with Defaults(). Any missing default is added as a fresh
        /// instance. Existing entries get the current label key, a normalized weight, and a
        /// multiplier where the -1 sentinel or any value at or below 0 is replaced by that
        /// category's default. Unknown ids, including null, are then removed and the rest are
        /// sorted by default order.
        /// </summary>
        private void EnsureRewardWeights()
        {
            if (rewardWeights == null)
            {
                rewardWeights = new List<RewardWeightSetting>();
            }

            // Looked up before the loop because the RemoveAll at the end deletes this entry, as
            // "artifacts" is not a known id.
            RewardWeightSetting legacyRareWeight = rewardWeights.FirstOrDefault(weight => weight.id == "artifacts");
            foreach (RewardWeightSetting defaultWeight in RewardWeightSetting.Defaults())
            {
                RewardWeightSetting existing = rewardWeights.FirstOrDefault(weight => weight.id == defaultWeight.id);
                if (existing == null)
                {
                    // The old weight moves over only when "rareGoods" is missing; an "artifacts"
                    // weight of 3.14 becomes 3.1.
                    if (defaultWeight.id == "rareGoods" && legacyRareWeight != null)
                    {
                        defaultWeight.weight = RewardWeightSetting.Normalize(legacyRareWeight.weight);
                    }

                    rewardWeights.Add(defaultWeight);
                    continue;
                }

                existing.labelKey = defaultWeight.labelKey;
                existing.weight = RewardWeightSetting.Normalize(existing.weight);
                existing.valueMultiplier = RewardWeightSetting.NormalizeMultiplier(
                    existing.valueMultiplier <= 0f ? defaultWeight.valueMultiplier : existing.valueMultiplier);
            }

            rewardWeights.RemoveAll(weight => !RewardWeightSetting.KnownIds.Contains(weight.id));
            rewardWeights.Sort((a, b) => RewardWeightSetting.SortOrder(a.id).CompareTo(RewardWeightSetting.SortOrder(b.id)));
        }
    }
}
