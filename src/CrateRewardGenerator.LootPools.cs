/*
 * Sorts every loaded ThingDef into crate loot pools and scores the entries for weighted picks.
 * Pools come from BuildFlexiblePool, which scans the def database and applies a classifier such as
 * IsJunkItem or IsRareGood. Unless the allowModItems setting is on, it then drops content that is
 * not core or official. ApplyTierItemFilter trims a pool by market value for the crate tier, and
 * TierItemWeight and the material helpers turn tier and value into pick weights. MakeRewardThing
 * builds the chosen def. The classifiers test category defNames, exact trade tags and
 * case-insensitive defName substrings, and many of them call one another.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace BlackMarketCrates;

public static partial class CrateRewardGenerator
{
    /// <summary>
    /// Scores a group of material defs that share a key. A null group scores 0.1. The keys leather
    /// and wool are pinned at 0.45, and cloth and stoneBlocks at 3, no matter which defs are in the
    /// group. Any other key takes the highest single-stack weight among its members, with a floor
    /// of 0.1. For example, a group holding ComponentSpacer (1.2) and Gold (2.5) scores 2.5.
    /// </summary>
    private static float MaterialGroupWeight(IGrouping<string, ThingDef> group, CrateTier tier)
    {
        if (group == null)
        {
            return 0.1f;
        }

        // A null key becomes empty so the comparisons below cannot throw. The comparisons are
        // exact and case-sensitive, so "Leather" would not hit the 0.45 branch.
        string key = group.Key ?? string.Empty;
        if (key == "leather" || key == "wool")
        {
            return 0.45f;
        }

        if (key == "cloth" || key == "stoneBlocks")
        {
            return 3f;
        }

        return Mathf.Max(0.1f, group.Max(def => MaterialSingleStackWeight(def, tier)));
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins: dye, then common bulk, then spacer
    /// components, then other valuables. The substring tests are case-insensitive, but
    /// IsCommonBulkMaterial leaves Plasteel out of its "Steel" match, so Plasteel reaches the 2.5
    /// check. ComponentIndustrial skips the ComponentSpacer test and lands on 2.5. Anything
    /// unmatched scores 1.
    /// </summary>
    private static float MaterialSingleStackWeight(ThingDef def, CrateTier tier)
    {
        if (def == null)
        {
            return 0.1f;
        }

        if (IsDyeMaterial(def))
        {
            return 0.45f;
        }

        if (IsCommonBulkMaterial(def))
        {
            return 8f;
        }

        if (def.defName.ContainsAny("ComponentSpacer"))
        {
            return 1.2f;
        }

        if (def.defName.ContainsAny("ComponentIndustrial", "Plasteel", "Uranium", "Gold", "Jade", "Bioferrite", "Gravlite"))
        {
            return 2.5f;
        }

        return 1f;
    }

    /// <summary>
    /// A null def yields a null name, and ContainsAny returns false for null, so a null def is
    /// simply not a dye.
    /// </summary>
    private static bool IsDyeMaterial(ThingDef def)
    {
        string defName = def?.defName;
        return defName.ContainsAny("Dye");
    }

    /// <summary>
    /// Turns market value into a tier-dependent factor. Value is clamped to 0.5–500, and a null def
    /// counts as 1. Higher tiers raise the value to larger exponents, so pricier materials gain
    /// more weight. Any tier other than the three named ones gets the inverse, which favours cheap
    /// stacks. For a value of 100, Legendary gives about 12.6, Premium about 5.0, Standard about
    /// 1.74, and the fallback about 0.2.
    /// </summary>
    private static float MaterialTierValueWeight(ThingDef def, CrateTier tier)
    {
        float value = Mathf.Clamp(def?.BaseMarketValue ?? 1f, 0.5f, 500f);
        if (tier == CrateTierUtility.Legendary)
        {
            return Mathf.Pow(value, 0.55f);
        }

        if (tier == CrateTierUtility.Premium)
        {
            return Mathf.Pow(value, 0.35f);
        }

        if (tier == CrateTierUtility.Standard)
        {
            return Mathf.Pow(value, 0.12f);
        }

        return 1f / Mathf.Pow(value, 0.35f);
    }

    /// <summary>
    /// Creates one Thing for a chosen def. Stuff is only picked for defs made from stuff. A random
    /// valid stuff is tried first, then the def's default.
    /// </summary>
    private static Thing MakeRewardThing(ThingDef def)
    {
        ThingDef stuff = null;
        if (def?.MadeFromStuff == true)
        {
            // If stuff selection throws, stuff stays null and the Thing is still made with no
            // stuff.
            try
            {
                if (!GenStuff.TryRandomStuffFor(def, out stuff))
                {
                    stuff = GenStuff.DefaultStuffFor(def);
                }
            }
            catch
            {
                stuff = null;
            }
        }

        Thing thing = ThingMaker.MakeThing(def, stuff);
        // Only the named rare buildings get minified, so they arrive as portable items. If
        // minifying throws, the bare building Thing is returned instead.
        if (IsRareBuildingReward(def) && def.Minifiable)
        {
            try
            {
                return MinifyUtility.MakeMinified(thing);
            }
            catch
            {
                return thing;
            }
        }

        return thing;
    }

    /// <summary>
    /// Resolves by name through Defs, so any name not loaded is silently dropped. The list is
    /// shorter when DLC or mod content is missing.
    /// </summary>
    private static List<ThingDef> SafeFallbackMaterials()
    {
        return Defs(
            "Steel",
            "WoodLog",
            "ComponentIndustrial",
            "ComponentSpacer",
            "Plasteel",
            "Uranium",
            "Gold",
            "Silver",
            "Jade",
            "Cloth",
            "DevilstrandCloth",
            "Leather_Plain",
            "Neutroamine",
            "Chemfuel",
            "BlocksGranite",
            "BlocksSandstone",
            "BlocksMarble",
            "BlocksSlate",
            "BlocksLimestone",
            "Bioferrite",
            "GravlitePanel");
    }

    /// <summary>
    /// Same silent resolution as the material fallback. The mix of medicine, drugs and bionic or
    /// archotech parts depends on what is loaded.
    /// </summary>
    private static List<ThingDef> SafeFallbackMedical()
    {
        return Defs(
            "MedicineHerbal",
            "MedicineIndustrial",
            "MedicineUltratech",
            "Penoxycyline",
            "Luciferium",
            "WakeUp",
            "GoJuice",
            "BionicArm",
            "BionicLeg",
            "BionicEye",
            "BionicEar",
            "BionicSpine",
            "ArchotechArm",
            "ArchotechLeg",
            "ArchotechEye");
    }

    /// <summary>
    /// Merges the classified junk pool with a named list. The named entries only have to pass
    /// IsDropPodItem. They skip the tradeability, value and mod-content checks of
    /// BuildSpecializedPool, as well as IsJunkItem itself. That is how Chemfuel, which
    /// IsExplosiveLike makes IsJunkItem reject, can still join the pool.
    /// </summary>
    private static List<ThingDef> BuildJunkPool()
    {
        List<ThingDef> specialized = BuildSpecializedPool(IsJunkItem);
        List<ThingDef> fallback = Defs(
            "ChunkSlagSteel",
            "Leather_Plain",
            "Leather_Dog",
            "Leather_Wolf",
            "Leather_Camel",
            "Leather_Fox",
            "Leather_Lizard",
            "Leather_Pig",
            "Leather_Bird",
            "Leather_Bear",
            "Leather_Human",
            "Leather_Light",
            "Leather_Heavy",
            "Leather_Patch",
            "NutrientPasteMeal",
            "BabyFood",
            "Kibble",
            "Hay",
            "Paste",
            "MealNutrientPaste",
            "RawFungus",
            "Chemfuel",
            "FecalSludge",
            "BedPan");

        // Classified defs come first, and Distinct keeps the first copy of any def that appears in
        // both lists.
        return specialized
            .Concat(fallback.Where(def => def != null && IsDropPodItem(def)))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Narrows a pool to items worth enough for the tier. Basic materials are always kept. A null
    /// tier or an empty pool returns the same list unchanged.
    /// </summary>
    private static List<ThingDef> ApplyTierItemFilter(List<ThingDef> pool, CrateTier tier, bool materialsOnly)
    {
        if (tier == null || !pool.Any())
        {
            return pool;
        }

        // Minimum market value per tier: Legendary 40, Premium 18, Standard 6, anything else 0.
        // For a Premium crate, a 10-silver trinket is dropped while Steel stays because it is a
        // basic material.
        float minValue = tier == CrateTierUtility.Legendary
            ? 40f
            : tier == CrateTierUtility.Premium
                ? 18f
                : tier == CrateTierUtility.Standard
                    ? 6f
                    : 0f;

        List<ThingDef> tierPool = pool
            .Where(def => IsBasicMaterial(def) || def.BaseMarketValue >= minValue)
            .ToList();

        // If the value floor removes everything, the original pool is returned, so a crate is
        // never left with nothing to pick from.
        if (!tierPool.Any())
        {
            return pool;
        }

        // Legendary crates that are not materials-only get a second cut. Only materials, items
        // worth 80 or more, weapons and apparel survive. If that leaves nothing, the first-cut
        // pool is used.
        if (!materialsOnly && tier == CrateTierUtility.Legendary)
        {
            List<ThingDef> valuedOnlyPool = tierPool
                .Where(def => IsBasicMaterial(def) || def.BaseMarketValue >= 80f || def.IsWeapon || def.IsApparel)
                .ToList();

            return valuedOnlyPool.Any() ? valuedOnlyPool : tierPool;
        }

        return tierPool;
    }

    /// <summary>
    /// Adds the shared entry rules before the caller's predicate: the def must be tradeable in some
    /// way and have a positive market value. The mod-content filter is then applied by
    /// BuildFlexiblePool.
    /// </summary>
    private static List<ThingDef> BuildSpecializedPool(Func<ThingDef, bool> predicate)
    {
        return BuildFlexiblePool(def => def != null
            && def.tradeability != Tradeability.None
            && def.BaseMarketValue > 0f
            && predicate(def));
    }

    /// <summary>
    /// Pick weight for non-material items. Value is floored at 1 and raised to 0.75 for Legendary,
    /// 0.45 for Premium and 0.12 for Standard. Any other tier gets the inverse of the 0.45 power,
    /// which favours cheap items. A 400-silver item weighs about 89 on Legendary, about 14.8 on
    /// Premium, about 2.05 on Standard and about 0.068 otherwise.
    /// </summary>
    private static float TierItemWeight(ThingDef def, CrateTier tier)
    {
        float value = Mathf.Max(def.BaseMarketValue, 1f);
        if (tier == CrateTierUtility.Legendary)
        {
            return Mathf.Pow(value, 0.75f);
        }

        if (tier == CrateTierUtility.Premium)
        {
            return Mathf.Pow(value, 0.45f);
        }

        if (tier == CrateTierUtility.Standard)
        {
            return Mathf.Pow(value, 0.12f);
        }

        return 1f / Mathf.Pow(value, 0.45f);
    }

    /// <summary>
    /// Accepts only loose item defs that a drop pod can carry. Living things, corpses, buildings,
    /// plants and mineable rock are excluded. Names containing Blueprint, Frame or Minified are
    /// also excluded, case-insensitively.
    /// </summary>
    private static bool IsDropPodItem(ThingDef def)
    {
        if (def == null)
        {
            return false;
        }

        if (def.IsCorpse || def.race != null || def.building != null || def.plant != null || def.mineable)
        {
            return false;
        }

        if (def.category != ThingCategory.Item)
        {
            return false;
        }

        if (def.defName.IndexOf("Blueprint", StringComparison.OrdinalIgnoreCase) >= 0 ||
            def.defName.IndexOf("Frame", StringComparison.OrdinalIgnoreCase) >= 0 ||
            def.defName.IndexOf("Minified", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Requires one of the material categories, where Manufactured alone is not enough. It then
    /// needs a raw-resource category, a known material name, or a resource or stuff signal. This is
    /// the same test that IsBasicMaterial applies.
    /// </summary>
    private static bool IsMaterialLike(ThingDef def)
    {
        if (def == null)
        {
            return false;
        }

        if (!HasAnyMaterialCategory(def))
        {
            return false;
        }

        return HasAnyCategory(def,
                "ResourcesRaw",
                "StoneBlocks",
                "Textiles",
                "Leathers",
                "Wools",
                "PlantMatter") ||
            IsKnownMaterialDefName(def) ||
            IsModdedResourceMaterial(def);
    }

    /// <summary>
    /// The outer gate for both material tests. Manufactured is included so that components and
    /// similar crafted resources can pass when a later check also recognises them.
    /// </summary>
    private static bool HasAnyMaterialCategory(ThingDef def)
    {
        return HasAnyCategory(def,
            "Manufactured",
            "ResourcesRaw",
            "StoneBlocks",
            "Textiles",
            "Leathers",
            "Wools",
            "PlantMatter");
    }

    /// <summary>
    /// Catches modded resources that lack vanilla categories. Counting as a resource, being stuff,
    /// having stuffProps or a counted readout priority each qualify. So does any listed trade tag,
    /// matched exactly and case-sensitively.
    /// </summary>
    private static bool IsModdedResourceMaterial(ThingDef def)
    {
        if (def == null)
        {
            return false;
        }

        return def.CountAsResource ||
            def.IsStuff ||
            def.stuffProps != null ||
            def.resourceReadoutPriority != ResourceCountPriority.Uncounted ||
            HasAnyTradeTag(def,
                "Resource",
                "Resources",
                "Stuff",
                "Material",
                "RawResource",
                "RawMaterial",
                "Metallic",
                "Stony",
                "Woody",
                "Fabric",
                "Leathery");
    }

    /// <summary>
    /// The listed names must match the whole defName, ignoring case, so GravlitePanel does not
    /// match "Gravlite" here. Leather, Wool and Block match anywhere in the name.
    /// </summary>
    private static bool IsKnownMaterialDefName(ThingDef def)
    {
        if (def == null)
        {
            return false;
        }

        return def.defName.DefNameEqualsAny(
                "Component",
                "ComponentIndustrial",
                "ComponentSpacer",
                "Neutroamine",
                "Chemfuel",
                "Steel",
                "WoodLog",
                "Gold",
                "Silver",
                "Plasteel",
                "Uranium",
                "Jade",
                "Bioferrite",
                "Gravlite",
                "Cloth") ||
            def.defName.ContainsAny("Leather", "Wool", "Block");
    }

    /// <summary>
    /// A basic material that is also none of the special kinds. Wort is excluded by name. Because
    /// IsExplosiveLike matches Chemfuel, Chemfuel never counts as safe.
    /// </summary>
    private static bool IsSafeMaterial(ThingDef def)
    {
        if (def == null)
        {
            return false;
        }

        return IsBasicMaterial(def) &&
            !def.defName.DefNameEqualsAny("Wort") &&
            !def.IsWeapon &&
            !def.IsApparel &&
            !def.IsMeat &&
            !def.IsIngestible &&
            !IsMedicineOrDrug(def) &&
            !IsImplantOrBodyPart(def) &&
            !IsKnowledgeReward(def) &&
            !IsRareGood(def) &&
            !IsExplosiveLike(def) &&
            !IsSpecialOrQuestItem(def);
    }

    /// <summary>
    /// Matches techprints and trainers by category or by name. The "Psychic" substring also catches
    /// any def with Psychic anywhere in its name.
    /// </summary>
    private static bool IsKnowledgeReward(ThingDef def)
    {
        if (def == null)
        {
            return false;
        }

        return HasAnyCategory(def, "Techprints", "Neurotrainers", "NeurotrainersPsycast", "NeurotrainersSkill") ||
            def.defName.ContainsAny("Techprint", "Neurotrainer", "Psytrainer", "Psylink", "Neuroformer", "Psychic");
    }

    /// <summary>
    /// Bulk materials get the heaviest single-stack weight (8). Matching is by substring, so any
    /// defName containing one of these words qualifies (Plasteel, a valuable, aside), as does a
    /// def in one of the listed soft or stone categories.
    /// </summary>
    private static bool IsCommonBulkMaterial(ThingDef def)
    {
        if (def == null)
        {
            return false;
        }

        return (def.defName.ContainsAny("Steel", "WoodLog", "Blocks", "Cloth", "Leather", "Wool", "Stone", "Granite", "Sandstone", "Marble", "Slate", "Limestone") && !def.defName.ContainsAny("Plasteel"))
            || HasAnyCategory(def, "StoneBlocks", "Textiles", "Leathers", "Wools", "PlantMatter");
    }

    /// <summary>
    /// Used as the always-keep rule in ApplyTierItemFilter and as an exclusion in the rare and
    /// stolen goods tests.
    /// </summary>
    private static bool IsBasicMaterial(ThingDef def)
    {
        if (def == null)
        {
            return false;
        }

        return HasAnyMaterialCategory(def) &&
            (HasAnyCategory(def,
                "ResourcesRaw",
                "StoneBlocks",
                "Textiles",
                "Leathers",
                "Wools",
                "PlantMatter") ||
             IsKnownMaterialDefName(def) ||
             IsModdedResourceMaterial(def));
    }

    /// <summary>
    /// Whole-string comparison that ignores case. A null or empty value never matches.
    /// </summary>
    private static bool DefNameEqualsAny(this string value, params string[] parts)
    {
        if (value.NullOrEmpty())
        {
            return false;
        }

        return parts.Any(part => string.Equals(value, part, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns true for defs that should be rejected from an all-items roll. A null def counts as
    /// bad. The checks cover living or placed things, anomaly content, raw food and eggs, building
    /// and unfinished categories, quest items, and name fragments such as Corpse or Wastepack.
    /// </summary>
    private static bool IsBadAllItemRoll(ThingDef def)
    {
        if (def == null)
        {
            return true;
        }

        if (def.IsMeat || def.IsCorpse || def.race != null || def.building != null || def.plant != null)
        {
            return true;
        }

        if (IsAnomalyRelatedAllItem(def))
        {
            return true;
        }

        return HasAnyCategory(def,
                "MeatRaw",
                "PlantFoodRaw",
                "EggsFertilized",
                "Buildings",
                "Unfinished",
                "InertRelics") ||
            IsSpecialOrQuestItem(def) ||
            def.defName.ContainsAny("Corpse", "Blueprint", "Frame", "Minified", "HumanOvum", "HumanEmbryo", "Wastepack");
    }

    /// <summary>
    /// Flags items that should stay eligible as high-end picks. Rare goods, the named rare
    /// buildings and unique or bladelink weapons qualify first. After that, name fragments or
    /// top-tier categories decide.
    /// </summary>
    private static bool IsHighEndAllItem(ThingDef def)
    {
        if (def == null)
        {
            return false;
        }

        string defName = def.defName ?? string.Empty;
        if (IsRareGood(def) || IsRareBuildingReward(def) || IsBladelinkOrUniqueWeapon(def))
        {
            return true;
        }

        // Anomaly-derived consumables, limited-use support items, implants, and reference
        // unlocks should stay visible even though they are not furniture, relics, or weapons.
        if (defName.ContainsAny(
                "MechSerum",
                "PersonaCore",
                "Subpersona",
                "Psylink",
                "Neuroformer",
                "Mechlink",
                "Archotech",
                "Archo",
                "Vanometric",
                "InfiniteChemreactor",
                "UnstablePowerCell",
                "VoidBattery",
                "OrbitalTargeter",
                "TornadoGenerator",
                "Antigrain",
                "PsychicShockLance",
                "PsychicInsanityLance",
                "PsychicAnimalPulser",
                "PsychicSoothePulser",
                "Techprint",
                "Neurotrainer",
                "Psytrainer"))
        {
            return true;
        }

        if (HasAnyCategory(def,
                "BodyPartsArchotech",
                "BodyPartsUltra",
                "Artifacts",
                "Techprints",
                "Neurotrainers",
                "WeaponsUnique",
                "WeaponsMeleeBladelink"))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true for anomaly-related defs, and for a null def. Besides the three helper checks
    /// and the listed categories, it matches fragments of both defName and label, ignoring case.
    /// Bioferrite, which also appears in the fallback materials, counts as anomaly-related here.
    /// </summary>
    private static bool IsAnomalyRelatedAllItem(ThingDef def)
    {
        if (def == null)
        {
            return true;
        }

        string defName = def.defName ?? string.Empty;
        string label = def.label ?? string.Empty;
        if (IsSpecialAnomalyCargo(def) || IsExcludedAnomalyThing(def) || IsDynamicAnomalyThing(def))
        {
            return true;
        }

        if (HasAnyCategory(def,
                "Anomaly",
                "AnomalyItems",
                "AnomalyResources",
                "EntityCodex",
                "StudyItems"))
        {
            return true;
        }

        return defName.ContainsAny(
                "RA_",
                "Anomaly",
                "Anomalous",
                "Shard",
                "Bioferrite",
                "Deadlife",
                "Biomutation",
                "Revenant",
                "Unnatural",
                "Nociosphere",
                "Fleshmass",
                "Ghoul",
                "Void",
                "Monolith",
                "Metalblood",
                "Juggernaut",
                "MindNumb",
                "StrangeBean",
                "BlackberryWine",
                "DustyWatch",
                "SweetCandy") ||
            label.ContainsAny(
                "anomaly",
                "anomalous",
                "shard",
                "bioferrite",
                "deadlife",
                "biomutation",
                "revenant",
                "unnatural",
                "nociosphere",
                "fleshmass",
                "ghoul",
                "void",
                "monolith");
    }

    /// <summary>
    /// Only considers defs in the Foods or FoodMeals categories. Among those, anything worth 65 or
    /// more, anything with at most 0.02 nutrition, or anything with one of the listed name
    /// fragments counts as special.
    /// </summary>
    private static bool IsSpecialFoodAllItem(ThingDef def)
    {
        if (def == null || !HasAnyCategory(def, "Foods", "FoodMeals"))
        {
            return false;
        }

        string defName = def.defName ?? string.Empty;
        if (def.BaseMarketValue >= 65f)
        {
            return true;
        }

        if (def.ingestible != null && def.ingestible.CachedNutrition <= 0.02f)
        {
            return true;
        }

        return defName.ContainsAny("Serum", "Bean", "Needle", "Extract", "Essence", "Special", "Strange", "Anomaly");
    }

    /// <summary>
    /// Junk must be a loose drop-pod item priced above 0 and at most 55. For example, Kibble passes
    /// on its name, while a 60-silver meal fails on price.
    /// </summary>
    private static bool IsJunkItem(ThingDef def)
    {
        if (def == null || !IsDropPodItem(def) || def.BaseMarketValue <= 0f || def.BaseMarketValue > 55f)
        {
            return false;
        }

        // Gear, living things, buildings, plants and rock are rejected even when they are cheap
        // enough.
        if (def.IsWeapon || def.IsApparel || def.IsCorpse || def.race != null || def.building != null || def.plant != null || def.mineable)
        {
            return false;
        }

        if (IsImplantOrBodyPart(def) || IsRareGood(def) || IsSpecialOrQuestItem(def) || IsExplosiveLike(def))
        {
            return false;
        }

        // After the exclusions, junk needs a scrap, textile, food or feed category, or one of the
        // listed name fragments.
        return HasAnyCategory(def, "Chunks", "Textiles", "Leathers", "Wools", "Foods", "FoodMeals", "AnimalFeedRaw") ||
            def.defName.ContainsAny("Chunk", "Slag", "Leather", "Kibble", "Hay", "RawFungus", "BabyFood", "NutrientPaste", "Paste");
    }

    private static bool IsMedicineOrDrug(ThingDef def)
    {
        if (def == null)
        {
            return false;
        }

        // Any one of these is enough: the engine's medicine or drug flags, the Medicine or Drugs
        // category, or a listed name fragment such as GoJuice or Serum.
        return def.IsMedicine || def.IsDrug || HasAnyCategory(def, "Medicine", "Drugs") ||
            def.defName.ContainsAny("Medicine", "Drug", "Luciferium", "Penoxycyline", "WakeUp", "GoJuice", "Yayo", "Flake", "Ambrosia", "Serum");
    }

    private static bool IsImplantOrBodyPart(ThingDef def)
    {
        if (def == null)
        {
            return false;
        }

        // Matches installable parts by tech-hediff flag, Empire implant trade tags, body-part
        // categories or name fragments.
        return def.isTechHediff ||
            HasAnyTradeTag(def, "ImplantEmpireCommon", "ImplantEmpireRoyal") ||
            HasAnyCategory(def, "BodyParts", "BodyPartsMechtech", "BodyPartsProsthetic", "BodyPartsUltra", "BodyPartsArchotech") ||
            def.defName.ContainsAny("Bionic", "Archotech", "Implant", "Prosthetic", "Mechlink", "Neuroformer", "Painstopper", "Joywire");
    }

    /// <summary>
    /// Rare goods must be a drop-pod item or a named rare building, be worth at least 120, and be
    /// neither a basic material nor relic-like. The final decision is left to
    /// IsRareQuestRewardGood.
    /// </summary>
    private static bool IsRareGood(ThingDef def)
    {
        if (def == null || !IsRareRewardDrop(def) || def.BaseMarketValue < 120f || IsBasicMaterial(def) || IsRelicLike(def))
        {
            return false;
        }

        return IsRareQuestRewardGood(def);
    }

    /// <summary>
    /// Stolen goods need a value of at least 180 and must not be anomaly cargo. Implants and rare
    /// quest goods pass at once.
    /// </summary>
    private static bool IsStolenGood(ThingDef def)
    {
        if (def == null || !IsRareRewardDrop(def) || def.BaseMarketValue < 180f || IsBasicMaterial(def) || IsRelicLike(def))
        {
            return false;
        }

        if (IsSpecialAnomalyCargo(def) || IsExcludedAnomalyThing(def))
        {
            return false;
        }

        if (IsImplantOrBodyPart(def) || IsRareQuestRewardGood(def))
        {
            return true;
        }

        // Gear needs extra standing. It must be worth 350 or more, or be unique or bladelink, or
        // carry a high-tier name fragment. For example, a 250-silver rifle with Charge in its name
        // qualifies, while a plain 250-silver rifle does not.
        if (def.IsWeapon || def.IsApparel)
        {
            return def.BaseMarketValue >= 350f ||
                IsBladelinkOrUniqueWeapon(def) ||
                def.defName.ContainsAny("Charge", "Persona", "Archotech", "Archo", "Pulse", "Plasma", "Recon", "Marine", "Cataphract", "Prestige", "ShieldBelt");
        }

        // Remaining non-gear items qualify through special trade tags or exotic name fragments.
        return HasAnyTradeTag(def, "UtilitySpecial", "ExoticMisc") ||
            def.defName.ContainsAny("Targeter", "Tornado", "MechSerum", "PersonaCore", "Subpersona", "Mechlink", "Neuroformer", "Psychic", "Psytrainer", "Archotech", "Archo");
    }

    /// <summary>
    /// Repeats the drop, value and material gates of IsRareGood but not the relic check. The named
    /// rare buildings pass immediately.
    /// </summary>
    private static bool IsRareQuestRewardGood(ThingDef def)
    {
        if (def == null || !IsRareRewardDrop(def) || def.BaseMarketValue < 120f || IsBasicMaterial(def))
        {
            return false;
        }

        if (IsRareBuildingReward(def))
        {
            return true;
        }

        // For weapons and apparel, only uniques, bladelinks or the listed high-tier name fragments
        // count. A high price alone is not enough here.
        if (def.IsWeapon || def.IsApparel)
        {
            return IsBladelinkOrUniqueWeapon(def) ||
                HasAnyCategory(def, "WeaponsUnique", "WeaponsMeleeBladelink") ||
                def.defName.ContainsAny("OrbitalTargeter", "Tornado", "Psychic", "Psytrainer", "Cerebrex", "Archotech", "Archo", "Vanometric", "Possessed", "Anima", "Persona", "Crypto", "Plasma", "Pulse", "Void", "Ultima", "Gungnir", "Mjolnir");
        }

        if (HasAnyCategory(def, "Artifacts", "Techprints", "Neurotrainers") ||
            HasAnyTradeTag(def, "UtilitySpecial", "PsylinkNeuroformer", "GravshipUpgrade"))
        {
            return true;
        }

        // Some explorable drops are modded and may not have reliable categories or trade
        // tags. Recognize the common quest-reward naming used by modern colony invites and
        // anomaly/archotech caches without trying to enumerate every individual mod.
        if (LooksLikeModdedQuestReward(def))
        {
            return true;
        }

        // The final name-based net for non-gear rewards such as serums, chips, seeds and trainers.
        return def.defName.ContainsAny("Serum", "PersonaCore", "Subpersona", "Techprint", "Vanometric", "Infinite", "PsychicEmanator", "Psychic", "Psytrainer", "Psylink", "Neuroformer", "Neurotrainer", "OrbitalTargeter", "Tornado", "Mechlink", "Broadshield", "Gauranlen", "ArcheanSeed", "Archite", "Deathrest", "Polux", "SignalChip", "PowerfocusChip", "NanostructuringChip", "Revenant", "Gravcore", "ShuttleEngine", "Cerebrex");
    }

    /// <summary>
    /// Lets the named rare buildings through even though IsDropPodItem rejects every building.
    /// </summary>
    private static bool IsRareRewardDrop(ThingDef def)
    {
        return IsDropPodItem(def) || IsRareBuildingReward(def);
    }

    /// <summary>
    /// Requires building properties and an exact, case-sensitive defName match against this fixed
    /// list.
    /// </summary>
    private static bool IsRareBuildingReward(ThingDef def)
    {
        if (def?.building == null)
        {
            return false;
        }

        return def.defName == "PsychicEmanator" ||
            def.defName == "VanometricPowerCell" ||
            def.defName == "InfiniteChemreactor" ||
            def.defName == "UnstablePowerCell" ||
            def.defName == "VoidBattery" ||
            def.defName == "VFE_SmallVanometricPowerCell" ||
            def.defName == "VFE_LargeVanometricPowerCell" ||
            def.defName == "VPE_ArchotechViolenceGenerator";
    }

    /// <summary>
    /// An empty or missing defName never matches. Otherwise any listed fragment anywhere in the
    /// name qualifies, ignoring case.
    /// </summary>
    private static bool LooksLikeModdedQuestReward(ThingDef def)
    {
        string defName = def?.defName ?? string.Empty;
        if (defName.Length == 0)
        {
            return false;
        }

        // Be intentionally broad for explorable colony quests. A bad reward here is only a
        // usable elective item, while leaving valuable mod rewards out would make the
        // manual explorable crates feel flatly vanilla-only.
        if (defName.ContainsAny("Archotech", "Archo", "Vanometric", "Persona", "Psytrainer", "Psychic", "Psylink", "Neurotrainer", "Artifact", "Oddity", "Legendary", "Unique", "Exotic", "Ultima", "Possessed", "Anima", "Void", "MechSerum", "Subpersona", "Techprint", "Vanometric", "Infinite", "Isolinear", "OddityFragment", "Archolife", "MechaniteCore", "PsychicCore", "ArcheanSeed", "PoluxSeed", "LootBox", "DiceOf", "StargateMod_GlyphScrap", "ComponentArcho", "ArchoChip", "ArchoModule", "Perplex", "Cortex", "NanoStorage", "NeuralStack", "Coffer", "Crypto"))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// A null def counts as relic-like, which makes the rare and stolen goods tests reject it.
    /// </summary>
    private static bool IsRelicLike(ThingDef def)
    {
        if (def == null)
        {
            return true;
        }

        return HasAnyCategory(def, "InertRelics", "Relics") || def.defName.ContainsAny("Relic");
    }

    /// <summary>
    /// Matches by name fragment, the Bladelink trade tag, or a unique or bladelink weapon category.
    /// </summary>
    private static bool IsBladelinkOrUniqueWeapon(ThingDef def)
    {
        if (def == null)
        {
            return false;
        }

        return def.defName.ContainsAny("Bladelink", "MonoSword", "ZeusHammer", "PlasmaSword", "PersonaWeapon", "Possessed") ||
            HasAnyTradeTag(def, "Bladelink") ||
            HasAnyCategory(def, "WeaponsMeleeBladelink", "WeaponsUnique");
    }

    /// <summary>
    /// A null def counts as special, so IsBadAllItemRoll treats it as bad, while IsJunkItem and
    /// IsSafeMaterial turn it away before this check is reached.
    /// </summary>
    private static bool IsSpecialOrQuestItem(ThingDef def)
    {
        if (def == null)
        {
            return true;
        }

        return HasAnyCategory(def, "Artifacts", "InertRelics", "Relics", "Techprints", "Neurotrainers") ||
            def.defName.ContainsAny("Relic", "GoldenCube", "Shard", "Void", "Cerebrex", "Gravcore", "ShuttleEngine", "MechanoidTransponder", "Revenant", "Nociosphere", "Archonexus", "DustyWatch");
    }

    /// <summary>
    /// Chemfuel and antigrain are listed by name, so they count as explosive here alongside shells,
    /// grenades and rockets.
    /// </summary>
    private static bool IsExplosiveLike(ThingDef def)
    {
        if (def == null)
        {
            return false;
        }

        return HasAnyCategory(def, "MortarShells") ||
            HasAnyTradeTag(def, "MortarShell", "Grenade") ||
            def.defName.ContainsAny("Shell_", "Grenade", "Molotov", "Rocket", "Doomsday", "TripleRocket", "Chemfuel", "Antigrain");
    }

    /// <summary>
    /// Category defNames are compared exactly and case-sensitively. A def with no categories never
    /// matches.
    /// </summary>
    private static bool HasAnyCategory(ThingDef def, params string[] categoryDefNames)
    {
        return def?.thingCategories != null && def.thingCategories.Any(category => category != null && categoryDefNames.Contains(category.defName));
    }

    /// <summary>
    /// Each trade tag must equal one of the given strings exactly. A def with no trade tags never
    /// matches.
    /// </summary>
    private static bool HasAnyTradeTag(ThingDef def, params string[] tags)
    {
        return def?.tradeTags != null && def.tradeTags.Any(tags.Contains);
    }

    /// <summary>
    /// A case-insensitive substring test. A null or empty value never matches.
    /// </summary>
    private static bool ContainsAny(this string value, params string[] parts)
    {
        if (value.NullOrEmpty())
        {
            return false;
        }

        return parts.Any(part => value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Builds a new list from every loaded ThingDef on each call, so the results follow current
    /// defs and settings.
    /// </summary>
    private static List<ThingDef> BuildFlexiblePool(Func<ThingDef, bool> predicate)
    {
        List<ThingDef> pool = DefDatabase<ThingDef>.AllDefsListForReading
            .Where(def => def != null)
            .Where(predicate)
            .ToList();

        // Optional mod drops can reference a mod's generator, which itself needs that mod
        // subscribed even if RimWorld still allows the def to exist. Keep the default safe
        // for non-Royalty players and let players explicitly enable modded loot.
        if (!BlackMarketCratesMod.Settings.allowModItems)
        {
            // The setting is read when the pool is built, so changing it only affects pools built
            // afterwards.
            pool = pool.Where(IsLikelyVanillaThingDef).ToList();
        }

        return pool;
    }

    private static bool IsLikelyVanillaThingDef(ThingDef def)
    {
        // A def with no content pack is treated as vanilla, alongside core and official DLC
        // content.
        return def?.modContentPack == null || def.modContentPack.IsCoreMod || def.modContentPack.IsOfficialMod;
    }

    /// <summary>
    /// Looks up each name without raising an error when it is missing. Unknown names are dropped
    /// and the input order is kept.
    /// </summary>
    private static List<ThingDef> Defs(params string[] defNames)
    {
        return defNames
            .Select(DefDatabase<ThingDef>.GetNamedSilentFail)
            .Where(def => def != null)
            .ToList();
    }
}
