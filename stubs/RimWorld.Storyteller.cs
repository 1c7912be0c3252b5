// Stand-in for the game's storyteller: threat points from the colony's wealth, the incident queue
// that fires queued incidents when their tick comes, a raid worker that brings a faction's raiders
// in at the map edge with the incident's letter, and a worker that brings a creep joiner.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI.Group;

namespace RimWorld
{
    public class IncidentParms : IExposable
    {
        public Map target;
        public float points = -1f;
        public Faction faction;
        public bool forced;
        public RaidStrategyDef raidStrategy;
        public PawnsArrivalModeDef raidArrivalMode;
        public string customLetterLabel;
        public string customLetterText;
        public LetterDef customLetterDef;

        public void ExposeData()
        {
            Scribe_References.Look(ref target, "target");
            Scribe_Values.Look(ref points, "points");
            Scribe_References.Look(ref faction, "faction");
            Scribe_Values.Look(ref forced, "forced");
            Scribe_Defs.Look(ref raidStrategy, "raidStrategy");
            Scribe_Defs.Look(ref raidArrivalMode, "raidArrivalMode");
            Scribe_Values.Look(ref customLetterLabel, "customLetterLabel");
            Scribe_Values.Look(ref customLetterText, "customLetterText");
            Scribe_Defs.Look(ref customLetterDef, "customLetterDef");
        }
    }

    public class IncidentWorker
    {
        public IncidentDef def;

        public bool TryExecute(IncidentParms parms) => TryExecuteWorker(parms);

        protected virtual bool TryExecuteWorker(IncidentParms parms) => false;
    }

    /// <summary>Spends the points on the faction's pawn kinds and spawns them hostile at one map edge.</summary>
    public class IncidentWorker_RaidEnemy : IncidentWorker
    {
        /// <summary>
        /// raidStrategy and raidArrivalMode are never read here, and every raid walks in near one
        /// edge cell; the game uses both to choose how raiders arrive and attack.
        /// </summary>
        protected override bool TryExecuteWorker(IncidentParms parms)
        {
            Map map = parms.target;
            if (map == null || parms.faction == null || parms.faction.def.pawnKinds.NullOrEmpty())
            {
                return false;
            }
            if (!CellFinder.TryFindRandomEdgeCellWith(cell => cell.Standable(map), map, 0f, out IntVec3 edge))
            {
                return false;
            }
            Lord lord = new Lord { faction = parms.faction };
            float spent = 0f;
            while (spent < parms.points || lord.ownedPawns.Count == 0)
            {
                PawnKindDef kind = parms.faction.def.pawnKinds.RandomElement();
                Pawn raider = PawnGenerator.GeneratePawn(kind, parms.faction);
                GenSpawn.Spawn(raider, CellFinder.RandomClosewalkCellNear(edge, map, 4), map);
                lord.ownedPawns.Add(raider);
                spent += Mathf.Max(10f, kind.combatPower);
            }
            string text = (parms.customLetterText ?? def.label) + "\n\n" + string.Join("\n", lord.ownedPawns.Select(pawn => pawn.LabelCap));
            Find.LetterStack.ReceiveLetter(parms.customLetterLabel ?? def.label, text, parms.customLetterDef ?? LetterDefOf.ThreatBig, new LookTargets(lord.ownedPawns[0]));
            return true;
        }
    }

    /// <summary>A stranger of a creep-joiner form, without a faction, walks in at a map edge.</summary>
    public class IncidentWorker_CreepJoinerJoin : IncidentWorker
    {
        protected override bool TryExecuteWorker(IncidentParms parms)
        {
            Map map = parms.target;
            PawnKindDef form = DefDatabase<PawnKindDef>.AllDefs.OfType<CreepJoinerFormKindDef>().RandomElementWithFallback();
            if (map == null || form == null || !CellFinder.TryFindRandomEdgeCellWith(cell => cell.Standable(map), map, 0f, out IntVec3 edge))
            {
                return false;
            }
            Pawn joiner = PawnGenerator.GeneratePawn(form);
            joiner.creepjoiner = new Pawn_CreepJoinerTracker();
            GenSpawn.Spawn(joiner, edge, map);
            return true;
        }
    }

    public class QueuedIncident : IExposable
    {
        public IncidentDef def;
        public int fireTick;
        public IncidentParms parms;
        public int retryDurationTicks;

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref fireTick, "fireTick");
            Scribe_Deep.Look(ref parms, "parms");
            Scribe_Values.Look(ref retryDurationTicks, "retryDurationTicks");
        }
    }

    public class IncidentQueue : IExposable
    {
        private List<QueuedIncident> queued = new List<QueuedIncident>();

        public List<QueuedIncident> Queued => queued;

        public bool Add(IncidentDef def, int fireTick, IncidentParms parms, int retryDurationTicks = 0)
        {
            queued.Add(new QueuedIncident { def = def, fireTick = fireTick, parms = parms, retryDurationTicks = retryDurationTicks });
            return true;
        }

        /// <summary>Fires each due incident; one that fails is retried each tick until its retry time runs out.</summary>
        public void IncidentQueueTick()
        {
            int now = Find.TickManager.TicksGame;
            foreach (QueuedIncident incident in queued.Where(incident => incident.fireTick <= now).ToList())
            {
                if (incident.def.Worker.TryExecute(incident.parms) || now > incident.fireTick + incident.retryDurationTicks)
                {
                    queued.Remove(incident);
                }
            }
        }

        public void ExposeData() => Scribe_Collections.Look(ref queued, "queued", LookMode.Deep);
    }

    public class Storyteller : IExposable
    {
        public IncidentQueue incidentQueue = new IncidentQueue();

        public void StorytellerTick() => incidentQueue.IncidentQueueTick();

        public void ExposeData() => Scribe_Deep.Look(ref incidentQueue, "incidentQueue");
    }

    public static class StorytellerUtility
    {
        public static float GlobalPointsMin() => 35f;

        /// <summary>Threat points grow with the map's wealth and its colonists.</summary>
        public static float DefaultThreatPointsNow(Map map)
        {
            // Linear here, unlike the game, which passes wealth through curves and difficulty
            // factors. For example, 10,000 of non-pawn wealth and 3 colonists give 70 + 120 = 190
            // points, and an empty map gives the 35 minimum.
            float wealth = map.AllThings.Where(thing => !(thing is Pawn)).Sum(thing => Mathf.Max(0f, thing.MarketValue) * thing.stackCount);
            return Mathf.Max(GlobalPointsMin(), wealth * 0.007f + map.mapPawns.FreeColonistsSpawned.Count * 40f);
        }

        /// <summary>
        /// A fixed value here; the game derives site threat points from the current threat points.
        /// </summary>
        public static float DefaultSiteThreatPointsNow() => 400f;

        public static IncidentParms DefaultParmsNow(IncidentCategoryDef category, Map target)
        {
            return new IncidentParms { target = target, points = DefaultThreatPointsNow(target) };
        }
    }
}
