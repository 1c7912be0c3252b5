// Stand-in for the game's things: items, buildings, corpses, fire and their comps, with market
// value, stacks, spawning, destruction, forbidding and labels. Plain but real: values come from defs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RimWorld;

namespace Verse
{
    public interface ILoadReferenceable
    {
        string GetUniqueLoadID();
    }

    public class Thing : IExposable, ILoadReferenceable
    {
        private static int nextId = 1;

        public ThingDef def;
        /// <summary>
        /// The game starts thingIDNumber at -1 and assigns IDs through its ID maker. Here each
        /// construction takes the next value of a static counter, which loading pushes past any
        /// loaded ID.
        /// </summary>
        public int thingIDNumber = nextId++;
        public int stackCount = 1;
        public ThingDef stuff;
        public int HitPoints = 100;
        public bool forbidden;
        private IntVec3 positionInt = IntVec3.Invalid;
        private Map mapInt;
        private Faction factionInt;
        private bool destroyed;

        public IntVec3 Position { get => positionInt; set => positionInt = value; }
        public Map Map => mapInt;
        public Map MapHeld => mapInt;
        public bool Spawned => mapInt != null;
        public bool Destroyed => destroyed;
        public virtual Faction Faction => factionInt;
        public ThingDef Stuff => stuff;
        public int MaxHitPoints => Mathf.RoundToInt(def?.GetStatValueAbstract("MaxHitPoints") is float hp && hp > 0f ? hp : 100f);

        public virtual string LabelNoCount => stuff != null ? stuff.label + " " + def.label : def.label;
        public string Label => stackCount > 1 ? LabelNoCount + " x" + stackCount : LabelNoCount;
        public virtual string LabelShort => LabelNoCount;
        public string LabelCap => Label.CapitalizeFirst();
        public string LabelCapNoCount => LabelNoCount.CapitalizeFirst();

        /// <summary>Value of one unit: the def's value, scaled by its stuff and quality.</summary>
        public virtual float MarketValue
        {
            get
            {
                float value = def.BaseMarketValue;
                if (stuff != null)
                {
                    value += stuff.BaseMarketValue * (stuff.stuffProps?.marketValueFactor ?? 1f) * 10f;
                }
                return value * (TryGetComp<CompQuality>()?.ValueFactor ?? 1f);
            }
        }

        public virtual void SetFaction(Faction faction) => factionInt = faction;

        public virtual void PostMake()
        {
            HitPoints = MaxHitPoints;
        }

        public T TryGetComp<T>() where T : ThingComp => (this as ThingWithComps)?.GetComp<T>();

        /// <summary>
        /// The game's SpawnSetup takes a respawning-after-load flag, not a cell, and also sets up
        /// comps; this only stores the map and cell and registers the thing.
        /// </summary>
        public virtual void SpawnSetup(Map map, IntVec3 cell)
        {
            mapInt = map;
            positionInt = cell;
            map.RegisterThing(this);
        }

        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            mapInt?.DeregisterThing(this);
            mapInt = null;
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (destroyed)
            {
                return;
            }
            if (Spawned)
            {
                DeSpawn(mode);
            }
            destroyed = true;
        }

        /// <summary>Takes count off this stack as a new thing; a whole stack is handed over itself.</summary>
        public virtual Thing SplitOff(int count)
        {
            if (count >= stackCount)
            {
                if (Spawned)
                {
                    DeSpawn();
                }
                return this;
            }
            Thing piece = ThingMaker.MakeThing(def, stuff);
            piece.stackCount = count;
            piece.factionInt = factionInt;
            stackCount -= count;
            return piece;
        }

        public virtual void PreTraded(TradeAction action, Pawn playerNegotiator, ITrader trader)
        {
        }

        /// <summary>
        /// The game passes a DamageInfo and returns a result. Here the amount is rounded up, so
        /// fire's 0.1 × 12 = 1.2 costs 2 hit points.
        /// </summary>
        public virtual void TakeDamage(float amount)
        {
            if (!def.useHitPoints)
            {
                return;
            }
            HitPoints -= Mathf.CeilToInt(amount);
            if (HitPoints <= 0)
            {
                Destroy(DestroyMode.KillFinalize);
            }
        }

        public virtual void Tick()
        {
        }

