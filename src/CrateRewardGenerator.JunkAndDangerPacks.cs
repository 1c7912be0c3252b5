/*
 * Builds crate contents. Junk rewards come from a budget scaled by the crate price, and danger
 * rewards are packs of pawns drawn from pools filtered out of the def database. GenerateJunk first
 * tries one waste def in tier-sized lots, then falls back to a Bad-profile value pack, or to
 * materials when the junk pool is empty. Danger packs roll a tier budget in DangerPawnBudget.
 * GeneratePawnKindsByCombatBudget then spends that budget on kinds, each weighted by a per-family
 * weight function times how well its combat cost fits what is left. The tier selects ranges and
 * caps throughout, and a null tier lands in the Cheap branch or the Legendary branch depending on
 * how each method orders its checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;
using RimWorld;
using UnityEngine;

namespace BlackMarketCrates
{
    public static partial class CrateRewardGenerator
    {
        private static List<Thing> GenerateJunk(CrateTier tier = null)
        {
            // The crate price (the Cheap price when tier is null) is scaled by a random 0.45–1.05,
            // rounded, and floored at 80. For example, a price of 300 at ×0.5 gives 150, while a
            // price of 100 at ×0.45 gives 45, which is raised to 80.
            int budget = Mathf.Max(80, Mathf.RoundToInt((tier?.Price ?? CrateTierUtility.Cheap.Price) * Rand.Range(0.45f, 1.05f)));
            // A single-waste lot is tried 60% of the time, and an empty result falls through to
            // the mixed pack below.
            if (Rand.Chance(0.60f))
            {
                List<Thing> singleWaste = GenerateSingleWasteJunk(budget, tier);
                if (singleWaste.Any()) return singleWaste;
            }

            List<ThingDef> pool = BuildJunkPool();

            // With no junk defs available, a fixed 120 is passed to GenerateMaterials, so a junk
            // roll still yields something.
            if (!pool.Any()) return GenerateMaterials(120, tier);

            return GenerateValuePack(pool, budget, tier, PackValueProfile.Bad, Rand.Chance(0.35f), PackTypeValueMultiplier("junk"));
        }

        private static List<Thing> GenerateSingleWasteJunk(int budget, CrateTier tier)
        {
            // Entries that Defs returns as null are dropped, so the pool holds only the waste defs
            // that resolved.
            List<ThingDef> wastePool = Defs("ChunkSlagSteel", "FecalSludge")
                .Where(def => def != null)
                .ToList();

            if (!wastePool.Any()) return new List<Thing>();

            // The weights are 0.85 for FecalSludge and 1 for anything else, so with both defs
            // present sludge is picked about 0.85/1.85 ≈ 46% of the time.
            ThingDef wasteDef = wastePool.RandomElementByWeight(SingleWasteJunkWeight);
            return GenerateSingleWasteJunk(wasteDef, budget, tier);
        }

        private static float SingleWasteJunkWeight(ThingDef def)
        {
            return def?.defName == "FecalSludge" ? 0.85f : 1f;
        }

        private static List<Thing> GenerateSingleWasteJunk(ThingDef def, int budget, CrateTier tier)
        {
            if (def == null) return new List<Thing>();

            // The base lot count grows with the tier. A null or Cheap tier falls to the last
            // branch and gets 1–3.
            int lotBase = tier == CrateTierUtility.Legendary ? Rand.RangeInclusive(5, 12)
                : tier == CrateTierUtility.Premium ? Rand.RangeInclusive(3, 8)
                : tier == CrateTierUtility.Standard ? Rand.RangeInclusive(2, 5)
                : Rand.RangeInclusive(1, 3);
            // This adds one lot per six times the def's Bad-profile value, with that divisor
            // floored at 20, and clamps the result to 1–18. For example, a budget of 120 with
            // value 2 uses divisor 20 and gives 6 lots, while value 10 uses divisor 60 and gives
            // 2.
            int tierLots = Mathf.Clamp(Mathf.RoundToInt(budget / Mathf.Max(20f, BudgetMarketValue(def, PackValueProfile.Bad) * 6f)), 1, 18);
            // The total is clamped to 1–24, so a Cheap roll of 2 base lots plus 6 budget lots
            // gives 8.
            int lotCount = Mathf.Clamp(lotBase + tierLots, 1, 24);
            List<Thing> things = new List<Thing>();

            // Stackable sludge is packed into one stack of 12–25 units per lot, capped at the
            // def's stack limit. For example, 8 lots at 20 units each gives 160 units, or the
            // stack limit if that is lower.
            if (def.stackLimit > 1 && def.defName == "FecalSludge")
            {
                Thing lot = MakeRewardThing(def);
                lot.stackCount = Mathf.Clamp(lotCount * Rand.RangeInclusive(12, 25), 1, Mathf.Max(1, def.stackLimit));
                things.Add(lot);
                return things;
            }

            // Every other waste def produces one separate MakeRewardThing result per lot.
            for (int i = 0; i < lotCount; i++)
            {
                things.Add(MakeRewardThing(def));
            }
            return things;
        }

        /// <summary>
        /// Returns an empty list when no animal kind passes the explosive name test. rewardId is
        /// overwritten only when at least one pawn was generated.
        /// </summary>
        private static List<Thing> GenerateBoomalopePack(CrateTier tier, ref string rewardId)
        {
            List<PawnKindDef> explosiveAnimalKinds = AllExplosiveAnimalKinds();
            if (explosiveAnimalKinds.NullOrEmpty()) return new List<Thing>();

            List<Thing> pawns = new List<Thing>();
            float packMultiplier = PackTypeValueMultiplier("manhunterAnimals");
            // The profile multiplier of 1.05 makes this budget slightly larger than the plain tier
            // budget. minimumCost 10 sets the cheapest cost a kind can charge against it, and
            // maxCount caps the pack at 36 pawns.
            float budget = DangerPawnBudget(tier, packMultiplier, 1.05f);
            List<PawnKindDef> selectedKinds = GeneratePawnKindsByCombatBudget(
                explosiveAnimalKinds,
                tier,
                packMultiplier,
                budget,
                AnimalKindWeight,
                minimumCost: 10f,
                maxCount: 36);

            foreach (PawnKindDef kind in selectedKinds)
            {
                if (kind == null) continue;
                Pawn pawn = PawnGenerator.GeneratePawn(kind);
                // Each generated pawn is put into a permanent manhunter state. A pawn without a
                // mindState is still added, just without that state.
                pawn.mindState?.mentalStateHandler.TryStartMentalState(MentalStateDefOf.ManhunterPermanent, null, false, false, false);
                pawns.Add(pawn);
            }

            if (pawns.Any()) rewardId = "manhunterBoomAnimals";
            return pawns;
        }

        /// <summary>
        /// Returns a pawn count that rises with the tier. A null tier gets the Cheap range of 1–2.
        /// </summary>
        private static int AnimalPackCount(CrateTier tier)
        {
            if (tier == CrateTierUtility.Legendary) return Rand.RangeInclusive(7, 12);
            if (tier == CrateTierUtility.Premium) return Rand.RangeInclusive(4, 7);
            if (tier == CrateTierUtility.Standard) return Rand.RangeInclusive(2, 4);
            return Rand.RangeInclusive(1, 2);
        }

        /// <summary>
        /// Greedy spending loop: each pass filters kinds by affordability and the tier power cap,
        /// picks one by weight, and subtracts its jittered cost. It stops when the budget drops
        /// below minimumCost, when maxCount kinds are picked, when no kind is affordable, or after
        /// maxCount × 4 passes.
        /// </summary>
        private static List<PawnKindDef> GeneratePawnKindsByCombatBudget(
            List<PawnKindDef> kinds,
            CrateTier tier,
            float packMultiplier,
            float budget,
            Func<PawnKindDef, CrateTier, float, float> weightSelector,
            float minimumCost,
            int maxCount)
        {
            List<PawnKindDef> selected = new List<PawnKindDef>();
            if (kinds.NullOrEmpty()) return selected;

            // The budget starts at no less than minimumCost, so at least one pick is attempted
            // even when the rolled budget is tiny.
            float remaining = Mathf.Max(minimumCost, budget);
            float tierMaxPower = MaxDangerPawnPowerForTier(tier, budget);
            int guard = 0;
            while (remaining >= minimumCost && selected.Count < maxCount && guard++ < maxCount * 4)
            {
                // The first pick may cost up to the larger of 135% of the budget and the tier
                // power cap, and later picks may overshoot what is left by 5–45%. For example, a
                // Standard budget of 300 has a cap of max(180, 195) = 195, so the first allowance
                // is max(405, 195) = 405.
                float remainingAllowance = selected.Any()
                    ? remaining * Rand.Range(1.05f, 1.45f)
                    : Mathf.Max(remaining * 1.35f, tierMaxPower);

                List<PawnKindDef> affordable = kinds
                    .Where(kind => kind != null)
                    .Where(kind => PawnKindCombatCost(kind, minimumCost) <= remainingAllowance)
                    .Where(kind => kind.combatPower <= tierMaxPower || Rand.Chance(HighPowerExceptionChance(tier)))
                    .ToList();
                if (!affordable.Any()) break;

                // Each weight is floored at 0.05, so every kind that passed the filters keeps a
                // small chance of being picked.
                PawnKindDef chosen = affordable.RandomElementByWeight(kind =>
                    Mathf.Max(
                        0.05f,
                        weightSelector(kind, tier, packMultiplier)
                            * BudgetFitWeight(kind, remaining, minimumCost)));
                if (chosen == null) break;

                selected.Add(chosen);
                // The deducted cost is jittered by ±12%, so the same picks do not always use up
                // the same amount of budget.
                remaining -= PawnKindCombatCost(chosen, minimumCost) * Rand.Range(0.88f, 1.12f);

                // Occasionally allow one last over-budget pick so the crate
                // lands closer to the requested value instead of stopping early.
                if (selected.Count > 0 && remaining < minimumCost && Rand.Chance(0.18f))
                {
                    // Remaining can already be well below zero, so this bump of 40–110% of
                    // minimumCost does not always reopen the loop.
                    remaining += minimumCost * Rand.Range(0.4f, 1.1f);
                }
            }

            return selected;
        }

        private static float DangerPawnBudget(CrateTier tier, float packMultiplier, float profileMultiplier)
        {
            // Each tier rolls a base budget from its own range, and a null tier uses the Cheap
            // range of 80–190.
            float tierBase = tier == CrateTierUtility.Legendary ? Rand.Range(1450f, 2600f)
                : tier == CrateTierUtility.Premium ? Rand.Range(620f, 1120f)
                : tier == CrateTierUtility.Standard ? Rand.Range(230f, 460f)
                : Rand.Range(80f, 190f);

            // For example, a Premium roll of 800 with a 1.05 profile and a normalized pack
            // multiplier of 1 gives a budget of 840.
            return tierBase
                * profileMultiplier
                * RewardWeightSetting.NormalizeMultiplier(packMultiplier);
        }

        /// <summary>
        /// A kind costs its combat power, but never less than 1 or minimumCost. For example, a kind
        /// with power 5 costs 10 when minimumCost is 10.
        /// </summary>
        private static float PawnKindCombatCost(PawnKindDef kind, float minimumCost)
        {
            float combatPower = Mathf.Max(1f, kind?.combatPower ?? 1f);
            return Mathf.Max(minimumCost, combatPower);
        }

        /// <summary>
        /// The cap on a single kind's power grows with the budget. For example, a Legendary budget
        /// of 2000 allows kinds up to 1800, and a Legendary budget of 600 still allows up to 650.
        /// </summary>
        private static float MaxDangerPawnPowerForTier(CrateTier tier, float budget)
        {
            if (tier == CrateTierUtility.Legendary) return Mathf.Max(650f, budget * 0.9f);
            if (tier == CrateTierUtility.Premium) return Mathf.Max(360f, budget * 0.75f);
            if (tier == CrateTierUtility.Standard) return Mathf.Max(180f, budget * 0.65f);
            return Mathf.Max(90f, budget * 0.55f);
        }

        /// <summary>
        /// This is the chance, per kind and per pass, that a kind above the tier cap is allowed
        /// anyway.
        /// </summary>
        private static float HighPowerExceptionChance(CrateTier tier)
        {
            if (tier == CrateTierUtility.Legendary) return 0.18f;
            if (tier == CrateTierUtility.Premium) return 0.08f;
            if (tier == CrateTierUtility.Standard) return 0.025f;
            return 0.005f;
        }

        /// <summary>
        /// Kinds that use a small share of what is left are favoured. For example, with cost 100, a
        /// remaining 400 gives a ratio of 0.25 and weight 1.15, a remaining 120 gives 0.83 and
        /// weight 1, and a remaining 80 gives 1.25, where 1.35 − 1.25 = 0.1 is clamped up to 0.12.
        /// </summary>
        private static float BudgetFitWeight(PawnKindDef kind, float remaining, float minimumCost)
        {
            float cost = PawnKindCombatCost(kind, minimumCost);
            float ratio = cost / Mathf.Max(minimumCost, remaining);
            if (ratio <= 0.45f) return 1.15f;
            if (ratio <= 0.90f) return 1f;
            return Mathf.Clamp(1.35f - ratio, 0.12f, 0.8f);
        }

        private static int MechPackCount(CrateTier tier)
        {
            // Cheap always gets one mech. Any tier that matches none of the named tiers, null
            // included, falls to the Legendary range of 4–7.
            int baseCount = tier == CrateTierUtility.Cheap ? 1
                : tier == CrateTierUtility.Standard ? Rand.RangeInclusive(1, 2)
                : tier == CrateTierUtility.Premium ? Rand.RangeInclusive(2, 4)
                : Rand.RangeInclusive(4, 7);
            return AdjustPackCountByTier(baseCount, tier, 0.9f, 1.4f);
        }

        private static int InsectPackCount(CrateTier tier)
        {
            int baseCount = tier == CrateTierUtility.Cheap ? Rand.RangeInclusive(1, 2)
                : tier == CrateTierUtility.Standard ? Rand.RangeInclusive(2, 4)
                : tier == CrateTierUtility.Premium ? Rand.RangeInclusive(4, 7)
                : Rand.RangeInclusive(7, 12);
            return AdjustPackCountByTier(baseCount, tier, 1f, 1.5f);
        }

        private static int ManhunterPackCount(CrateTier tier)
        {
            int baseCount = tier == CrateTierUtility.Cheap ? Rand.RangeInclusive(1, 2)
                : tier == CrateTierUtility.Standard ? Rand.RangeInclusive(2, 4)
                : Rand.RangeInclusive(4, 8);
            return AdjustPackCountByTier(baseCount, tier, 1f, 1.35f);
        }

        /// <summary>
        /// The base count is scaled by a per-tier random multiplier, and any unmatched tier uses
        /// the Legendary branch. For example, a Legendary insect base of 10 is scaled by 1.5–2.1,
        /// giving 15–21. The result is never below 1.
        /// </summary>
        private static int AdjustPackCountByTier(int baseCount, CrateTier tier, float lowMultiplier, float highMultiplier)
        {
            float multiplier = tier == CrateTierUtility.Cheap ? Rand.Range(0.8f, lowMultiplier)
                : tier == CrateTierUtility.Standard ? Rand.Range(0.95f, 1.15f)
                : tier == CrateTierUtility.Premium ? Rand.Range(1.05f, highMultiplier)
                : Rand.Range(highMultiplier, highMultiplier + 0.6f);
            return Mathf.Max(1, Mathf.RoundToInt(baseCount * multiplier));
        }

        /// <summary>
        /// Animal kinds are filtered from the def database on each call, and predators are dropped
        /// unless allowWildPredators is set.
        /// </summary>
        private static List<PawnKindDef> AllAnimalKinds(bool allowWildPredators)
        {
            return DefDatabase<PawnKindDef>.AllDefsListForReading
                .Where(kind => IsAnimalKind(kind, allowWildPredators))
                .ToList();
        }

        private static List<PawnKindDef> AllInsectKinds()
        {
            return DefDatabase<PawnKindDef>.AllDefsListForReading
                .Where(IsInsectKind)
                .ToList();
        }

        /// <summary>
        /// Explosive kinds must first pass the animal test with predators allowed, so the name
        /// check only runs on kinds already accepted as animals.
        /// </summary>
        private static List<PawnKindDef> AllExplosiveAnimalKinds()
        {
            return DefDatabase<PawnKindDef>.AllDefsListForReading
                .Where(kind => IsAnimalKind(kind, allowWildPredators: true))
                .Where(IsExplosiveAnimalKind)
                .ToList();
        }

        /// <summary>
        /// Filters the kinds by the tier's combat-power window, then picks one by AnimalKindWeight.
        /// A Cheap pick, for example, is drawn from kinds with power 0–60 when any exist.
        /// </summary>
        private static PawnKindDef PickAnimalKindByTier(List<PawnKindDef> animalKinds, CrateTier tier, float packMultiplier = 1f)
        {
            if (animalKinds.NullOrEmpty()) return null;

            return FilterPawnKindsByCombatPower(animalKinds, tier, 0f, 60f, 8f, 150f, 20f, 320f, 40f, 1200f)
                .RandomElementByWeight(kind => AnimalKindWeight(kind, tier, packMultiplier));
        }

        private static PawnKindDef PickInsectKindByTier(List<PawnKindDef> insectKinds, CrateTier tier, float packMultiplier = 1f)
        {
            if (insectKinds.NullOrEmpty()) return null;

            return FilterPawnKindsByCombatPower(insectKinds, tier, 0f, 120f, 20f, 260f, 60f, 520f, 120f, 1600f)
                .RandomElementByWeight(kind => InsectKindWeight(kind, tier, packMultiplier));
        }

        private static List<PawnKindDef> FilterPawnKindsByCombatPower(
            List<PawnKindDef> kinds,
            CrateTier tier,
            float cheapMin,
            float cheapMax,
            float standardMin,
            float standardMax,
            float premiumMin,
            float premiumMax,
            float legendaryMin,
            float legendaryMax)
        {
            // A null tier matches none of the earlier comparisons and takes the Legendary bounds.
            float min = tier == CrateTierUtility.Cheap ? cheapMin
                : tier == CrateTierUtility.Standard ? standardMin
                : tier == CrateTierUtility.Premium ? premiumMin
                : legendaryMin;
            float max = tier == CrateTierUtility.Cheap ? cheapMax
                : tier == CrateTierUtility.Standard ? standardMax
                : tier == CrateTierUtility.Premium ? premiumMax
                : legendaryMax;

            List<PawnKindDef> filtered = kinds
                .Where(kind => kind.combatPower >= min && kind.combatPower <= max)
                .ToList();
            // When no kind falls inside the window, the full input list is used, so a non-empty
            // input never produces an empty pool.
            return filtered.Any() ? filtered : kinds;
        }

        /// <summary>
        /// The null checks come first because every later test reads RaceProps or race.
        /// </summary>
        private static bool IsAnimalKind(PawnKindDef kind, bool allowWildPredators)
        {
            if (kind == null || kind.race == null || kind.RaceProps == null) return false;
            if (!kind.RaceProps.Animal) return false;
            if (IsSpecialCharacterAnimalKind(kind)) return false;
            if (IsUnsafeBlackMarketAnimalKind(kind)) return false;
            if (kind.RaceProps.IsMechanoid || kind.RaceProps.Humanlike) return false;
            if (kind.race.tradeability == Tradeability.None) return false;
            if (!allowWildPredators && kind.RaceProps.predator) return false;
            return true;
        }

        /// <summary>
        /// Rejects a kind whose own def name or race def name equals the listed def name exactly,
        /// ignoring case.
        /// </summary>
        private static bool IsUnsafeBlackMarketAnimalKind(PawnKindDef kind)
        {
            string defName = kind?.defName ?? string.Empty;
            string raceDefName = kind?.race?.defName ?? string.Empty;

            return string.Equals(defName, "Miho_Fox", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raceDefName, "Miho_Fox", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSpecialCharacterAnimalKind(PawnKindDef kind)
        {
            string kindName = kind?.defName ?? string.Empty;
            string raceName = kind?.race?.defName ?? string.Empty;
            string raceLabel = kind?.race?.label ?? string.Empty;
            // The listed tokens are checked with ContainsAny against the kind def name, the race
            // def name and the race label.
            if (ContainsAny(kindName, "Koelime", "Kolime") || ContainsAny(raceName, "Koelime", "Kolime") || ContainsAny(raceLabel, "Koelime", "Kolime")) return true;

            return HasSpecialCharacterNamer(kind)
                || ContainsAny(kindName, "Unique", "FixedCharacter", "SpecialCharacter", "NamedCharacter", "Princess")
                || ContainsAny(raceName, "Unique", "FixedCharacter", "SpecialCharacter", "NamedCharacter", "Princess");
        }

        private static bool HasSpecialCharacterNamer(PawnKindDef kind)
        {
            return IsSpecialCharacterNamer(kind?.nameMaker)
                || IsSpecialCharacterNamer(kind?.nameMakerFemale);
        }

        private static bool IsSpecialCharacterNamer(RulePackDef namer)
        {
            if (namer == null || namer.defName == null) return false;
            return ContainsAny(namer.defName, "KoelimeNamer", "Unique", "Fixed");
        }

        /// <summary>
        /// Mechanoids and humanlikes are excluded first. After that, either the Insectoid flesh
        /// type or a listed name token is enough, and unlike the animal test there is no animal or
        /// tradeability requirement.
        /// </summary>
        private static bool IsInsectKind(PawnKindDef kind)
        {
            if (kind == null || kind.race == null || kind.RaceProps == null) return false;
            if (kind.RaceProps.IsMechanoid || kind.RaceProps.Humanlike) return false;

            string kindName = kind.defName ?? string.Empty;
            string raceName = kind.race.defName ?? string.Empty;
            return kind.RaceProps.FleshType == FleshTypeDefOf.Insectoid
                || ContainsAny(kindName, "Insect", "Megascarab", "Spelopede", "Megaspider", "Tunneler", "Termite")
                || ContainsAny(raceName, "Insect", "Megascarab", "Spelopede", "Megaspider", "Tunneler", "Termite");
        }

        /// <summary>
        /// The decision rests only on name tokens in the kind or race def name.
        /// </summary>
        private static bool IsExplosiveAnimalKind(PawnKindDef kind)
        {
            if (kind == null || kind.race == null) return false;

            string kindName = kind.defName ?? string.Empty;
            string raceName = kind.race.defName ?? string.Empty;
            return ContainsAny(kindName, "Boom", "Explosive")
                || ContainsAny(raceName, "Boom", "Explosive");
        }

        /// <summary>
        /// The Cheap weight ignores the pack multiplier and favours weak kinds. For example, power
        /// 30 gives 120/30 = 4, and power 200 gives 0.6. Higher tiers instead use √power +
        /// 0.15·√marketValue, so power 100 with value 400 gives 10 + 3 = 13 before the multiplier
        /// weight and clamping.
        /// </summary>
        private static float AnimalKindWeight(PawnKindDef kind, CrateTier tier, float packMultiplier = 1f)
        {
            float combatPower = Mathf.Max(1f, kind?.combatPower ?? 1f);
            float marketValue = Mathf.Max(1f, kind?.race?.BaseMarketValue ?? 1f);
            float rewardWeight = Mathf.Sqrt(combatPower) + Mathf.Sqrt(marketValue) * 0.15f;
            rewardWeight *= PawnKindMultiplierWeight(combatPower, packMultiplier);

            if (tier == CrateTierUtility.Cheap) return Mathf.Clamp(120f / Mathf.Max(10f, combatPower), 0.3f, 8f);
            if (tier == CrateTierUtility.Standard) return Mathf.Clamp(rewardWeight, 1f, 16f);
            if (tier == CrateTierUtility.Premium) return Mathf.Clamp(rewardWeight * 1.25f, 2f, 28f);
            return Mathf.Clamp(rewardWeight * 1.7f, 3f, 45f);
        }

        private static float InsectKindWeight(PawnKindDef kind, CrateTier tier, float packMultiplier = 1f)
        {
            float combatPower = Mathf.Max(1f, kind?.combatPower ?? 1f);
            float packWeight = PawnKindMultiplierWeight(combatPower, packMultiplier);

            // For Cheap, power 50 gives 100/50 = 2, and any power of 10 or less reaches the cap of
            // 10.
            if (tier == CrateTierUtility.Cheap) return Mathf.Clamp(100f / Mathf.Max(10f, combatPower), 0.5f, 10f);
            if (tier == CrateTierUtility.Standard) return Mathf.Clamp(Mathf.Sqrt(combatPower) * packWeight, 1f, 18f);
            if (tier == CrateTierUtility.Premium) return Mathf.Clamp(Mathf.Sqrt(combatPower) * 1.35f * packWeight, 2f, 32f);
            return Mathf.Clamp(Mathf.Sqrt(combatPower) * 2f * packWeight, 4f, 60f);
        }

        private static List<PawnKindDef> AllHostileMechKinds()
        {
            return DefDatabase<PawnKindDef>.AllDefsListForReading
                .Where(IsHostileMechKind)
                .ToList();
        }

        private static PawnKindDef PickMechKindByTier(List<PawnKindDef> mechKinds, CrateTier tier, float packMultiplier = 1f)
        {
            if (mechKinds.NullOrEmpty()) return null;

            // Each tier has its own power window. When no mech falls inside it, the whole list is
            // used instead.
            float minCombatPower = tier == CrateTierUtility.Cheap ? 0f
                : tier == CrateTierUtility.Standard ? 20f
                : tier == CrateTierUtility.Premium ? 80f
                : 150f;
            float maxCombatPower = tier == CrateTierUtility.Cheap ? 120f
                : tier == CrateTierUtility.Standard ? 280f
                : tier == CrateTierUtility.Premium ? 520f
                : 2000f;

            List<PawnKindDef> tierMechs = mechKinds
                .Where(kind =>
                {
                    float power = kind.combatPower;
                    return power >= minCombatPower && power <= maxCombatPower;
                })
                .ToList();

            return (tierMechs.Any() ? tierMechs : mechKinds).RandomElementByWeight(kind => MechKindWeight(kind, tier, packMultiplier));
        }

        /// <summary>
        /// Accepts any mechanoid race kind that is neither humanlike nor animal, and no faction is
        /// checked here.
        /// </summary>
        private static bool IsHostileMechKind(PawnKindDef kind)
        {
            if (kind == null || kind.race == null || kind.RaceProps == null) return false;
            if (!kind.RaceProps.IsMechanoid) return false;
            if (kind.RaceProps.Humanlike) return false;
            if (kind.RaceProps.Animal) return false;
            return true;
        }

        private static float MechKindWeight(PawnKindDef kind, CrateTier tier, float packMultiplier = 1f)
        {
            float combatPower = Mathf.Max(1f, kind?.combatPower ?? 1f);
            // Weight is roughly proportional to combat power. Legendary adds a further ×1.25
            // before clamping to 50–2000.
            float rewardWeight = combatPower * PawnKindMultiplierWeight(combatPower, packMultiplier);

            if (tier == CrateTierUtility.Cheap) return Mathf.Clamp(rewardWeight, 1f, 120f);
            if (tier == CrateTierUtility.Standard) return Mathf.Clamp(rewardWeight, 10f, 260f);
            if (tier == CrateTierUtility.Premium) return Mathf.Clamp(rewardWeight, 25f, 520f);
            return Mathf.Clamp(rewardWeight * 1.25f, 50f, 2000f);
        }

        /// <summary>
        /// The soft multiplier is moved 55% of the way from 1 toward its value, with a chance of an
        /// extra nudge of +0.20 or −0.15. For example, a soft value of 1.45 gives 1.2475, with a
        /// 24.75% chance of rising to 1.4475. A base of 5 then rounds to 6 or 7, and the result is
        /// clamped to 1–18.
        /// </summary>
        private static int ApplyPawnPackMultiplier(int baseCount, float packMultiplier)
        {
            float softMultiplier = SoftPawnMultiplier(packMultiplier);
            float variedMultiplier = Mathf.Lerp(1f, softMultiplier, 0.55f);
            if (Rand.Chance(Mathf.Clamp01(Mathf.Abs(variedMultiplier - 1f))))
            {
                variedMultiplier += variedMultiplier > 1f ? 0.20f : -0.15f;
            }
            return Mathf.Clamp(Mathf.RoundToInt(baseCount * variedMultiplier), 1, 18);
        }

        /// <summary>
        /// Difficulty is √power/12, clamped to 0.35–2.2, so power 144 always weighs 1. Raising
        /// difficulty to the power (soft − 1) favours strong kinds when the multiplier is above 1
        /// and weak kinds when it is below. For example, power 400 with a soft value of 1.45 gives
        /// 1.667^0.45 ≈ 1.26.
        /// </summary>
        private static float PawnKindMultiplierWeight(float combatPower, float packMultiplier)
        {
            float softMultiplier = SoftPawnMultiplier(packMultiplier);
            if (Mathf.Abs(softMultiplier - 1f) < 0.01f) return 1f;

            float difficulty = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(1f, combatPower)) / 12f, 0.35f, 2.2f);
            return Mathf.Clamp(Mathf.Pow(difficulty, softMultiplier - 1f), 0.35f, 3f);
        }

        /// <summary>
        /// The normalized multiplier is moved 45% of the way from 1 and clamped to 0.45–2.6. For
        /// example, a normalized value of 2 gives 1.45.
        /// </summary>
        private static float SoftPawnMultiplier(float packMultiplier)
        {
            return Mathf.Clamp(Mathf.Lerp(1f, RewardWeightSetting.NormalizeMultiplier(packMultiplier), 0.45f), 0.45f, 2.6f);
        }
    }
}
