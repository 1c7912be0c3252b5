// Stand-in for the game's pawns and their trackers: name, age, story and traits, skills, health
// with hediffs and capacities, ideo, mind state with mental states, training and jobs. The pawn
// generator in RimWorld fills them from the kind's race and random rolls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RimWorld;
using Verse.AI;

namespace Verse
{
    public class Name : IExposable
    {
        public string first;
        public string nick;
        public string last;

        public string ToStringShort => nick ?? first;
        public string ToStringFull => last == null ? first : first + " '" + nick + "' " + last;

        public void ExposeData()
        {
            Scribe_Values.Look(ref first, "first");
            Scribe_Values.Look(ref nick, "nick");
            Scribe_Values.Look(ref last, "last");
        }
    }

    public class Pawn : ThingWithComps
    {
        public PawnKindDef kindDef;
        public Gender gender;
        public Name Name;
        /// <summary>
        /// The game keeps age in an age tracker rather than a plain field; here it is a bare number
        /// that defaults to 20.
        /// </summary>
        public int ageYears = 20;
        public Pawn_StoryTracker story;
        public Pawn_SkillTracker skills;
        public Pawn_HealthTracker health;
        public Pawn_IdeoTracker ideo;
        public Pawn_MindState mindState;
        public Pawn_TrainingTracker training;
        public Pawn_JobTracker jobs;
        public Pawn_CreepJoinerTracker creepjoiner;
        public Corpse Corpse;

        public RaceProperties RaceProps => def.race;
        public bool Dead => health?.Dead ?? false;
        public bool Downed => health?.Downed ?? false;
        public bool ShouldHaveIdeo => RaceProps.Humanlike && !Dead;
        public override string LabelShort => Name?.ToStringShort ?? kindDef?.label ?? def.label;
        public override string LabelNoCount => Name != null ? Name.ToStringShort + ", " + kindDef?.label : kindDef?.label ?? def.label;
        public MentalStateDef MentalStateDef => mindState?.mentalStateHandler.CurStateDef;

        /// <summary>
        /// The game reads a pawn's value from its market value stat; here it is the def's base
        /// value plus 10 per skill level, so a base of 250 with levels 5 and 8 gives 380.
        /// </summary>
        public override float MarketValue => def.BaseMarketValue + (skills?.skills.Sum(skill => skill.Level * 10f) ?? 0f);

        /// <summary>
        /// The damage argument is ignored, and this only marks the pawn dead, despawns it and
        /// spawns a corpse at its cell; the game's Kill does much more on death, such as dropping
        /// gear and sending notifications.
        /// </summary>
        public void Kill(object dinfo)
        {
            if (Dead)
            {
                return;
            }
            health.Dead = true;
            Map map = Map;
            IntVec3 cell = Position;
            if (Spawned)
            {
                DeSpawn();
            }
            Corpse = (Corpse)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Corpse"));
            Corpse.innerPawn = this;
            if (map != null)
            {
                GenSpawn.Spawn(Corpse, cell, map);
            }
        }

        /// <summary>
        /// The game applies a DamageInfo to body parts as injuries; here a flat amount is summed,
        /// and the pawn dies once the sum reaches the def's MaxHitPoints stat times its body size.
        /// </summary>
        public override void TakeDamage(float amount)
        {
            health.damageTaken += amount;
            if (health.damageTaken >= def.GetStatValueAbstract("MaxHitPoints") * def.race.baseBodySize)
            {
                Kill(null);
            }
        }

        public override void Tick()
        {
            if (!Dead && Spawned)
            {
                jobs?.JobTrackerTick();
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Defs.Look(ref kindDef, "kindDef");
            Scribe_Values.Look(ref gender, "gender");
            Scribe_Deep.Look(ref Name, "name");
            Scribe_Values.Look(ref ageYears, "age");
            Scribe_Deep.Look(ref story, "story");
            Scribe_Deep.Look(ref skills, "skills");
            Scribe_Deep.Look(ref health, "health", this);
            Scribe_Deep.Look(ref ideo, "ideo", this);
            Scribe_Deep.Look(ref mindState, "mindState");
            Scribe_Deep.Look(ref training, "training");
            // The game saves the job tracker; this stub never saves it and builds a fresh, empty
            // one when loading.
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                jobs = new Pawn_JobTracker(this);
            }
        }
    }

    public class Pawn_StoryTracker : IExposable
    {
        public TraitSet traits = new TraitSet();

        /// <summary>
        /// Unlike the game, backstories are not counted here; only the traits' disabled work tags
        /// are combined.
        /// </summary>
        public WorkTags DisabledWorkTagsBackstoryAndTraits => traits.allTraits.Aggregate(WorkTags.None, (tags, trait) => tags | trait.def.disabledWorkTags);

        public void ExposeData() => Scribe_Deep.Look(ref traits, "traits");
    }

    public class SkillRecord : IExposable
    {
        public SkillDef def;
        public int levelInt;
        public Passion passion;
        public bool TotallyDisabled;

