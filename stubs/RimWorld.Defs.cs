// Stand-in for the game's RimWorld def types, enums and [DefOf] classes. The loader fills every
// [DefOf] field from the loaded defs by field name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Verse;
using Verse.Sound;

namespace RimWorld
{
    public enum Tradeability { None, Sellable, Buyable, All }
    public enum ResourceCountPriority { Uncounted, Last, Middle, First }
    public enum QualityCategory { Awful, Poor, Normal, Good, Excellent, Masterwork, Legendary }
    public enum Passion { None, Minor, Major }
    public enum TradeAction { None, PlayerBuys, PlayerSells }
    public enum TradeCurrency { Silver, Favor }
    public enum FactionRelationKind { Hostile, Neutral, Ally }
    public enum KnowledgeAmount { None, Small, Total }
    public enum ArtGenerationContext { Outsider, Colony }

    [Flags]
    public enum WorkTags
    {
        None = 0,
        ManualDumb = 1 << 1,
        ManualSkilled = 1 << 2,
        Violent = 1 << 3,
        Caring = 1 << 4,
        Social = 1 << 5,
        Intellectual = 1 << 7,
        Animals = 1 << 8,
        Artistic = 1 << 9,
        Crafting = 1 << 10,
        Cooking = 1 << 11,
        Firefighting = 1 << 12,
        Cleaning = 1 << 13,
        Hauling = 1 << 14,
        PlantWork = 1 << 15,
        Mining = 1 << 16,
        AllWork = 1 << 22
    }

    public class TraitDegreeData
    {
        public int degree;
        public string label;
        public string description;
        public float commonality = 1f;
        public List<StatModifier> statOffsets;
        public List<StatModifier> statFactors;
    }

    public class TraitDef : Def
    {
        public List<TraitDegreeData> degreeDatas = new List<TraitDegreeData>();
        public WorkTags disabledWorkTags;

        /// <summary>
        /// A degree with no data falls back silently to the first entry here; the game logs an
        /// error before returning the first entry.
        /// </summary>
        public TraitDegreeData DataAtDegree(int degree) => degreeDatas.FirstOrDefault(data => data.degree == degree) ?? degreeDatas.FirstOrDefault();
    }

    public class TraderKindDef : Def
    {
        public List<StockGenerator> stockGenerators = new List<StockGenerator>();

        public bool WillTrade(ThingDef def) => stockGenerators.Any(generator => generator.HandlesThingDef(def));
    }

    public class HistoryEventDef : Def
    {
    }

    public class FactionDef : Def
    {
        public bool isPlayer;
        public bool humanlikeFaction = true;
        public bool permanentEnemy;
        public bool hidden;
        public int startingGoodwill;
        public List<PawnKindDef> pawnKinds = new List<PawnKindDef>();
        public List<string> factionNames = new List<string>();
    }

    public class IncidentCategoryDef : Def
    {
    }

    public class IncidentDef : Def
    {
        public Type workerClass = typeof(IncidentWorker);
        public IncidentCategoryDef category;
        private IncidentWorker worker;

        public IncidentWorker Worker
        {
            get
            {
                if (worker == null)
                {
                    worker = (IncidentWorker)Activator.CreateInstance(workerClass);
                    worker.def = this;
                }
                return worker;
            }
        }
    }

    public class RaidStrategyDef : Def
    {
    }

    public class PawnsArrivalModeDef : Def
    {
    }

    public class MessageTypeDef : Def
    {
        public SoundDef sound;
    }

    public class ConceptDef : Def
    {
    }

    public class CreepJoinerFormKindDef : PawnKindDef
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute
    {
    }

    public static class DefOfHelper
    {
        /// <summary>
        /// Empty in this stub, so using a [DefOf] class before the defs are bound goes unreported;
        /// the game's version warns.
        /// </summary>
        public static void EnsureInitializedInCtor(Type defOf)
        {
        }

        /// <summary>Fills each static def field of every [DefOf] class from the database of its type.</summary>
        public static void RebindAllDefOfs(IEnumerable<Type> types)
        {
            foreach (Type type in types.Where(type => type.IsDefined(typeof(DefOf), false)))
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static).Where(field => typeof(Def).IsAssignableFrom(field.FieldType)))
                {
                    Type database = typeof(DefDatabase<>).MakeGenericType(field.FieldType);
                    object def = database.GetMethod("GetNamedSilentFail").Invoke(null, new object[] { field.Name });
                    if (def == null)
                    {
                        Log.Error("DefOf field " + type.Name + "." + field.Name + " has no loaded def.");
                    }
                    field.SetValue(null, def);
                }
            }
        }
    }

    [DefOf] public static class ThingDefOf { public static ThingDef Silver; public static ThingDef Fire; public static ThingDef ActiveDropPod; public static ThingDef Human; public static ThingDef MinifiedThing; }
    [DefOf] public static class DamageDefOf { public static DamageDef Bomb; public static DamageDef Flame; }
    [DefOf] public static class FactionDefOf { public static FactionDef PlayerColony; public static FactionDef Pirate; public static FactionDef PirateWaster; public static FactionDef Mechanoid; public static FactionDef Insect; public static FactionDef Entities; }
    [DefOf] public static class FleshTypeDefOf { public static FleshTypeDef Insectoid; public static FleshTypeDef Mechanoid; }
    [DefOf] public static class IncidentCategoryDefOf { public static IncidentCategoryDef ThreatBig; }
    [DefOf] public static class IncidentDefOf { public static IncidentDef RaidEnemy; }
    [DefOf] public static class LetterDefOf { public static LetterDef NeutralEvent; public static LetterDef ThreatBig; public static LetterDef ThreatSmall; public static LetterDef NegativeEvent; public static LetterDef PositiveEvent; }
    [DefOf] public static class MentalStateDefOf { public static MentalStateDef ManhunterPermanent; }
    [DefOf] public static class MessageTypeDefOf { public static MessageTypeDef NegativeEvent; public static MessageTypeDef NeutralEvent; public static MessageTypeDef PositiveEvent; public static MessageTypeDef RejectInput; public static MessageTypeDef ThreatBig; public static MessageTypeDef ThreatSmall; }
    [DefOf] public static class PawnCapacityDefOf { public static PawnCapacityDef Consciousness; public static PawnCapacityDef Manipulation; public static PawnCapacityDef Moving; public static PawnCapacityDef Talking; }
    [DefOf] public static class PawnKindDefOf { public static PawnKindDef Colonist; }
    [DefOf] public static class PawnsArrivalModeDefOf { public static PawnsArrivalModeDef EdgeWalkIn; }
    [DefOf] public static class RaidStrategyDefOf { public static RaidStrategyDef ImmediateAttack; }
    [DefOf] public static class SkillDefOf { public static SkillDef Shooting; }
    [DefOf] public static class TrainableDefOf { public static TrainableDef Tameness; }
    [DefOf] public static class ConceptDefOf { public static ConceptDef OpeningComms; }
    [DefOf] public static class StatDefOf { public static StatDef MarketValue; }
}
