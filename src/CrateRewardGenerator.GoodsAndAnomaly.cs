/*
 * Builds crate contents as lists of Things for stolen-goods, rare-goods and anomaly rolls. The
 * item packs sort candidate defs into named groups by defName substrings and categories. They pick
 * a group by tier-scaled weight, then an item inside that group, and size stacks so the running
 * value lands within ten percent of a target. Anomaly crates roll once to choose between a creep
 * joiner plus items, hostile entity pawns, or budgeted items that may be swapped for an unnatural
 * corpse. Pawns and corpses produced by firing incidents on the live map are despawned before
 * being returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using Verse.Sound;
using UnityEngine;

namespace BlackMarketCrates;
public static partial class CrateRewardGenerator
{
    /// <summary>
    /// Maps a def to its rare-goods group, and the first matching test wins, so order matters. A
    /// def named with "Psylink" that is also apparel lands in "psytrainer", never "rareEquipment".
    /// The lance and targeter names are tested before IsWeapon/IsApparel so those devices count as
    /// "utilityWeapon".
    /// </summary>
    private static string RareGoodsGroupKey(ThingDef def)
    {
        if (def == null)
        {
            return "otherRare";
        }

        // A null defName becomes empty, so every substring test below simply fails instead of
        // throwing.
        string name = def.defName ?? string.Empty;
        if (ContainsAny(name, "MechSerum"))
        {
            return "mechSerum";
        }

        if (HasAnyCategory(def, "NeurotrainersPsycast") || ContainsAny(name, "Psytrainer", "Psylink"))
        {
            return "psytrainer";
        }

        if (HasAnyCategory(def, "NeurotrainersSkill") || name.Equals("Neurotrainer", StringComparison.OrdinalIgnoreCase))
        {
            return "skilltrainer";
        }

        if (HasAnyCategory(def, "Techprints") || ContainsAny(name, "Techprint"))
        {
            return "techprint";
        }

        if (IsRareBuildingReward(def) || ContainsAny(name, "Vanometric", "InfiniteChemreactor", "UnstablePowerCell", "VoidBattery"))
        {
            return "rareBuilding";
        }

        if (IsImplantOrBodyPart(def))
        {
            return "archotechBodyPart";
        }

        if (ContainsAny(name, "PersonaCore", "Subpersona", "AIPersonaCore", "Mechlink"))
        {
            return "personaCore";
        }

        if (ContainsAny(name, "OrbitalTargeter", "TornadoGenerator", "PsychicShockLance", "PsychicInsanityLance", "PsychicAnimalPulser", "PsychicSoothePulser"))
        {
            return "utilityWeapon";
        }

        // This sits after the named-device checks, so only weapons and apparel not caught above
        // reach this generic group.
        if (def.IsWeapon || def.IsApparel)
        {
            return "rareEquipment";
        }

        if (ContainsAny(name, "Milira_"))
        {
            return "miliraRare";
        }

        if (HasAnyCategory(def, "Artifacts"))
        {
            return "artifact";
        }

        return "otherRare";
    }

    /// <summary>
    /// Returns a relative weight for picking a group, compared only against the other groups
    /// present in the current pool. Only rareBuilding, personaCore, archotechBodyPart and mechSerum
    /// scale with tier. For example, rareBuilding gives 2.1 × 1.25 = 2.625 at Legendary but 2.1 ×
    /// 0.65 = 1.365 for any tier not listed.
    /// </summary>
    private static float RareGoodsGroupWeight(string key, CrateTier tier)
    {
        // Legendary gives 1.25, Premium 1.05 and Standard 0.85. Every other tier, Cheap included,
        // falls through to 0.65.
        float tierBoost = tier == CrateTierUtility.Legendary ? 1.25f : tier == CrateTierUtility.Premium ? 1.05f : tier == CrateTierUtility.Standard ? 0.85f : 0.65f;
        switch (key)
        {
            case "psytrainer":
                return 3.2f;
            case "skilltrainer":
                return 3.0f;
            case "techprint":
                return 2.8f;
            case "utilityWeapon":
                return 2.6f;
            case "rareBuilding":
                return 2.1f * tierBoost;
            case "rareEquipment":
                return 1.8f;
            case "miliraRare":
                return 1.7f;
            case "personaCore":
                return 1.15f * tierBoost;
            case "archotechBodyPart":
                return 1.05f * tierBoost;
            case "artifact":
                return 0.70f;
            case "mechSerum":
                return 0.42f * tierBoost;
            default:
                return 1.5f;
        }
    }

    /// <summary>
    /// Takes the shared pack weight and cuts it to a quarter for defs flagged by
    /// IsExtremelyRareQuestItem, so they stay possible but uncommon.
    /// </summary>
    private static float RareGoodsItemWeight(ThingDef def, CrateTier tier)
    {
        float weight = PackItemWeight(def, tier, PackValueProfile.Good);
        if (IsExtremelyRareQuestItem(def))
        {
            weight *= 0.25f;
        }

        return weight;
    }

    /// <summary>
    /// Builds the stolen-goods pool, fills it by value, then raises the quality of any item that
    /// has quality to a tier floor.
    /// </summary>
    private static List<Thing> GenerateStolenGoods(int budget, CrateTier tier)
    {
        List<ThingDef> explicitGoods = Defs("MechSerumHealer", "MechSerumResurrector", "AIPersonaCore", "PsylinkNeuroformer", "Mechlink", "ArchotechEye", "ArchotechArm", "ArchotechLeg", "BionicArm", "BionicLeg", "BionicEye", "Apparel_PsychicShockLance", "Apparel_PsychicInsanityLance", "OrbitalTargeterBombardment", "OrbitalTargeterPowerBeam", "TornadoGenerator", "Shell_AntigrainWarhead").ToList();
        // Merges the predicate-built pool with those named defs that pass IsRareRewardDrop.
        // Distinct keeps a def found by both routes from being listed twice, which would double
        // its pick chance.
        List<ThingDef> pool = BuildSpecializedPool(IsStolenGood)
            .Concat(explicitGoods.Where(IsRareRewardDrop))
            .Distinct()
            .ToList();
        // Keeps only defs that satisfy IsStolenGood or appear in the named list, before the tier
        // filter narrows the pool further.
        pool = pool.Where(def => IsStolenGood(def) || explicitGoods.Contains(def)).ToList();
        pool = ApplyTierItemFilter(pool, tier, false);
        // When filtering leaves nothing, the crate falls back to the rare-goods generator with the
        // same budget rather than returning empty.
        if (!pool.Any())
        {
            return GenerateRareGoods(budget, tier);
        }

        List<Thing> things = GenerateGroupedStolenGoodsPack(pool, budget, tier, PackTypeValueMultiplier("stolenGoods"));
        foreach (Thing thing in things)
        {
            CompQuality quality = thing.TryGetComp<CompQuality>();
            if (quality != null)
            {
                // The tier roll is kept unless it is below the floor. Premium is lifted to at
                // least Excellent and Legendary to at least Masterwork, using the enum's order,
                // while other tiers keep whatever was rolled.
                QualityCategory qualityCategory = GenerateTierQuality(tier);
                if (tier == CrateTierUtility.Premium && qualityCategory < QualityCategory.Excellent)
                {
                    qualityCategory = QualityCategory.Excellent;
                }
                else if (tier == CrateTierUtility.Legendary && qualityCategory < QualityCategory.Masterwork)
                {
                    qualityCategory = QualityCategory.Masterwork;
                }

                quality.SetQuality(qualityCategory, ArtGenerationContext.Outsider);
            }
        }

        return things;
    }

    /// <summary>
    /// Adds one stack per pass until the value reaches 90% of the target or the per-tier entry cap
    /// is hit. Each pass adds exactly one Thing, so the loop always ends. With a budget of 1000 and
    /// a multiplier of 1, the target is 1000, so min is 900 and max is 1100.
    /// </summary>
    private static List<Thing> GenerateGroupedStolenGoodsPack(List<ThingDef> pool, int budget, CrateTier tier, float packMultiplier)
    {
        List<Thing> things = new List<Thing>();
        if (pool.NullOrEmpty())
        {
            return things;
        }

        // The floor of 80 keeps tiny budgets usable. A budget of 50 still targets 80, giving a
        // range of 72 to 88.
        int targetValue = Mathf.Max(80, Mathf.RoundToInt(budget * packMultiplier));
        int minValue = Mathf.RoundToInt(targetValue * 0.90f);
        int maxValue = Mathf.RoundToInt(targetValue * 1.10f);
        int totalValue = 0;
        // The cap counts entries, not units: 4 for Cheap or any unlisted tier, 6 for Standard, 8
        // for Premium and 10 for Legendary.
        int maxDistinctItems = tier == CrateTierUtility.Legendary ? 10 : tier == CrateTierUtility.Premium ? 8 : tier == CrateTierUtility.Standard ? 6 : 4;

        while (totalValue < minValue && things.Count < maxDistinctItems)
        {
            int remainingMax = Mathf.Max(1, maxValue - totalValue);
            // Keeps defs whose single unit fits within 120% of the remaining room, or that can
            // stack, since those can be sized down. If nothing qualifies, the whole pool is used
            // so each pass still picks something.
            List<ThingDef> choicePool = pool.Where(def => BudgetMarketValue(def, PackValueProfile.Good) <= remainingMax * 1.20f || def.stackLimit > 1).ToList();
            if (!choicePool.Any())
            {
                choicePool = pool;
            }

            // The pick has two stages: first a group weighted by StolenGoodsGroupWeight, then an
            // item within that group. The 0.10 floor keeps zero-weight items selectable once their
            // group is chosen.
            ThingDef thingDef = choicePool
                .GroupBy(StolenGoodsGroupKey)
                .RandomElementByWeight(grouping => StolenGoodsGroupWeight(grouping.Key, tier))
                .RandomElementByWeight(item => Mathf.Max(0.10f, StolenGoodsItemWeight(item, tier)));

            Thing thing = MakeRewardThing(thingDef);
            float unitValue = BudgetMarketValue(thingDef, PackValueProfile.Good);
            int remainingNeeded = Mathf.Max(minValue - totalValue, 0);
            // Both divisors are floored at 1 to avoid dividing by zero on worthless defs.
            int maxByBudget = Mathf.Max(1, Mathf.FloorToInt(remainingMax / Mathf.Max(unitValue, 1f)));
            int maxForCoverage = Mathf.CeilToInt(Mathf.Max(1, remainingNeeded) / Mathf.Max(unitValue, 1f));
            // Worked case: unit value 200, room 1100 and 900 still needed. maxByBudget is
            // floor(1100 / 200) = 5 and coverage is ceil(900 / 200) = 5. The roll of 1 to 5 is
            // then clamped to the smaller of SoftStackLimit and 5, and never below 1.
            int wantedStack = Mathf.Clamp(Rand.RangeInclusive(1, maxForCoverage), 1, Mathf.Min(SoftStackLimit(thingDef), maxByBudget));
            thing.stackCount = wantedStack;
            things.Add(thing);
            // A stack of 3 at 200 each adds 600, leaving 300 still needed on the next pass.
            totalValue += Mathf.RoundToInt(unitValue * wantedStack);
        }

        return things;
    }

    /// <summary>
    /// Maps a def to its stolen-goods group, and the first match wins. The psychic lances are named
    /// apparel but are tested before IsApparel, so they become "psychicTool" rather than "armor".
    /// "Mechlink" goes to "neuroTech" here, unlike the rare-goods grouping, which puts it with
    /// persona cores.
    /// </summary>
    private static string StolenGoodsGroupKey(ThingDef def)
    {
        if (def == null)
        {
            return "otherStolen";
        }

        string name = def.defName ?? string.Empty;
        if (ContainsAny(name, "MechSerum"))
        {
            return "mechSerum";
        }

        if (ContainsAny(name, "AIPersonaCore", "PersonaCore", "Subpersona"))
        {
            return "personaCore";
        }

        if (ContainsAny(name, "Psylink", "Neuroformer", "Mechlink"))
        {
            return "neuroTech";
        }

        if (HasAnyCategory(def, "BodyPartsArchotech") || ContainsAny(name, "Archotech", "Archo"))
        {
            return "archotechBodyPart";
        }

        if (HasAnyCategory(def, "BodyPartsBionic") || ContainsAny(name, "Bionic"))
        {
            return "bionicBodyPart";
        }

        if (ContainsAny(name, "OrbitalTargeter", "TornadoGenerator"))
        {
            return "targeter";
        }

        if (ContainsAny(name, "Antigrain"))
        {
            return "antigrain";
        }

        if (ContainsAny(name, "PsychicShockLance", "PsychicInsanityLance", "PsychicAnimalPulser", "PsychicSoothePulser"))
        {
            return "psychicTool";
        }

        if (def.IsWeapon)
        {
            return "weapon";
        }

        if (def.IsApparel)
        {
            return "armor";
        }

        if (IsRareBuildingReward(def))
        {
            return "rareBuilding";
        }

        return "otherStolen";
    }

    /// <summary>
    /// Returns relative group weights for stolen goods, with flat weapon and armor weights
    /// dominating. Bionic parts shrink as the tier rises: 2.2 for Standard, Cheap and unlisted
    /// tiers, 1.5 for Premium and 1.15 for Legendary. The scarce groups grow with tierBoost; for
    /// example, mechSerum at Legendary is 0.55 × 1.25 = 0.6875.
    /// </summary>
    private static float StolenGoodsGroupWeight(string key, CrateTier tier)
    {
        float tierBoost = tier == CrateTierUtility.Legendary ? 1.25f : tier == CrateTierUtility.Premium ? 1.08f : tier == CrateTierUtility.Standard ? 0.90f : 0.68f;
        switch (key)
        {
            case "weapon":
                return 3.2f;
            case "armor":
                return 2.8f;
            case "psychicTool":
                return 2.2f;
            case "targeter":
                return 1.8f;
            case "bionicBodyPart":
                return tier == CrateTierUtility.Legendary ? 1.15f : tier == CrateTierUtility.Premium ? 1.50f : 2.20f;
            case "neuroTech":
                return 1.25f * tierBoost;
            case "personaCore":
                return 1.05f * tierBoost;
            case "archotechBodyPart":
                return 0.95f * tierBoost;
            case "mechSerum":
                return 0.55f * tierBoost;
            case "antigrain":
                return 0.45f * tierBoost;
            case "rareBuilding":
                return 1.20f * tierBoost;
            default:
                return 1.0f;
        }
    }

    /// <summary>
    /// Applies the same quarter-weight rule as the rare-goods item weight, on top of the shared
    /// pack weight.
    /// </summary>
    private static float StolenGoodsItemWeight(ThingDef def, CrateTier tier)
    {
        float weight = PackItemWeight(def, tier, PackValueProfile.Good);
        if (IsExtremelyRareQuestItem(def))
        {
            weight *= 0.25f;
        }

        return weight;
    }

    /// <summary>
    /// Makes one roll and splits it into outcome bands per tier. For Cheap, that is 6% creep joiner
    /// plus items, 10% entities and 84% plain items. For Standard, it is 11%, 21%, 50% plain items
    /// and 18% corpse-favoring items. For Premium, it is 16%, 29%, 33% and 22% favoring both corpse
    /// and high value. Any other tier uses 22%, 32%, 26% and 20%.
    /// </summary>
    private static List<Thing> GenerateAnomaly(CrateTier tier, Map map, IntVec3 dropCell)
    {
        // The random budget spans 45% to 155% of the crate price with a floor of 160. It feeds
        // only the item branches; the pawn and entity branches size their own items.
        int anomalyBudget = Mathf.Max(160, Mathf.RoundToInt(tier.Price * Rand.Range(0.45f, 1.55f)));
        float roll = Rand.Value;
        if (tier == CrateTierUtility.Cheap)
        {
            if (roll < 0.06f)
            {
                return GenerateAnomalyPawn(tier, map, dropCell);
            }

            return roll < 0.16f
                ? GenerateAnomalyEntities(tier)
                : GenerateAnomalyItems(anomalyBudget, tier, false, false, map);
        }

        if (tier == CrateTierUtility.Standard)
        {
            if (roll < 0.11f)
            {
                return GenerateAnomalyPawn(tier, map, dropCell);
            }

            return roll < 0.32f
                ? GenerateAnomalyEntities(tier)
                : roll < 0.82f
                    ? GenerateAnomalyItems(anomalyBudget, tier, false, false, map)
                    : GenerateAnomalyItems(anomalyBudget, tier, true, false, map);
        }

        if (tier == CrateTierUtility.Premium)
        {
            if (roll < 0.16f)
            {
                return GenerateAnomalyPawn(tier, map, dropCell);
            }

            return roll < 0.45f
                ? GenerateAnomalyEntities(tier)
                : roll < 0.78f
                    ? GenerateAnomalyItems(anomalyBudget, tier, false, false, map)
                    : GenerateAnomalyItems(anomalyBudget, tier, true, true, map);
        }

        // Every tier not matched above, Legendary included, takes these bands.
        if (roll < 0.22f)
        {
            return GenerateAnomalyPawn(tier, map, dropCell);
        }

        return roll < 0.54f
            ? GenerateAnomalyEntities(tier)
            : roll < 0.80f
                ? GenerateAnomalyItems(anomalyBudget, tier, false, false, map)
                : GenerateAnomalyItems(anomalyBudget, tier, true, true, map);
    }

    /// <summary>
    /// Builds a half-price item pack of at least 220, then adds the creep joiner if one could be
    /// made. When the incident fails, the crate still holds the items.
    /// </summary>
    private static List<Thing> GenerateAnomalyPawn(CrateTier tier, Map map, IntVec3 dropCell)
    {
        List<Thing> things = GenerateAnomalyItems(Mathf.Max(220, tier.Price / 2), tier, false, false, map);
        Pawn creepJoiner = TryGenerateCreepJoinerAtDropCell(map, dropCell);
        if (creepJoiner != null)
        {
            things.Add(creepJoiner);
        }

        return things;
    }

    /// <summary>
    /// When favorKnownCorpse is set, there is a 60% chance to replace the whole pack with one
    /// unnatural corpse. Otherwise the chance is 4%, 7%, 9% or 11% by tier. If no corpse can be
    /// made, including whenever map is null, the budgeted items are generated instead.
    /// </summary>
    private static List<Thing> GenerateAnomalyItems(int budget, CrateTier tier, bool favorKnownCorpse, bool favorHighValue, Map map = null)
    {
        List<ThingDef> anomalyItemPool = BuildAnomalyItemPool();
        if (!anomalyItemPool.Any())
        {
            return GenerateJunk(tier);
        }

        // The budget is rolled between 75% and 140% of the input with a floor of 120. It is then
        // scaled by ValueMultiplier for the chosen profile and floored again at 50 before filling.
        int anomalyItemBudget = Mathf.Max(120, Mathf.RoundToInt(budget * Rand.Range(0.75f, 1.40f)));
        PackValueProfile profile = favorHighValue ? PackValueProfile.High : PackValueProfile.Good;
        if (Rand.Chance(favorKnownCorpse ? 0.60f : tier == CrateTierUtility.Cheap ? 0.04f : tier == CrateTierUtility.Standard ? 0.07f : tier == CrateTierUtility.Premium ? 0.09f : 0.11f))
        {
            Thing corpse = TryGenerateUnnaturalCorpse(map);
            if (corpse != null)
            {
                return new List<Thing> { corpse };
            }
        }

        // The filled list passes through CapAnomalySpecialItems with a limit of 5.
        return CapAnomalySpecialItems(GenerateAnomalyThingsByBudget(anomalyItemPool, Mathf.Max(50, Mathf.RoundToInt(anomalyItemBudget * ValueMultiplier(tier, profile))), tier, profile), 5);
    }

    /// <summary>
    /// Captures the pawns spawned before firing the creep joiner incident so the newly arrived
    /// joiner can be told apart afterwards. Despawning it lets the pawn be placed in the crate
    /// instead of remaining on the map.
    /// </summary>
    private static Pawn TryGenerateCreepJoinerAtDropCell(Map map, IntVec3 dropCell)
    {
        if (map == null)
        {
            return null;
        }

        HashSet<Pawn> before = new HashSet<Pawn>(map.mapPawns.AllPawnsSpawned);
        IncidentDef def = DefDatabase<IncidentDef>.GetNamedSilentFail("CreepJoinerJoin");
        if (def == null)
        {
            return null;
        }

        // The target is set to this map explicitly, so the incident runs on the map whose pawns
        // were captured.
        IncidentParms parms = StorytellerUtility.DefaultParmsNow(def.category, map);
        parms.target = map;
        if (!def.Worker.TryExecute(parms))
        {
            return null;
        }

        // Takes the first new spawned pawn that has a creepjoiner tracker. Other pawns that appear
        // during the incident are ignored.
        Pawn created = map.mapPawns.AllPawnsSpawned
            .Where(candidate => candidate != null && !before.Contains(candidate) && candidate.creepjoiner != null)
            .FirstOrDefault();
        if (created == null)
        {
            return null;
        }

        created.DeSpawn();
        return created;
    }

    /// <summary>
    /// Tries the arrival incident first and only builds a corpse by hand when that returns null.
    /// </summary>
    private static Thing TryGenerateUnnaturalCorpse(Map map)
    {
        Thing viaIncident = TryGenerateUnnaturalCorpseViaIncident(map);
        return viaIncident ?? TryGenerateUnnaturalCorpseDirect(map);
    }

    private static Thing TryGenerateUnnaturalCorpseViaIncident(Map map)
    {
        if (map == null)
        {
            return null;
        }

        // Same before-and-after pattern as the creep joiner: snapshot the existing corpses, fire
        // the incident, then look for one that was not there before.
        HashSet<Thing> before = new HashSet<Thing>(map.listerThings.ThingsInGroup(ThingRequestGroup.Corpse));
        IncidentDef def = DefDatabase<IncidentDef>.GetNamedSilentFail("UnnaturalCorpseArrival");
        if (def == null)
        {
            return null;
        }

        IncidentParms parms = StorytellerUtility.DefaultParmsNow(def.category, map);
        parms.target = map;
        if (!def.Worker.TryExecute(parms))
        {
            return null;
        }

        // A new corpse qualifies by its runtime type name or by its defName, so either form of
        // identification is enough.
        Thing created = map.listerThings.ThingsInGroup(ThingRequestGroup.Corpse)
            .OfType<Thing>()
            .Where(candidate => candidate != null && !before.Contains(candidate) && candidate.def != null)
            .FirstOrDefault(candidate => candidate.GetType().FullName == "Verse.UnnaturalCorpse"
                || candidate.def.defName == "UnnaturalCorpse");
        if (created != null && created.Spawned)
        {
            created.DeSpawn();
        }

        return created;
    }

    /// <summary>
    /// Generates a player-faction colonist, kills it, makes an unnatural corpse of it and spawns
    /// that on a standable cell within 8 of the map centre, falling back to the centre itself. The
    /// tracker is created with the pawn and the corpse and then linked back to the corpse when it
    /// is an UnnaturalCorpse. Like the incident path, the corpse is despawned before it is
    /// returned, so it can go into the crate.
    /// </summary>
    private static Thing TryGenerateUnnaturalCorpseDirect(Map map)
    {
        if (map == null)
        {
            return null;
        }

        Pawn pawn = PawnGenerator.GeneratePawn(PawnKindDefOf.Colonist, Faction.OfPlayer);
        if (pawn == null)
        {
            return null;
        }

        IntVec3 dropCell = CellFinder.RandomClosewalkCellNear(map.Center, map, 8, c => c.Standable(map));
        if (!dropCell.IsValid)
        {
            dropCell = map.Center;
        }

        // Killing the pawn is what produces pawn.Corpse, a plain one, which is then turned into an
        // unnatural corpse; if no corpse results, null is returned and the caller falls back to
        // items.
        pawn.Kill(null);
        Thing corpse = pawn.Corpse == null ? null : AnomalyUtility.MakeUnnaturalCorpse(pawn);
        if (corpse == null)
        {
            return null;
        }

        GenSpawn.Spawn(corpse, dropCell, map);
        UnnaturalCorpseTracker tracker = new UnnaturalCorpseTracker(pawn, corpse as UnnaturalCorpse);
        if (corpse is UnnaturalCorpse unnaturalCorpse)
        {
            unnaturalCorpse.LinkToTracker(tracker);
        }

        corpse.DeSpawn();
        return corpse;
    }

    /// <summary>
    /// Generates AnomalyEntityCount pawns in the entity faction, skipping any null picks. If no
    /// kinds exist or nothing was produced, it returns a half-price item pack instead. That
    /// fallback is called without a map, so its corpse roll can never succeed.
    /// </summary>
    private static List<Thing> GenerateAnomalyEntities(CrateTier tier)
    {
        List<PawnKindDef> entityKinds = AnomalyEntityKinds();
        if (entityKinds.NullOrEmpty())
        {
            return GenerateAnomalyItems(Mathf.Max(220, tier.Price / 2), tier, false, false);
        }

        List<Thing> things = new List<Thing>();
        int count = AnomalyEntityCount(tier);
        for (int i = 0; i < count; i++)
        {
            PawnKindDef entityKind = PickAnomalyEntityKind(entityKinds, tier);
            if (entityKind == null)
            {
                continue;
            }

            Pawn pawn = PawnGenerator.GeneratePawn(entityKind, Faction.OfEntities);
            if (pawn != null)
            {
                things.Add(pawn);
            }
        }

        return things.Any() ? things : GenerateAnomalyItems(Mathf.Max(220, tier.Price / 2), tier, false, false);
    }

    /// <summary>
    /// Works like the stolen-goods filler: aim for 90% to 110% of the budget, with an entry cap of
    /// 7, 9, 11 or 14 by tier. With a budget of 1000, min is 900 and max is 1100. Each pass adds
    /// one Thing, so the cap always ends the loop.
    /// </summary>
    private static List<Thing> GenerateAnomalyThingsByBudget(List<ThingDef> pool, int budget, CrateTier tier, PackValueProfile profile)
    {
        if (pool.NullOrEmpty())
        {
            return new List<Thing>();
        }

        List<Thing> things = new List<Thing>();
        int minValue = Mathf.RoundToInt(budget * 0.90f);
        int maxValue = Mathf.RoundToInt(budget * 1.10f);
        int totalValue = 0;
        int maxDistinctItems = tier == CrateTierUtility.Legendary ? 14 : tier == CrateTierUtility.Premium ? 11 : tier == CrateTierUtility.Standard ? 9 : 7;
        while (totalValue < minValue && things.Count < maxDistinctItems && pool.Any())
        {
            int remainingMax = Mathf.Max(1, maxValue - totalValue);
            // Defs limited to one unit are always allowed. Others must fit within 115% of the
            // remaining room by base value or be stackable. An empty filter falls back to the full
            // pool on the next line.
            List<ThingDef> choicePool = pool.Where(def => SpecialCargoStackLimit(def) <= 1 || def.BaseMarketValue <= remainingMax * 1.15f || def.stackLimit > 1).ToList();
            ThingDef def = (choicePool.Any() ? choicePool : pool).RandomElementByWeight(d => AnomalyItemWeight(d, tier, profile));
            Thing thing = MakeRewardThing(def);
            int specialLimit = SpecialCargoStackLimit(def);
            // Only defs whose special limit exceeds 1 are stacked, using the same budget and
            // coverage clamp as the stolen-goods pack; everything else is a single unit.
            if (specialLimit > 1)
            {
                int maxByBudget = Mathf.Max(1, Mathf.FloorToInt(remainingMax / Mathf.Max(thing.MarketValue, 1f)));
                int remainingNeeded = Mathf.Max(minValue - totalValue, 0);
                int maxByCoverage = Mathf.CeilToInt(Mathf.Max(1, remainingNeeded) / Mathf.Max(thing.MarketValue, 1f));
                thing.stackCount = Mathf.Clamp(Rand.RangeInclusive(1, maxByCoverage), 1, Mathf.Min(specialLimit, maxByBudget));
            }
            else
            {
                thing.stackCount = 1;
            }

            things.Add(thing);
            totalValue += Mathf.RoundToInt(thing.MarketValue * thing.stackCount);
        }

        return things;
    }

    /// <summary>
    /// Forces a limit of 1 for defs flagged by IsLimitedAnomalySpecial and defers to
    /// SpecialRewardStackLimit otherwise.
    /// </summary>
    private static int SpecialCargoStackLimit(ThingDef def)
    {
        return IsLimitedAnomalySpecial(def) ? 1 : SpecialRewardStackLimit(def);
    }

    private static List<PawnKindDef> AnomalyEntityKinds()
    {
        return DefDatabase<PawnKindDef>.AllDefsListForReading
            .Where(IsAnomalyEntityKind)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Rejects null kinds, kinds without positive combat power and creep joiner forms. Any
    /// exception from reading race properties is treated as "not an entity", so one broken def
    /// cannot abort the scan.
    /// </summary>
    private static bool IsAnomalyEntityKind(PawnKindDef kind)
    {
        if (kind == null || kind.combatPower <= 0f || kind is CreepJoinerFormKindDef)
        {
            return false;
        }

        try
        {
            return kind.RaceProps?.IsAnomalyEntity ?? false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Narrows the kinds to a per-tier combat power window before the weighted pick: 0 to 90 for
    /// Cheap, 35 to 220 for Standard, 70 to 700 for Premium and 120 to 5200 for Legendary. The
    /// caller skips the iteration when this returns null.
    /// </summary>
    private static PawnKindDef PickAnomalyEntityKind(List<PawnKindDef> kinds, CrateTier tier)
    {
        List<PawnKindDef> filtered = FilterPawnKindsByCombatPower(
            kinds,
            tier,
            cheapMin: 0f,
            cheapMax: 90f,
            standardMin: 35f,
            standardMax: 220f,
            premiumMin: 70f,
            premiumMax: 700f,
            legendaryMin: 120f,
            legendaryMax: 5200f);

        return filtered.RandomElementByWeight(kind => AnomalyEntityWeight(kind, tier));
    }

    private static int AnomalyEntityCount(CrateTier tier)
    {
        // Cheap always starts at 1; Standard rolls 1 to 2, Premium 1 to 3, and other tiers 2 to 4.
        // The count is then passed through AdjustPackCountByTier with 0.90 and 1.25.
        int baseCount = tier == CrateTierUtility.Cheap ? 1 : tier == CrateTierUtility.Standard ? Rand.RangeInclusive(1, 2) : tier == CrateTierUtility.Premium ? Rand.RangeInclusive(1, 3) : Rand.RangeInclusive(2, 4);
        return AdjustPackCountByTier(baseCount, tier, 0.90f, 1.25f);
    }

    /// <summary>
    /// Cheap favours weak entities with 110 / max(10, cp) clamped to 0.4 to 8, so cp 55 gives 2 and
    /// cp 300 gives 0.4. Higher tiers favour strong ones through the square root of combat power.
    /// Standard uses √100 = 10 for cp 100. Premium uses √400 × 1.35 = 27 for cp 400. Every other
    /// tier uses √900 × 1.8 = 54 for cp 900.
    /// </summary>
    private static float AnomalyEntityWeight(PawnKindDef kind, CrateTier tier)
    {
        float combatPower = Mathf.Max(1f, kind?.combatPower ?? 1f);
        float specialMultiplier = SpecialAnomalyEntityWeightMultiplier(kind, tier);
        if (tier == CrateTierUtility.Cheap)
        {
            return Mathf.Clamp(110f / Mathf.Max(10f, combatPower), 0.4f, 8f) * specialMultiplier;
        }

        if (tier == CrateTierUtility.Standard)
        {
            return Mathf.Clamp(Mathf.Sqrt(combatPower), 1f, 18f) * specialMultiplier;
        }

        if (tier == CrateTierUtility.Premium)
        {
            return Mathf.Clamp(Mathf.Sqrt(combatPower) * 1.35f, 2f, 34f) * specialMultiplier;
        }

        return Mathf.Clamp(Mathf.Sqrt(combatPower) * 1.80f, 4f, 55f) * specialMultiplier;
    }

    /// <summary>
    /// Multiplies the base entity weight by a per-defName factor. Unknown names keep a factor of 1,
    /// and several factors rise with tier so the strongest named entities appear mostly in
    /// Legendary crates.
    /// </summary>
    private static float SpecialAnomalyEntityWeightMultiplier(PawnKindDef kind, CrateTier tier)
    {
        string defName = kind?.defName ?? string.Empty;
        switch (defName)
        {
            case "Nociosphere":
                return tier == CrateTierUtility.Legendary ? 0.18f : 0.08f;
            case "FleshmassNucleus":
                return tier == CrateTierUtility.Legendary ? 0.28f : 0.16f;
            case "Dreadmeld":
                return 0.45f;
            case "Gorehulk":
                return 2.2f;
            case "ShamblerGorehulk":
                return 1.45f;
            case "RA_DarkKnight":
                return tier == CrateTierUtility.Cheap
                    ? 0.20f
                    : tier == CrateTierUtility.Standard
                        ? 1.30f
                        : tier == CrateTierUtility.Premium
                            ? 1.80f
                            : 2.20f;
            case "RA_DarkKnight_Commander":
                return tier == CrateTierUtility.Legendary
                    ? 2.60f
                    : tier == CrateTierUtility.Premium
                        ? 0.35f
                        : 0.02f;
            default:
                return 1f;
        }
    }
}