        /// <summary>
        /// In the game the getter returns 0 for a totally disabled skill; here it returns the
        /// stored level either way.
        /// </summary>
        public int Level { get => levelInt; set => levelInt = Mathf.Clamp(value, 0, 20); }

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref levelInt, "level");
            Scribe_Values.Look(ref passion, "passion");
            Scribe_Values.Look(ref TotallyDisabled, "disabled");
        }
    }

    public class Pawn_SkillTracker : IExposable
    {
        public List<SkillRecord> skills = new List<SkillRecord>();

        public SkillRecord GetSkill(SkillDef def) => skills.FirstOrDefault(skill => skill.def == def);

        public void ExposeData() => Scribe_Collections.Look(ref skills, "skills", LookMode.Deep);
    }

    public class Hediff : IExposable
    {
        public HediffDef def;
        public Pawn pawn;
        public List<HediffComp> comps = new List<HediffComp>();
        private float severity = 1f;

        /// <summary>
        /// The game's setter clamps to the def's maximum severity and updates the stage; this one
        /// stores any value as given.
        /// </summary>
        public virtual float Severity { get => severity; set => severity = value; }

        public T TryGetComp<T>() where T : HediffComp => comps.OfType<T>().FirstOrDefault();

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref severity, "severity", 1f);
        }
    }

    public class HediffComp
    {
        public Hediff parent;
    }

    public class HediffComp_Disappears : HediffComp
    {
        public int ticksToDisappear;
    }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn)
        {
            Hediff hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.Severity = def.initialSeverity;
            foreach (HediffCompProperties props in def.comps)
            {
                HediffComp comp = (HediffComp)Activator.CreateInstance(props.compClass);
                comp.parent = hediff;
                hediff.comps.Add(comp);
            }
            return hediff;
        }
    }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();

        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(hediff => hediff.def == def);
    }

    /// <summary>Capacities fall with damage taken, and anaesthesia removes consciousness.</summary>
    public class PawnCapacitiesHandler
    {
        private readonly Pawn_HealthTracker health;

        public PawnCapacitiesHandler(Pawn_HealthTracker health)
        {
            this.health = health;
        }

        /// <summary>
        /// The game computes capacities from body parts; here every capacity is 1 minus damage/200.
        /// At 100 damage that gives 0.5, and at 140 it gives 0.3, which counts as downed. An
        /// Anesthetic hediff zeroes every capacity except Moving, so it downs the pawn.
        /// </summary>
        public float GetLevel(PawnCapacityDef capacity)
        {
            if (health.Dead)
            {
                return 0f;
            }
            float level = Mathf.Clamp01(1f - health.damageTaken / 200f);
            if (capacity == PawnCapacityDefOf.Talking && !(health.pawn.RaceProps?.Humanlike ?? false))
            {
                return 0f;
            }
            return health.hediffSet.hediffs.Any(hediff => hediff.def.defName == "Anesthetic") && capacity != PawnCapacityDefOf.Moving ? 0f : level;
        }

        public bool CapableOf(PawnCapacityDef capacity) => GetLevel(capacity) > 0f;
    }

    public class Pawn_HealthTracker : IExposable
    {
        public Pawn pawn;
        public HediffSet hediffSet = new HediffSet();
        public PawnCapacitiesHandler capacities;
        public bool Dead;
        public float damageTaken;

        public Pawn_HealthTracker(Pawn pawn)
        {
            this.pawn = pawn;
            capacities = new PawnCapacitiesHandler(this);
        }

        public bool Downed => !Dead && capacities.GetLevel(PawnCapacityDefOf.Consciousness) <= 0.3f;

        /// <summary>
        /// The game merges a new hediff with a matching one and runs its add hooks; this only
        /// appends, so duplicates pile up.
        /// </summary>
        public void AddHediff(Hediff hediff)
        {
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref Dead, "dead");
            Scribe_Values.Look(ref damageTaken, "damageTaken");
            Scribe_Collections.Look(ref hediffSet.hediffs, "hediffs", LookMode.Deep);
            hediffSet.hediffs ??= new List<Hediff>();
        }
    }

    public class Pawn_MindState : IExposable
    {
        public MentalStateHandler mentalStateHandler = new MentalStateHandler();

        public void ExposeData() => Scribe_Defs.Look(ref mentalStateHandler.CurStateDef, "mentalState");
    }

    public class MentalStateHandler
    {
        public MentalStateDef CurStateDef;

        public bool InMentalState => CurStateDef != null;

        /// <summary>
        /// Only stateDef and forced are used. The game also checks whether the pawn can enter the
        /// state.
        /// </summary>
        public bool TryStartMentalState(MentalStateDef stateDef, string reason = null, bool forced = false, bool forceWake = false, bool causedByMood = false, Pawn otherPawn = null, bool transitionSilently = false)
        {
            if (stateDef == null || (InMentalState && !forced))
            {
                return false;
            }
            CurStateDef = stateDef;
            return true;
        }
    }

    public class Pawn_TrainingTracker : IExposable
    {
        public List<TrainableDef> learned = new List<TrainableDef>();

        /// <summary>
        /// Unlike the game's step-by-step training, this marks the trainable as learned at once,
        /// whatever the trainer or the complete flag.
        /// </summary>
        public void Train(TrainableDef def, Pawn trainer, bool complete = false)
        {
            if (!learned.Contains(def))
            {
                learned.Add(def);
            }
        }

        public void ExposeData() => Scribe_Collections.Look(ref learned, "learned", LookMode.Def);
    }

    public class Pawn_CreepJoinerTracker
    {
    }
}