        public string ThingID => def.defName + thingIDNumber;
        public string GetUniqueLoadID() => "Thing_" + ThingID;

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id");
            nextId = Math.Max(nextId, thingIDNumber + 1);
            Scribe_Defs.Look(ref stuff, "stuff");
            Scribe_Values.Look(ref positionInt, "pos", IntVec3.Invalid);
            Scribe_Values.Look(ref stackCount, "stackCount", 1);
            Scribe_Values.Look(ref HitPoints, "health", 100);
            Scribe_Values.Look(ref forbidden, "forbidden");
            Scribe_References.Look(ref factionInt, "faction");
        }

        public override string ToString() => ThingID;
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void PostExposeData()
        {
        }
    }

    public class ThingWithComps : Thing
    {
        public List<ThingComp> comps = new List<ThingComp>();

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public override void PostMake()
        {
            base.PostMake();
            foreach (CompProperties props in def.comps)
            {
                ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars && comps.Count == 0)
            {
                PostMake();
            }
            foreach (ThingComp comp in comps)
            {
                comp.PostExposeData();
            }
        }
    }

    public class Building : ThingWithComps
    {
    }

    public class Corpse : ThingWithComps
    {
        public Pawn innerPawn;

        public Pawn InnerPawn => innerPawn;
        public override string LabelNoCount => "corpse of " + (innerPawn?.LabelShort ?? "someone");
        public override float MarketValue => (innerPawn?.def.BaseMarketValue ?? 0f) * 0.1f;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref innerPawn, "innerPawn");
        }
    }

    public class UnnaturalCorpse : Corpse
    {
        public UnnaturalCorpseTracker tracker;

        public void LinkToTracker(UnnaturalCorpseTracker tracker) => this.tracker = tracker;
    }

    public class UnnaturalCorpseTracker
    {
        public Pawn haunted;
        public UnnaturalCorpse corpse;

        public UnnaturalCorpseTracker(Pawn pawn, UnnaturalCorpse corpse)
        {
            haunted = pawn;
            this.corpse = corpse;
        }
    }

    public class MinifiedThing : ThingWithComps
    {
        public Thing innerThing;

        public override string LabelNoCount => innerThing?.LabelNoCount + " (packed)";
        public override float MarketValue => innerThing?.MarketValue ?? 0f;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref innerThing, "innerThing");
        }
    }

    public static class MinifyUtility
    {
        public static MinifiedThing MakeMinified(Thing thing)
        {
            MinifiedThing minified = (MinifiedThing)ThingMaker.MakeThing(ThingDefOf.MinifiedThing);
            minified.innerThing = thing;
            return minified;
        }
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            // The game logs an error when the stuff argument does not fit the def; here such stuff
            // is dropped, or a default is picked, without any message.
            thing.stuff = def.MadeFromStuff ? stuff ?? GenStuff.DefaultStuffFor(def) : null;
            thing.PostMake();
            return thing;
        }
    }

    public static class GenStuff
    {
        public static IEnumerable<ThingDef> AllowedStuffsFor(ThingDef def)
        {
            return DefDatabase<ThingDef>.AllDefs.Where(stuff => stuff.IsStuff && def.stuffCategories != null && stuff.stuffProps.categories.Any(def.stuffCategories.Contains));
        }

        public static ThingDef DefaultStuffFor(ThingDef def) => def.MadeFromStuff ? AllowedStuffsFor(def).FirstOrDefault() : null;

        public static bool TryRandomStuffFor(ThingDef def, out ThingDef stuff)
        {
            stuff = def.MadeFromStuff ? AllowedStuffsFor(def).RandomElementWithFallback() : null;
            return !def.MadeFromStuff || stuff != null;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 cell, Map map)
        {
            thing.SpawnSetup(map, cell);
            return thing;
        }
    }

    public static class ForbidUtility
    {
        public static bool IsForbidden(this Thing thing, Faction faction) => faction != null && faction.IsPlayer && thing.forbidden;

        /// <summary>
        /// warnOnFail is ignored, and no forbiddable comp is needed, unlike the game, where
        /// forbidding uses that comp.
        /// </summary>
        public static void SetForbidden(this Thing thing, bool value, bool warnOnFail = true) => thing.forbidden = value;
    }
}

namespace RimWorld
{
    using Verse;

    public class CompQuality : ThingComp
    {
        private QualityCategory quality = QualityCategory.Normal;

        public QualityCategory Quality => quality;

        public float ValueFactor => new[] { 0.5f, 0.75f, 1f, 1.25f, 1.5f, 2.5f, 5f }[(int)quality];

        /// <summary>
        /// The art generation source is ignored; the game passes it on to the thing's art comp.
        /// </summary>
        public void SetQuality(QualityCategory quality, ArtGenerationContext source) => this.quality = quality;

        public override void PostExposeData() => Scribe_Values.Look(ref quality, "quality", QualityCategory.Normal);
    }

    public class CompPowerTrader : ThingComp
    {
        public bool powerOn = true;

        public bool PowerOn => powerOn;

        public override void PostExposeData() => Scribe_Values.Look(ref powerOn, "powerOn", true);
    }

    public class Building_CommsConsole : Building
    {
        public bool CanUseCommsNow => Spawned && (GetComp<CompPowerTrader>()?.PowerOn ?? true);
    }

    public class Building_OrbitalTradeBeacon : Building
    {
    }

    /// <summary>Fire on one cell: it hurts the other things there every 60 ticks, and its size wanders until it burns out.</summary>
    public class Fire : Thing
    {
        public float fireSize = 0.1f;

        public override string LabelNoCount => "fire";

        public override void Tick()
        {
            if (!Spawned || Find.TickManager.TicksGame % 60 != 0)
            {
                return;
            }
            foreach (Thing thing in Position.GetThingList(Map).Where(thing => !(thing is Fire)).ToList())
            {
                thing.TakeDamage(fireSize * 12f);
            }
            // The change per pulse averages -0.04, so fire shrinks over time. Unlike the game's
            // fire, it never spreads to other cells.
            fireSize += Rand.Range(-0.2f, 0.12f);
            if (fireSize <= 0.05f && Spawned)
            {
                Destroy();
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref fireSize, "fireSize", 0.1f);
        }
    }

    public static class FireUtility
    {
        public static bool IsBurning(this Thing thing) => thing.Spawned && thing.Position.GetFirstThing<Fire>(thing.Map) != null;
    }

    public static class AnomalyUtility
    {
        /// <summary>Moves a dead pawn out of its plain corpse into a new, unspawned unnatural corpse.</summary>
        public static UnnaturalCorpse MakeUnnaturalCorpse(Pawn pawn)
        {
            UnnaturalCorpse corpse = (UnnaturalCorpse)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("UnnaturalCorpse"));
            corpse.innerPawn = pawn;
            pawn.Corpse?.Destroy();
            pawn.Corpse = corpse;
            return corpse;
        }
    }
}
