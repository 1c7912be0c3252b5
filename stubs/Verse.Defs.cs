// Stand-in for the game's def types in Verse: the data the game loads from XML. Only the fields
// and derived properties that the mod reads; values come from the def files in Data/ and the mod.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse
{
    public enum ThingCategory { None, Pawn, Item, Building, Plant, Projectile, Filth, Gas, Mote, Ethereal }
    public enum TechLevel { Undefined, Animal, Neolithic, Medieval, Industrial, Spacer, Ultra, Archotech }
    public enum Intelligence { Animal, ToolUser, Humanlike }
    public enum DestroyMode { Vanish, KillFinalize, Deconstruct, Refund }
    public enum Gender { None, Male, Female }

    public class StatModifier
    {
        public StatDef stat;
        public float value;
    }

    public class ThingDefCountClass
    {
        public ThingDef thingDef;
        public int count;
    }

    public class StatDef : Def
    {
        public float defaultBaseValue;
    }

    public class ThingCategoryDef : Def
    {
    }

    public class StuffCategoryDef : Def
    {
    }

    public class FleshTypeDef : Def
    {
    }

    public class RaceProperties
    {
        public Intelligence intelligence = Intelligence.Animal;
        public FleshTypeDef fleshType;
        public bool predator;
        public float baseBodySize = 1f;
        public bool canBecomeShambler;

        public bool Humanlike => intelligence == Intelligence.Humanlike;
        public bool IsMechanoid => fleshType?.defName == "Mechanoid";
        public bool Insect => fleshType?.defName == "Insectoid";
        public bool Animal => !Humanlike && !IsMechanoid && intelligence == Intelligence.Animal;
        public bool IsFlesh => !IsMechanoid;
        public bool IsAnomalyEntity => fleshType?.defName == "EntityFlesh";
        public FleshTypeDef FleshType => fleshType;
    }

    public class BuildingProperties
    {
        public bool isNaturalRock;
    }

    public class PlantProperties
    {
        public float growDays = 5f;
    }

    public class IngestibleProperties
    {
        public float nutrition;
        public bool isDrug;

        public float CachedNutrition => nutrition;
    }

    public class StuffProperties
    {
        public List<StuffCategoryDef> categories = new List<StuffCategoryDef>();
        public float marketValueFactor = 1f;
    }

    public class ApparelProperties
    {
        public List<string> tags = new List<string>();
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public ThingCategory category = ThingCategory.Item;
        public TechLevel techLevel;
        public int stackLimit = 1;
        public Tradeability tradeability = Tradeability.All;
        public List<StatModifier> statBases = new List<StatModifier>();
        public RaceProperties race;
        public BuildingProperties building;
        public PlantProperties plant;
        public IngestibleProperties ingestible;
        public StuffProperties stuffProps;
        public ApparelProperties apparel;
        public List<ThingDefCountClass> costList;
        public List<StuffCategoryDef> stuffCategories;
        public List<ThingCategoryDef> thingCategories = new List<ThingCategoryDef>();
        public List<string> tradeTags = new List<string>();
        public List<string> weaponTags = new List<string>();
        public List<CompProperties> comps = new List<CompProperties>();
        public bool isTechHediff;
        public bool mineable;
        public bool minifiable;
        public bool hasInteractionCell;
        public bool useHitPoints = true;
        public ResourceCountPriority resourceReadoutPriority = ResourceCountPriority.Uncounted;

        public float GetStatValueAbstract(string statName)
        {
            StatModifier modifier = statBases?.FirstOrDefault(stat => stat.stat?.defName == statName);
            return modifier?.value ?? DefDatabase<StatDef>.GetNamedSilentFail(statName)?.defaultBaseValue ?? 0f;
        }

        /// <summary>The market value stat, or the summed value of the cost list when none is set.</summary>
        public float BaseMarketValue
        {
            get
            {
                if (statBases != null && statBases.Any(stat => stat.stat?.defName == "MarketValue"))
                {
                    return GetStatValueAbstract("MarketValue");
                }
                // When no market value stat is set, this stub sums only the cost list, while the
                // game's market value stat also counts the work needed to make the thing.
                return costList?.Sum(cost => cost.count * (cost.thingDef?.BaseMarketValue ?? 0f)) ?? 0f;
            }
        }

        public bool MadeFromStuff => !stuffCategories.NullOrEmpty();
        public bool Minifiable => minifiable;
        /// <summary>
        /// This stub treats items with weapon tags as weapons and a weapon without a Melee tag as
        /// ranged, while the game decides both from the def's verbs and tools.
        /// </summary>
        public bool IsWeapon => category == ThingCategory.Item && !weaponTags.NullOrEmpty();
        public bool IsRangedWeapon => IsWeapon && !weaponTags.Contains("Melee");
        public bool IsApparel => apparel != null;
        public bool IsCorpse => typeof(Corpse).IsAssignableFrom(thingClass);
        public bool IsIngestible => ingestible != null;
        public bool IsDrug => ingestible != null && ingestible.isDrug;
        public bool IsMeat => InCategory("MeatRaw");
        public bool IsMedicine => InCategory("Medicine");
        public bool IsStuff => stuffProps != null;
        public bool CountAsResource => resourceReadoutPriority != ResourceCountPriority.Uncounted;
        public ThingCategoryDef FirstThingCategory => thingCategories?.FirstOrDefault();
        /// <summary>
        /// Every item counts as haulable in this stub, while the game reads the def's haulable
        /// flags instead.
        /// </summary>
        public bool EverHaulable => category == ThingCategory.Item;

        public bool HasComp(Type compClass) => comps.Any(comp => compClass.IsAssignableFrom(comp.compClass));

        private bool InCategory(string categoryName) => thingCategories != null && thingCategories.Any(cat => cat?.defName == categoryName);
    }

    public class PawnKindDef : Def
    {
        public ThingDef race;
        public float combatPower = 100f;
        public FactionDef defaultFactionType;
        public RulePackDef nameMaker;
        public RulePackDef nameMakerFemale;
        public bool isFighter = true;

        public RaceProperties RaceProps => race?.race;
    }

    public class RulePackDef : Def
    {
        public List<string> names = new List<string>();
    }

    public class HediffCompProperties
    {
        public Type compClass;
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public float initialSeverity = 1f;
        public List<HediffCompProperties> comps = new List<HediffCompProperties>();
    }

    public class SkillDef : Def
    {
    }

    public class DamageDef : Def
    {
    }

    public class MentalStateDef : Def
    {
    }

    public class LetterDef : Def
    {
    }

    public class JobDef : Def
    {
        public Type driverClass;
        public string reportString = "";
    }

    public class PawnCapacityDef : Def
    {
    }

    public class TrainableDef : Def
    {
    }
}