namespace RimWorld
{
    using Verse;

    public class Trait : IExposable
    {
        public TraitDef def;
        private int degree;

        public Trait()
        {
        }

        public Trait(TraitDef def, int degree = 0)
        {
            this.def = def;
            this.degree = degree;
        }

        public int Degree => degree;
        public string Label => def.DataAtDegree(degree)?.label ?? def.label;

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref degree, "degree");
        }
    }

    public class TraitSet : IExposable
    {
        public List<Trait> allTraits = new List<Trait>();

        public bool HasTrait(TraitDef def) => allTraits.Any(trait => trait.def == def);

        public void GainTrait(Trait trait)
        {
            if (!HasTrait(trait.def))
            {
                allTraits.Add(trait);
            }
        }

        public void ExposeData() => Scribe_Collections.Look(ref allTraits, "allTraits", LookMode.Deep);
    }

    public class Pawn_IdeoTracker : IExposable
    {
        private readonly Pawn pawn;
        private Ideo ideo;
        private float certainty;
        private Ideo cachedIdeo;

        public Pawn_IdeoTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public Ideo Ideo => cachedIdeo;
        public float Certainty => certainty;

        public void SetIdeo(Ideo ideo)
        {
            this.ideo = ideo;
            certainty = Rand.Range(0.5f, 1f);
            RecacheIdeo();
        }

        private void RecacheIdeo() => cachedIdeo = ideo;

        public void ExposeData()
        {
            Scribe_References.Look(ref ideo, "ideo");
            Scribe_Values.Look(ref certainty, "certainty");
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                RecacheIdeo();
            }
        }
    }

    /// <summary>Makes pawns of a kind: race, gender, name, age, traits, skills and trackers.</summary>
    public static class PawnGenerator
    {
        private static readonly string[] FirstNames = { "Ada", "Bram", "Cora", "Dax", "Edda", "Finn", "Gale", "Hux", "Ines", "Jory", "Kai", "Lena", "Milo", "Nia", "Oren", "Pia" };
        private static readonly string[] LastNames = { "Vance", "Holt", "Marsh", "Reyes", "Stroud", "Quill", "Barrow", "Kline" };

        /// <summary>
        /// Unlike the game, this gives no backstories, gear or relations. Names come from the two
        /// fixed lists, with the nickname equal to the first name. Humanlike pawns get skills from
        /// 0 to 12 and random passions.
        /// </summary>
        public static Pawn GeneratePawn(PawnKindDef kind, Faction faction = null)
        {
            Pawn pawn = (Pawn)Activator.CreateInstance(kind.race.thingClass);
            pawn.def = kind.race;
            pawn.kindDef = kind;
            pawn.PostMake();
            pawn.SetFaction(faction);
            pawn.gender = Rand.Chance(0.5f) ? Gender.Male : Gender.Female;
            pawn.health = new Pawn_HealthTracker(pawn);
            pawn.mindState = new Pawn_MindState();
            pawn.jobs = new Pawn_JobTracker(pawn);
            if (kind.RaceProps.Humanlike)
            {
                string first = FirstNames.RandomElement();
                pawn.Name = new Name { first = first, nick = first, last = LastNames.RandomElement() };
                pawn.ageYears = Rand.RangeInclusive(16, 60);
                pawn.story = new Pawn_StoryTracker();
                pawn.skills = new Pawn_SkillTracker();
                foreach (SkillDef skill in DefDatabase<SkillDef>.AllDefs)
                {
                    pawn.skills.skills.Add(new SkillRecord { def = skill, Level = Rand.RangeInclusive(0, 12), passion = (Passion)Rand.RangeInclusive(0, 2) });
                }
                int traitCount = Rand.RangeInclusive(1, 3);
                while (pawn.story.traits.allTraits.Count < traitCount && DefDatabase<TraitDef>.AllDefs.Any())
                {
                    TraitDef trait = DefDatabase<TraitDef>.AllDefs.RandomElement();
                    pawn.story.traits.GainTrait(new Trait(trait, trait.degreeDatas.RandomElementWithFallback()?.degree ?? 0));
                }
                pawn.ideo = new Pawn_IdeoTracker(pawn);
                Ideo ideo = faction?.ideos?.PrimaryIdeo ?? Find.IdeoManager?.IdeosListForReading.RandomElementWithFallback();
                if (ideo != null)
                {
                    pawn.ideo.SetIdeo(ideo);
                }
            }
            else
            {
                pawn.ageYears = Rand.RangeInclusive(1, 10);
                if (kind.RaceProps.Animal)
                {
                    pawn.training = new Pawn_TrainingTracker();
                }
            }
            return pawn;
        }
    }
}
