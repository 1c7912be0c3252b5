/*
 * Scores, trims and tops up a recruit's traits, prices a generated pawn, and builds animal,
 * hostile-creature and explosive rewards for a crate tier. Every trait decision goes through
 * GetTraitValue, which uses a per-trait-and-degree override table when it has an entry and
 * otherwise derives a score from the degree's stat offsets and factors, per-trait biases and name
 * biases. RemoveNegativeTraits, TrimExcessTraits and AddBonusTraits each read and edit the pawn's
 * live trait list, with chances set by the tier and a soft multiplier. EstimatePawnValue adds
 * skill, passion, trait, disabled-work and health terms to a market-value floor. The reward
 * generators fall back to materials, mechs or junk when they cannot produce anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;

namespace BlackMarketCrates
{
    public static partial class CrateRewardGenerator
    {
        /// <summary>
        /// Rolls independently for each trait scoring below zero, with a chance that grows with
        /// tier, with softMultiplier and with how negative the trait is. Example: Premium with
        /// softMultiplier 1.5 gives a base of 0.38 + 0.5 * 0.12 = 0.44, and a trait scoring -11
        /// adds (11 / 22) * 0.14 = 0.07, for a 0.51 removal chance.
        /// </summary>
        private static void RemoveNegativeTraits(Pawn pawn, CrateTier tier, float softMultiplier)
        {
            TraitSet traits = pawn.story.traits;
            // Materialised into a separate list so that removing entries from allTraits inside the
            // loop below does not disturb the enumeration.
            List<Trait> negativeTraits = traits.allTraits
                .Where(trait => GetTraitValue(trait) < 0)
                .OrderBy(GetTraitValue)
                .ToList();

            if (!negativeTraits.Any())
            {
                return;
            }

            // Any tier other than the three named here, Cheap included, starts from 0.02.
            float baseChance = tier == CrateTierUtility.Legendary ? 0.66f
                : tier == CrateTierUtility.Premium ? 0.38f
                : tier == CrateTierUtility.Standard ? 0.16f
                : 0.02f;
            // A softMultiplier of 1 leaves the base unchanged, and each whole step above or below
            // it moves the base by 0.12 before clamping.
            baseChance = Mathf.Clamp(baseChance + (softMultiplier - 1f) * 0.12f, 0.01f, 0.86f);

            foreach (Trait trait in negativeTraits)
            {
                // Severity reaches its full weight at a score of -22 or lower; Cheap crates add at
                // most 0.04 from it, other tiers at most 0.14.
                float severity = Mathf.Clamp01(Mathf.Abs(GetTraitValue(trait)) / 22f) * (tier == CrateTierUtility.Cheap ? 0.04f : 0.14f);
                float chance = Mathf.Clamp(baseChance + severity, 0.03f, 0.94f);
                if (Rand.Chance(chance))
                {
                    traits.allTraits.Remove(trait);
                }
            }
        }

        /// <summary>
        /// Caps the trait count. Cheap crates get a random cap of 3 or 4. Other tiers use
        /// desiredTraitCount plus 1 or 2, clamped to 2..6, so a desired count of 5 with a roll of 2
        /// gives 7, which is clamped to 6. Each pass removes at most the lowest-scoring trait, and
        /// the first failed roll ends trimming, so the pawn can keep more traits than the cap.
        /// </summary>
        private static void TrimExcessTraits(Pawn pawn, int desiredTraitCount, CrateTier tier)
        {
            TraitSet traits = pawn.story.traits;
            int maxTraits = tier == CrateTierUtility.Cheap ? Rand.RangeInclusive(3, 4) : Mathf.Clamp(desiredTraitCount + Rand.RangeInclusive(1, 2), 2, 6);

            while (traits.allTraits.Count > maxTraits)
            {
                // OrderBy is stable, so among equal scores the trait earliest in the list is
                // chosen.
                Trait lowest = traits.allTraits.OrderBy(GetTraitValue).FirstOrDefault();
                if (lowest == null)
                {
                    break;
                }

                // Negative traits are much likelier to go than merely weak positive ones: 0.78
                // against 0.16 outside Cheap, and 0.18 against 0.05 in Cheap crates.
                bool shouldRemove = Rand.Chance(GetTraitValue(lowest) < 0
                    ? tier == CrateTierUtility.Cheap ? 0.18f : 0.78f
                    : tier == CrateTierUtility.Cheap ? 0.05f : 0.16f);

                if (!shouldRemove)
                {
                    break;
                }

                traits.allTraits.Remove(lowest);
            }
        }

        /// <summary>
        /// Builds a pool of every trait def and degree pair that clears the tier's usefulness
        /// threshold, then draws from it by weight until the pawn has targetCount traits in total.
        /// The limit counts existing traits, so a pawn already at the target gains nothing. At most
        /// 16 draws are made, and draws that are rejected or throw still use up an attempt.
        /// </summary>
        private static void AddBonusTraits(Pawn pawn, CrateTier tier, int targetCount, float softMultiplier)
        {
            TraitSet traits = pawn.story.traits;
            List<TraitCandidate> positiveTraits = DefDatabase<TraitDef>.AllDefsListForReading
                .Where(def => def != null)
                .SelectMany(TraitCandidatesFor)
                .Where(candidate => IsUsefulRecruitTrait(candidate, tier, softMultiplier))
                .ToList();

            int desiredAdds = targetCount;
            int attempts = 0;

            while (traits.allTraits.Count < desiredAdds && positiveTraits.Any() && attempts < 16)
            {
                attempts++;
                TraitCandidate candidate = positiveTraits.RandomElementByWeight(option => GetTraitWeight(option, softMultiplier));

                // HasTrait is checked against the def, so a trait the pawn already has at any
                // degree is rejected, not only the same degree.
                if (candidate.def == null || traits.HasTrait(candidate.def) || HasConflictingTrait(traits, candidate))
                {
                    continue;
                }

                // A failure while gaining the trait is swallowed, and the loop goes on with its
                // next attempt.
                try
                {
                    traits.GainTrait(new Trait(candidate.def, candidate.degree));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Turns a candidate's score into a draw weight of at least 0.1. Any score of -1 or lower
        /// sits on that floor. Example: a score of 24 with softMultiplier 1.5 gives 25 * 2.2 = 55,
        /// then 55 * 25^0.175 ≈ 55 * 1.756 ≈ 96.6.
        /// </summary>
        private static float GetTraitWeight(TraitCandidate candidate, float softMultiplier)
        {
            float weight = Mathf.Max(0.1f, candidate.score + 1f);
            if (candidate.score >= 24)
            {
                weight *= 2.2f;
            }
            else if (candidate.score >= 14)
            {
                weight *= 1.45f;
            }

            // A multiplier above 1 boosts positive scores by a power of their size, sharpening the
            // draw toward strong traits; below 1 the division flattens it. Zero and negative
            // scores are left as they are.
            if (softMultiplier > 1f && candidate.score > 0)
            {
                weight *= Mathf.Pow(candidate.score + 1f, (softMultiplier - 1f) * 0.35f);
            }
            else if (softMultiplier < 1f && candidate.score > 0)
            {
                weight /= Mathf.Pow(candidate.score + 1f, (1f - softMultiplier) * 0.3f);
            }

            return Mathf.Max(0.1f, weight);
        }

        /// <summary>
        /// The only conflict recognised is between ShootingAccuracy at degree -1 and Brawler,
        /// checked in both directions so that neither can be added while the other is present.
        /// </summary>
        private static bool HasConflictingTrait(TraitSet traits, TraitCandidate candidate)
        {
            if (traits?.allTraits == null || candidate.def?.defName == null)
            {
                return false;
            }

            if (candidate.def.defName == "ShootingAccuracy" && candidate.degree == -1)
            {
                return traits.allTraits.Any(trait => trait?.def?.defName == "Brawler");
            }

            if (candidate.def.defName == "Brawler")
            {
                return traits.allTraits.Any(trait => trait?.def?.defName == "ShootingAccuracy" && trait.Degree == -1);
            }

            return false;
        }

        /// <summary>
        /// A def with no degree data yields a single candidate at degree 0; otherwise one candidate
        /// is produced for each listed degree.
        /// </summary>
        private static IEnumerable<TraitCandidate> TraitCandidatesFor(TraitDef def)
        {
            if (def?.degreeDatas == null || def.degreeDatas.Count == 0)
            {
                yield return new TraitCandidate(def, 0, GetTraitValue(def, 0));
                yield break;
            }

            foreach (TraitDegreeData data in def.degreeDatas)
            {
                yield return new TraitCandidate(def, data.degree, GetTraitValue(def, data.degree));
            }
        }

        public static int GetTraitValue(Trait trait)
        {
            return trait?.def == null ? 0 : GetTraitValue(trait.def, trait.Degree);
        }

        /// <summary>
        /// An override entry for the def and degree wins outright. Otherwise the score sums the
        /// stat-based score for the matching degree entry, or the first entry when no degree
        /// matches, plus the name bias, rounded to an integer. A null def scores 0.
        /// </summary>
        public static int GetTraitValue(TraitDef def, int degree)
        {
            if (def == null)
            {
                return 0;
            }

            string defName = def.defName ?? string.Empty;
            if (TryGetTraitScoreOverride(defName, degree, out int overriddenScore))
            {
                return overriddenScore;
            }

            float score = 0f;
            if (def.degreeDatas != null)
            {
                TraitDegreeData degreeData = def.degreeDatas.FirstOrDefault(data => data.degree == degree) ?? def.degreeDatas.FirstOrDefault();
                if (degreeData != null)
                {
                    score += ScoreTraitDegreeData(def, degreeData);
                }
            }

            score += NameBasedTraitBias(defName);
            return Mathf.RoundToInt(score);
        }

        private static bool TryGetTraitScoreOverride(string defName, int degree, out int score)
        {
            return VanillaTraitScoreOverrides.TryGetValue(defName ?? string.Empty, out score);
        }

        /// <summary>
        /// Gives a price that is at least 50. Humanlikes start from the larger of 900 and their
        /// market value (itself floored at 450), then gain skill, passion and trait value, lose the
        /// disabled-work penalty and take the health adjustment. Other pawns take the larger of
        /// their floored market value and combatPower * 8, where combatPower counts as at least 80.
        /// For example, an animal worth 300 with combatPower 50 gets max(450, 640) = 640.
        /// </summary>
        public static float EstimatePawnValue(Pawn pawn)
        {
            if (pawn == null)
            {
                return 0f;
            }

            float estimate = Mathf.Max(450f, pawn.MarketValue);

            if (pawn.RaceProps?.Humanlike == true)
            {
                estimate = Mathf.Max(estimate, 900f);
                estimate += EstimatePawnSkillValue(pawn);
                estimate += EstimatePawnPassionValue(pawn);
                estimate += EstimatePawnTraitValue(pawn);
                estimate -= EstimatePawnDisabledWorkPenalty(pawn);
                estimate += EstimatePawnHealthAdjustment(pawn);
            }
            else
            {
                estimate = Mathf.Max(estimate, Mathf.Max(80f, pawn.kindDef?.combatPower ?? 0f) * 8f);
            }

            // Large work and health penalties can push a humanlike estimate below zero, so this
            // final floor still applies.
            return Mathf.Max(50f, estimate);
        }

        /// <summary>
        /// Grows quadratically with level, with extra steps from 12 and from 16, and Shooting is
        /// weighted more heavily at every step. Example: Shooting 16 gives 256 * 5.2 + 5 * 80 + 1 *
        /// 150 = 1881.2, while another skill at 12 gives 144 * 3.2 + 45 = 505.8. Totally disabled
        /// skills add nothing.
        /// </summary>
        private static float EstimatePawnSkillValue(Pawn pawn)
        {
            if (pawn?.skills == null)
            {
                return 0f;
            }

            float value = 0f;
            foreach (SkillRecord skill in pawn.skills.skills)
            {
                if (skill == null || skill.TotallyDisabled)
                {
                    continue;
                }

                // Clamped so that levels above 20 add nothing further.
                int level = Mathf.Clamp(skill.Level, 0, 20);
                bool isShooting = skill.def == SkillDefOf.Shooting;

                value += level * level * (isShooting ? 5.2f : 3.2f);

                if (level >= 12)
                {
                    value += (level - 11) * (isShooting ? 80f : 45f);
                }

                if (level >= 16)
                {
                    value += (level - 15) * (isShooting ? 150f : 90f);
                }
            }

            return value;
        }

        /// <summary>
        /// A major passion is worth 260 plus 18 per level, a minor one 120 plus 9 per level, with
        /// Shooting scaled by 1.75 or 1.55. Example: major Shooting at level 10 gives 1.75 * (260 +
        /// 180) = 770.
        /// </summary>
        private static float EstimatePawnPassionValue(Pawn pawn)
        {
            if (pawn?.skills == null)
            {
                return 0f;
            }

            float value = 0f;
            foreach (SkillRecord skill in pawn.skills.skills)
            {
                if (skill == null || skill.TotallyDisabled)
                {
                    continue;
                }

                if (skill.passion == Passion.Major)
                {
                    value += (skill.def == SkillDefOf.Shooting ? 1.75f : 1f) * (260f + skill.Level * 18f);
                }
                else if (skill.passion == Passion.Minor)
                {
                    value += (skill.def == SkillDefOf.Shooting ? 1.55f : 1f) * (120f + skill.Level * 9f);
                }
            }

            return value;
        }

        /// <summary>
        /// Returns a multiplier around 1 based on shooting ability. Disabled or missing Shooting
        /// gives 0.72, 0.82 or 0.95 depending on tier. Otherwise it blends from 1 toward 0.8 +
        /// skill * 0.95 + passion * 0.35 by the tier's weight. Example: Legendary with level 18 and
        /// a major passion blends toward 2.1, giving 1 + 1.1 * 0.55 = 1.605, while level 4 with no
        /// passion gives 0.89.
        /// </summary>
        private static float ShootingCandidateBias(Pawn pawn, CrateTier tier)
        {
            SkillRecord shooting = pawn?.skills?.GetSkill(SkillDefOf.Shooting);
            if (shooting == null || shooting.TotallyDisabled)
            {
                return tier == CrateTierUtility.Legendary ? 0.72f : tier == CrateTierUtility.Premium ? 0.82f : 0.95f;
            }

            float tierBias = tier == CrateTierUtility.Legendary ? 0.55f
                : tier == CrateTierUtility.Premium ? 0.36f
                : tier == CrateTierUtility.Standard ? 0.18f
                : 0.04f;

            // InverseLerp maps level 4 or lower to 0 and 18 or higher to 1.
            float skillBias = Mathf.InverseLerp(4f, 18f, shooting.Level);
            float passionBias = shooting.passion == Passion.Major ? 1f : shooting.passion == Passion.Minor ? 0.55f : 0f;

            return Mathf.Lerp(1f, 0.8f + skillBias * 0.95f + passionBias * 0.35f, tierBias);
        }

        /// <summary>
        /// Each point of trait score is priced at 55, so a trait scoring -10 takes 550 off the
        /// estimate.
        /// </summary>
        private static float EstimatePawnTraitValue(Pawn pawn)
        {
            if (pawn?.story?.traits?.allTraits == null)
            {
                return 0f;
            }

            return pawn.story.traits.allTraits.Sum(trait => GetTraitValue(trait) * 55f);
        }

        /// <summary>
        /// Adds a fixed penalty for each kind of disabled work. The checks are independent and add
        /// up, so a pawn unable to do Violent and Caring work loses 2200 + 360 = 2560.
        /// </summary>
        private static float EstimatePawnDisabledWorkPenalty(Pawn pawn)
        {
            if (pawn?.story == null)
            {
                return 0f;
            }

            WorkTags disabled = pawn.story.DisabledWorkTagsBackstoryAndTraits;
            float penalty = 0f;

            if ((disabled & WorkTags.AllWork) == WorkTags.AllWork)
            {
                penalty += 6000f;
            }

            if ((disabled & WorkTags.Violent) != WorkTags.None)
            {
                penalty += 2200f;
            }

            if ((disabled & WorkTags.ManualDumb) != WorkTags.None)
            {
                penalty += 650f;
            }

            if ((disabled & WorkTags.ManualSkilled) != WorkTags.None)
            {
                penalty += 750f;
            }

            if ((disabled & WorkTags.Social) != WorkTags.None)
            {
                penalty += 260f;
            }

            if ((disabled & WorkTags.Caring) != WorkTags.None)
            {
                penalty += 360f;
            }

            if ((disabled & WorkTags.Intellectual) != WorkTags.None)
            {
                penalty += 300f;
            }

            if ((disabled & WorkTags.Animals) != WorkTags.None)
            {
                penalty += 180f;
            }

            if ((disabled & WorkTags.Artistic) != WorkTags.None)
            {
                penalty += 120f;
            }

            if ((disabled & WorkTags.Cooking) != WorkTags.None)
            {
                penalty += 180f;
            }

            if ((disabled & WorkTags.Cleaning) != WorkTags.None)
            {
                penalty += 120f;
            }

            if ((disabled & WorkTags.Firefighting) != WorkTags.None)
            {
                penalty += 240f;
            }

            if ((disabled & WorkTags.Hauling) != WorkTags.None)
            {
                penalty += 220f;
            }

            if ((disabled & WorkTags.Mining) != WorkTags.None)
            {
                penalty += 180f;
            }

            if ((disabled & WorkTags.PlantWork) != WorkTags.None)
            {
                penalty += 180f;
            }

            return penalty;
        }

        /// <summary>
        /// Downed and dead penalties stack. Each capacity counts against a baseline of 1, so 0.5
        /// Moving costs 450 and levels above 1 add value. Missing capacity data counts as 1 and
        /// changes nothing.
        /// </summary>
        private static float EstimatePawnHealthAdjustment(Pawn pawn)
        {
            if (pawn?.health == null)
            {
                return 0f;
            }

            float adjustment = 0f;

            if (pawn.Downed)
            {
                adjustment -= 350f;
            }

            if (pawn.Dead)
            {
                adjustment -= 2000f;
            }

            float moving = pawn.health.capacities?.GetLevel(PawnCapacityDefOf.Moving) ?? 1f;
            float manipulation = pawn.health.capacities?.GetLevel(PawnCapacityDefOf.Manipulation) ?? 1f;
            float consciousness = pawn.health.capacities?.GetLevel(PawnCapacityDefOf.Consciousness) ?? 1f;

            adjustment += (moving - 1f) * 900f;
            adjustment += (manipulation - 1f) * 900f;
            adjustment += (consciousness - 1f) * 1100f;

            return adjustment;
        }

        /// <summary>
        /// Scores one degree of a trait: offsets count as their raw value and factors as their
        /// distance from 1. The per-trait degree bias is then added, along with a quarter of the
        /// degree's commonality and 0.1 if it has a description.
        /// </summary>
        private static float ScoreTraitDegreeData(TraitDef traitDef, TraitDegreeData degreeData)
        {
            if (degreeData == null)
            {
                return 0f;
            }

            float score = 0f;

            if (degreeData.statOffsets != null)
            {
                foreach (StatModifier modifier in degreeData.statOffsets)
                {
                    // A null modifier falls back to an offset of 0 or a factor of 1, both of which
                    // score zero in ScoreStatImpact.
                    score += ScoreStatImpact(modifier?.stat, modifier?.value ?? 0f, isOffset: true);
                }
            }

            if (degreeData.statFactors != null)
            {
                foreach (StatModifier modifier in degreeData.statFactors)
                {
                    score += ScoreStatImpact(modifier?.stat, modifier?.value ?? 1f, isOffset: false);
                }
            }

            score += DegreeBasedTraitBias(traitDef, degreeData);
            score += degreeData.commonality * 0.25f;

            if (!string.IsNullOrEmpty(degreeData.description))
            {
                score += 0.1f;
            }

            return score;
        }

        /// <summary>
        /// Gives a signed score: magnitude times the stat's weight, capped, and made negative when
        /// the change is harmful. Example: an IncomingDamageFactor factor of 0.5 gives a delta of
        /// -0.5, which counts as good because lower is better, so the result is +min(0.5 * 55, 35)
        /// = +27.5.
        /// </summary>
        private static float ScoreStatImpact(StatDef stat, float value, bool isOffset)
        {
            if (stat == null)
            {
                return 0f;
            }

            string statName = stat.defName ?? string.Empty;
            float delta = isOffset ? value : value - 1f;
            float magnitude = Mathf.Abs(delta);
            // Changes of a thousandth or less are ignored, so factors of exactly 1 and offsets of
            // 0 contribute nothing.
            if (magnitude <= 0.001f)
            {
                return 0f;
            }

            bool positive = delta > 0f;
            if (IsLowerBetterStat(statName))
            {
                positive = !positive;
            }

            float direction = positive ? 1f : -1f;
            float impact = magnitude * LearnedStatImpactWeight(statName);

            return direction * Mathf.Min(impact, LearnedStatImpactCap(statName));
        }

        /// <summary>
        /// Matches by substring, so any stat containing "Pain" has its direction flipped, except
        /// PainShockThreshold, where a higher threshold is better.
        /// </summary>
        private static bool IsLowerBetterStat(string statName)
        {
            return statName.Contains("AimingDelayFactor")
                || statName.Contains("MentalBreakThreshold")
                || statName.Contains("IncomingDamageFactor")
                || (statName.Contains("Pain") && !statName.Contains("PainShockThreshold"))
                || statName.Contains("HungerRate")
                || statName.Contains("CertaintyLossFactor")
                || statName.Contains("PawnTrapSpringChance");
        }

        /// <summary>
        /// The first matching check wins, so order matters where names overlap: RestRateMultiplier
        /// is caught before the generic "Rest", PawnBeauty before "Beauty", and PsychicSensitivity
        /// before "Psychic". Unmatched stats weigh 2, or 1 for Beauty, Animal and Psychic names.
        /// </summary>
        private static float LearnedStatImpactWeight(string statName)
        {
            if (statName.Contains("IncomingDamageFactor"))
            {
                return 55f;
            }

            if (statName.Contains("AimingDelayFactor"))
            {
                return 45f;
            }

            if (statName.Contains("MentalBreakThreshold"))
            {
                return 70f;
            }

            if (statName.Contains("WorkSpeed"))
            {
                return 34f;
            }

            if (statName.Contains("MoveSpeed"))
            {
                return 20f;
            }

            if (statName.Contains("GlobalLearningFactor"))
            {
                return 11f;
            }

            if (statName.Contains("ResearchSpeed"))
            {
                return 12f;
            }

            if (statName.Contains("PsychicSensitivity"))
            {
                return 8f;
            }

            if (statName.Contains("PawnBeauty"))
            {
                return 3.2f;
            }

            if (statName.Contains("RestRateMultiplier"))
            {
                return 8f;
            }

            if (statName.Contains("Immunity"))
            {
                return 6f;
            }

            if (statName.Contains("CertaintyLossFactor"))
            {
                return 4f;
            }

            if (statName.Contains("ShootingAccuracyPawn"))
            {
                return 0.9f;
            }

            if (statName.Contains("MeleeDodgeChance"))
            {
                return 0.65f;
            }

            if (statName.Contains("MeleeHitChance"))
            {
                return 0.45f;
            }

            if (statName.Contains("PainShockThreshold"))
            {
                return 12f;
            }

            if (statName.Contains("Manipulation") || statName.Contains("Consciousness"))
            {
                return 16f;
            }

            if (statName.Contains("ToxicResistance"))
            {
                return 5f;
            }

            if (statName.Contains("Breathing") || statName.Contains("EatingSpeed") || statName.Contains("Rest"))
            {
                return 10f;
            }

            if (statName.Contains("Construction") || statName.Contains("Mining") || statName.Contains("Cooking") || statName.Contains("Medical") || statName.Contains("Social"))
            {
                return 4f;
            }

            if (statName.Contains("Nuzzle"))
            {
                return 3f;
            }

            if (statName.Contains("PawnTrapSpringChance"))
            {
                return 1f;
            }

            return statName.Contains("Beauty") || statName.Contains("Animal") || statName.Contains("Psychic") ? 1f : 2f;
        }

        /// <summary>
        /// Caps a single stat's contribution; any stat not listed here is capped at 18.
        /// </summary>
        private static float LearnedStatImpactCap(string statName)
        {
            if (statName.Contains("IncomingDamageFactor"))
            {
                return 35f;
            }

            if (statName.Contains("AimingDelayFactor"))
            {
                return 35f;
            }

            if (statName.Contains("MentalBreakThreshold"))
            {
                return 30f;
            }

            if (statName.Contains("WorkSpeed"))
            {
                return 22f;
            }

            if (statName.Contains("MoveSpeed"))
            {
                return 18f;
            }

            if (statName.Contains("GlobalLearningFactor") || statName.Contains("ResearchSpeed"))
            {
                return 16f;
            }

            if (statName.Contains("ShootingAccuracyPawn"))
            {
                return 12f;
            }

            if (statName.Contains("MeleeDodgeChance") || statName.Contains("MeleeHitChance"))
            {
                return 14f;
            }

            return 18f;
        }

        /// <summary>
        /// Per-trait adjustments keyed by defName and degree. ShootingAccuracy gains 34 at negative
        /// degrees and loses 12 at degree 0 or above. Unlisted traits get 0.
        /// </summary>
        private static float DegreeBasedTraitBias(TraitDef traitDef, TraitDegreeData degreeData)
        {
            string traitName = traitDef?.defName ?? string.Empty;
            int degree = degreeData?.degree ?? 0;

            if (traitName == "ShootingAccuracy")
            {
                return degree >= 0 ? -12f : 34f;
            }

            if (traitName == "NightOwl")
            {
                return -6f;
            }

            if (traitName == "NaturalMood")
            {
                return degree < 0 ? -8f : degree == 0 ? 0f : degree >= 2 ? 18f : 8f;
            }

            if (traitName == "Nerves")
            {
                // Nerves: -1 gives -12, -2 or lower gives -22, 0 gives 0, 1 gives 8, and 2 or
                // higher gives 18.
                return degree < 0 ? degree == -1 ? -12f : degree <= -2 ? -22f : 0f : degree == 0 ? 0f : degree >= 2 ? 18f : 8f;
            }

            if (traitName == "Tough")
            {
                return 18f;
            }

            if (traitName == "Brawler")
            {
                return -8f;
            }

            if (traitName == "DrugDesire")
            {
                return degree == -1 ? -4f : degree > 0 ? -12f : 0f;
            }

            if (traitName == "Neurotic")
            {
                return degree <= 0 ? 0f : 4f;
            }

            return 0f;
        }

        /// <summary>
        /// Substring groups each apply at most once but stack across groups. Brawler loses 5 here
        /// on top of the -8 degree bias whenever no override entry exists.
        /// </summary>
        private static float NameBasedTraitBias(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return 0f;
            }

            float score = 0f;
            if (name.Contains("Beautiful") || name.Contains("Kind") || name.Contains("HardWorker") || name.Contains("Genius") || name.Contains("Industrious") || name.Contains("Sanguine"))
            {
                score += 4f;
            }

            if (name.Contains("Abrasive"))
            {
                score -= 3f;
            }

            if (name.Contains("Brawler"))
            {
                score -= 5f;
            }

            if (name.Contains("NightOwl"))
            {
                score -= 3f;
            }

            if (name.Contains("Pyromaniac") || name.Contains("Slothful") || name.Contains("Nervous") || name.Contains("Lazy") || name.Contains("Greedy") || name.Contains("Jealous") || name.Contains("ChemicalInterest") || name.Contains("Wimp"))
            {
                score -= 4f;
            }

            return score;
        }

        /// <summary>
        /// Sets the minimum score by tier: 8 for Legendary, 4 for Premium, -1 for Standard and 999
        /// otherwise, so in practice Cheap crates draw no bonus traits. softMultiplier shifts it by
        /// rounded steps of 5. Example: 1.5 gives 2.5, which Mathf.RoundToInt rounds to the even 2,
        /// making Legendary's threshold 10.
        /// </summary>
        private static bool IsUsefulRecruitTrait(TraitCandidate candidate, CrateTier tier, float softMultiplier)
        {
            if (candidate.def == null || candidate.def.defName == null)
            {
                return false;
            }

            int minimumUsefulScore = tier == CrateTierUtility.Legendary ? 8 : tier == CrateTierUtility.Premium ? 4 : tier == CrateTierUtility.Standard ? -1 : 999;
            minimumUsefulScore += Mathf.RoundToInt((softMultiplier - 1f) * 5f);

            return candidate.score >= minimumUsefulScore;
        }

        /// <summary>
        /// Makes tamed animals owned by the player: the count comes from the tier's pack count
        /// scaled by the animals multiplier, and each kind is picked by tier. When no kinds exist
        /// or none could be generated, it returns materials worth half the tier budget instead.
        /// </summary>
        private static List<Thing> GenerateAnimals(CrateTier tier)
        {
            List<PawnKindDef> animalKinds = AllAnimalKinds(false);
            if (animalKinds.NullOrEmpty())
            {
                return GenerateMaterials(tier.valueBudget / 2, null);
            }

            List<Thing> result = new List<Thing>();
            float packMultiplier = PackTypeValueMultiplier("animals");
            int count = ApplyPawnPackMultiplier(AnimalPackCount(tier), packMultiplier);

            for (int i = 0; i < count; i++)
            {
                PawnKindDef kind = PickAnimalKindByTier(animalKinds, tier, packMultiplier);
                if (kind == null)
                {
                    continue;
                }

                Pawn pawn = PawnGenerator.GeneratePawn(kind, Faction.OfPlayer);
                // Tameness is trained immediately so the animal arrives already tamed.
                pawn.training?.Train(TrainableDefOf.Tameness, null, true);
                result.Add(pawn);
            }

            return result.Any() ? result : GenerateMaterials(tier.valueBudget / 2, null);
        }

        /// <summary>
        /// Spends a combat budget on mechanoid kinds and generates each one into the mechanoid
        /// faction. It falls back to materials worth half the budget when no kinds exist or nothing
        /// was produced.
        /// </summary>
        private static List<Thing> GenerateHostileMechs(CrateTier tier)
        {
            List<PawnKindDef> mechKinds = AllHostileMechKinds();
            if (mechKinds.NullOrEmpty())
            {
                return GenerateMaterials(tier.valueBudget / 2, null);
            }

            List<Thing> result = new List<Thing>();
            Faction faction = Faction.OfMechanoids;
            float packMultiplier = PackTypeValueMultiplier("mechs");
            float budget = DangerPawnBudget(tier, packMultiplier, 1.05f);

            foreach (PawnKindDef kind in GeneratePawnKindsByCombatBudget(mechKinds, tier, packMultiplier, budget, MechKindWeight, 20f, 34))
            {
                if (kind == null)
                {
                    continue;
                }

                result.Add(PawnGenerator.GeneratePawn(kind, faction));
            }

            return result.Any() ? result : GenerateMaterials(tier.valueBudget / 2, null);
        }

        /// <summary>
        /// A single roll splits the outcome: below 0.45 mechs (45%), below 0.75 insects (30%),
        /// below 0.9 manhunters (15%), and the rest explosives (10%). Each branch sets the
        /// translated label before calling its generator.
        /// </summary>
        private static List<Thing> GenerateDanger(CrateTier tier, out string rewardLabel)
        {
            float roll = Rand.Value;
            if (roll < 0.45f)
            {
                rewardLabel = "BMC_RewardMechs".Translate();
                return GenerateHostileMechs(tier);
            }

            if (roll < 0.75f)
            {
                rewardLabel = "BMC_RewardInsects".Translate();
                return GenerateHostileInsects(tier);
            }

            if (roll < 0.9f)
            {
                rewardLabel = "BMC_RewardManhunterAnimals".Translate();
                // The reward id is passed by ref only because GenerateManhunterAnimals requires
                // it; whatever the boomalope path writes back is discarded.
                string ignored = "manhunterAnimals";
                return GenerateManhunterAnimals(tier, ref ignored);
            }

            rewardLabel = "BMC_RewardExplosives".Translate();
            return GenerateExplosives(tier.valueBudget, tier);
        }

        /// <summary>
        /// Same budget approach as mechs with a 1.2 factor, generated into the insect faction. It
        /// falls back to mechs when there are no insect kinds or nothing was produced.
        /// </summary>
        private static List<Thing> GenerateHostileInsects(CrateTier tier)
        {
            List<PawnKindDef> insectKinds = AllInsectKinds();
            if (insectKinds.NullOrEmpty())
            {
                return GenerateHostileMechs(tier);
            }

            List<Thing> result = new List<Thing>();
            float packMultiplier = PackTypeValueMultiplier("insects");
            float budget = DangerPawnBudget(tier, packMultiplier, 1.2f);
            foreach (PawnKindDef kind in GeneratePawnKindsByCombatBudget(insectKinds, tier, packMultiplier, budget, InsectKindWeight, 12f, 45))
            {
                if (kind == null)
                {
                    continue;
                }

                result.Add(PawnGenerator.GeneratePawn(kind, Faction.OfInsects));
            }

            return result.Any() ? result : GenerateHostileMechs(tier);
        }

        /// <summary>
        /// Tries a boomalope pack 30% of the time and uses it when non-empty. Otherwise it builds a
        /// budgeted pack of factionless animals, each put into a permanent manhunter state, and
        /// falls back to mechs when that yields nothing.
        /// </summary>
        private static List<Thing> GenerateManhunterAnimals(CrateTier tier, ref string rewardId)
        {
            if (Rand.Chance(0.3f))
            {
                List<Thing> boomalopes = GenerateBoomalopePack(tier, ref rewardId);
                if (!boomalopes.NullOrEmpty())
                {
                    return boomalopes;
                }
            }

            List<PawnKindDef> animalKinds = AllAnimalKinds(true);
            if (animalKinds.NullOrEmpty())
            {
                return GenerateHostileMechs(tier);
            }

            List<Thing> result = new List<Thing>();
            float packMultiplier = PackTypeValueMultiplier("manhunterAnimals");
            float budget = DangerPawnBudget(tier, packMultiplier, 0.95f);
            foreach (PawnKindDef kind in GeneratePawnKindsByCombatBudget(animalKinds, tier, packMultiplier, budget, AnimalKindWeight, 10f, 50))
            {
                if (kind == null)
                {
                    continue;
                }

                Pawn pawn = PawnGenerator.GeneratePawn(kind, null);
                pawn.mindState?.mentalStateHandler.TryStartMentalState(MentalStateDefOf.ManhunterPermanent);
                result.Add(pawn);
            }

            return result.Any() ? result : GenerateHostileMechs(tier);
        }

        /// <summary>
        /// 35% of the time, and only when the def exists, the reward is a single antigrain warhead
        /// regardless of budget. Otherwise the pool joins explosive-like drop-pod items with a
        /// positive market value and the named defs, with Distinct dropping duplicates. An empty
        /// pool yields junk; tier may be null when callers omit it.
        /// </summary>
        private static List<Thing> GenerateExplosives(int budget, CrateTier tier = null)
        {
            if (Rand.Chance(0.35f))
            {
                ThingDef antigrain = DefDatabase<ThingDef>.GetNamedSilentFail("Shell_AntigrainWarhead");
                if (antigrain != null)
                {
                    return new List<Thing>
                    {
                        ThingMaker.MakeThing(antigrain)
                    };
                }
            }

            var explosiveCandidates = BuildSpecializedPool(def =>
                    IsDropPodItem(def) &&
                    def.BaseMarketValue > 0f &&
                    IsExplosiveLike(def))
                .Concat(Defs(new[]
                {
                    "Shell_HighExplosive",
                    "Shell_Incendiary",
                    "Shell_EMP",
                    "Shell_AntigrainWarhead",
                    "Chemfuel",
                    "GrenadeFrag",
                    "GrenadeEMP",
                    "GrenadeMolotov",
                    "Gun_TripleRocket",
                    "Gun_DoomsdayRocket",
                    "Apparel_ShieldBelt",
                    "Milira_SunLightFuel"
                }))
                .Distinct()
                .ToList();

            List<ThingDef> defs = explosiveCandidates
                .ToList();

            if (!defs.Any())
            {
                return GenerateJunk(tier);
            }

            // Fills the budget from the pool with a neutral value profile and the explosives pack
            // multiplier.
            return GenerateValuePack(defs, budget, tier, PackValueProfile.Neutral, false, PackTypeValueMultiplier("explosives"));
        }
    }
}
