// Stand-in for the game's factions and ideoligions: goodwill between factions bounded at -100..100,
// hostility below -75 goodwill or for permanent enemies, the faction manager, and the ideos that
// pawns follow.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;

namespace RimWorld
{
    public class FactionRelation : IExposable
    {
        public Faction other;
        public int baseGoodwill;

        public void ExposeData()
        {
            Scribe_References.Look(ref other, "other");
            Scribe_Values.Look(ref baseGoodwill, "goodwill");
        }
    }

    public class Faction : IExposable, ILoadReferenceable
    {
        public FactionDef def;
        public int loadID;
        public string name;
        public bool defeated;
        public bool temporary;
        public List<FactionRelation> relations = new List<FactionRelation>();
        public FactionIdeosTracker ideos = new FactionIdeosTracker();

        public static Faction OfPlayer => Find.FactionManager.OfPlayer;
        public static Faction OfEntities => Find.FactionManager.FirstFactionOfDef(FactionDefOf.Entities);
        public static Faction OfMechanoids => Find.FactionManager.FirstFactionOfDef(FactionDefOf.Mechanoid);
        public static Faction OfInsects => Find.FactionManager.FirstFactionOfDef(FactionDefOf.Insect);

        public string Name => name;
        public bool Hidden => def.hidden;
        public bool IsPlayer => def.isPlayer;
        public int PlayerGoodwill => GoodwillWith(OfPlayer);

        public FactionRelationKind PlayerRelationKind => RelationKindWith(OfPlayer);

        public int GoodwillWith(Faction other) => relations.FirstOrDefault(relation => relation.other == other)?.baseGoodwill ?? 0;

        /// <summary>
        /// The kind is worked out from goodwill on each call here, while the game keeps a stored
        /// kind on each relation.
        /// </summary>
        public FactionRelationKind RelationKindWith(Faction other)
        {
            if (other == this)
            {
                return FactionRelationKind.Ally;
            }
            if (def.permanentEnemy || other.def.permanentEnemy)
            {
                return FactionRelationKind.Hostile;
            }
            int goodwill = GoodwillWith(other);
            return goodwill <= -75 ? FactionRelationKind.Hostile : goodwill >= 75 ? FactionRelationKind.Ally : FactionRelationKind.Neutral;
        }

        public bool HostileTo(Faction other) => other != null && other != this && RelationKindWith(other) == FactionRelationKind.Hostile;

        /// <summary>Changes goodwill on both sides, clamped to -100..100; a turn to hostility sends a letter when asked.</summary>
        public bool TryAffectGoodwillWith(Faction other, int goodwillChange, bool canSendMessage = true, bool canSendHostilityLetter = true, HistoryEventDef reason = null, GlobalTargetInfo? lookTarget = null)
        {
            if (other == null || other == this || def.permanentEnemy)
            {
                return false;
            }
            bool wasHostile = HostileTo(other);
            SetGoodwill(other, Mathf.Clamp(GoodwillWith(other) + goodwillChange, -100, 100));
            other.SetGoodwill(this, GoodwillWith(other));
            if (!wasHostile && HostileTo(other) && canSendHostilityLetter)
            {
                Find.LetterStack.ReceiveLetter("Relations change: " + Name, Name + " became hostile (" + (reason?.label ?? "") + ").", LetterDefOf.NegativeEvent);
            }
            return true;
        }

        public void SetGoodwill(Faction other, int goodwill)
        {
            FactionRelation relation = relations.FirstOrDefault(existing => existing.other == other);
            if (relation == null)
            {
                relation = new FactionRelation { other = other };
                relations.Add(relation);
            }
            relation.baseGoodwill = goodwill;
        }

        public string GetUniqueLoadID() => "Faction_" + loadID;

        public override string ToString() => name;

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref loadID, "loadID");
            Scribe_Values.Look(ref name, "name");
            Scribe_Values.Look(ref defeated, "defeated");
            Scribe_Values.Look(ref temporary, "temporary");
            Scribe_Collections.Look(ref relations, "relations", LookMode.Deep);
            Scribe_Deep.Look(ref ideos, "ideos");
        }
    }

    public struct GlobalTargetInfo
    {
    }

    public class FactionIdeosTracker : IExposable
    {
        private Ideo primaryIdeo;

        public Ideo PrimaryIdeo => primaryIdeo;

        /// <summary>
        /// Yields at most the primary ideo; the game's tracker can also hold minor ideos.
        /// </summary>
        public IEnumerable<Ideo> AllIdeos => primaryIdeo == null ? Enumerable.Empty<Ideo>() : new[] { primaryIdeo };

        public void SetPrimary(Ideo ideo) => primaryIdeo = ideo;

        public void ExposeData() => Scribe_References.Look(ref primaryIdeo, "primaryIdeo");
    }

    public class FactionManager : IExposable
    {
        private List<Faction> allFactions = new List<Faction>();

        public List<Faction> AllFactionsListForReading => allFactions;
        public IEnumerable<Faction> AllFactions => allFactions;
        public IEnumerable<Faction> AllFactionsVisible => allFactions.Where(faction => !faction.Hidden);
        public Faction OfPlayer => allFactions.FirstOrDefault(faction => faction.IsPlayer);

        public void Add(Faction faction)
        {
            faction.loadID = allFactions.Count;
            allFactions.Add(faction);
        }

        public Faction FirstFactionOfDef(FactionDef def) => allFactions.FirstOrDefault(faction => faction.def == def);

        public Faction RandomRaidableEnemyFaction() => allFactions.Where(faction => !faction.defeated && !faction.Hidden && faction.HostileTo(OfPlayer) && faction.def.humanlikeFaction).RandomElementWithFallback();

        public void ExposeData() => Scribe_Collections.Look(ref allFactions, "allFactions", LookMode.Deep);
    }

    public class Ideo : IExposable, ILoadReferenceable
    {
        public int id;
        public string name;

        public string GetUniqueLoadID() => "Ideo_" + id;

        public override string ToString() => name;

        public void ExposeData()
        {
            Scribe_Values.Look(ref id, "id");
            Scribe_Values.Look(ref name, "name");
        }
    }

    public class IdeoManager : IExposable
    {
        private List<Ideo> ideos = new List<Ideo>();

        public List<Ideo> IdeosListForReading => ideos;

        public void Add(Ideo ideo)
        {
            ideo.id = ideos.Count;
            ideos.Add(ideo);
        }

        public void ExposeData() => Scribe_Collections.Look(ref ideos, "ideos", LookMode.Deep);
    }
}
