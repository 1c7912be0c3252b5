// Stand-in for the game's maps and games: cells, fog, things by cell and def, pawn lists,
// reservations, cell finders, explosions, reachability, the tick manager that runs game
// components, things and the storyteller, and the Find/Current accessors.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse.AI;

namespace Verse
{
    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x;
        public int y;
        public int z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;

        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);
        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);
        public bool Equals(IntVec3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is IntVec3 other && Equals(other);
        public override int GetHashCode() => (x * 397) ^ (z * 7919) ^ y;
        public float DistanceTo(IntVec3 other) => (float)Math.Sqrt((x - other.x) * (x - other.x) + (z - other.z) * (z - other.z));

        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";

        public static IntVec3 FromString(string text)
        {
            string[] parts = text.Trim('(', ')', ' ').Split(',');
            return new IntVec3(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
        }
    }

    public static class GenGrid
    {
        public static bool InBounds(this IntVec3 cell, Map map) => cell.x >= 0 && cell.z >= 0 && cell.x < map.Size.x && cell.z < map.Size.z;
        public static List<Thing> GetThingList(this IntVec3 cell, Map map) => map.ThingsAt(cell);
        public static T GetFirstThing<T>(this IntVec3 cell, Map map) where T : Thing => cell.GetThingList(map).OfType<T>().FirstOrDefault();
        public static bool Fogged(this IntVec3 cell, Map map) => map.fogged.Contains(cell);
        /// <summary>
        /// Any building makes a cell unwalkable in this stub, and standable is the same test, while
        /// the game reads its path grid, where some buildings, such as doors, leave cells walkable.
        /// </summary>
        public static bool Walkable(this IntVec3 cell, Map map) => cell.InBounds(map) && !cell.GetThingList(map).Any(thing => thing is Building);
        public static bool Standable(this IntVec3 cell, Map map) => cell.Walkable(map);
    }

    public class ListerThings
    {
        private readonly Map map;

        public ListerThings(Map map)
        {
            this.map = map;
        }

        public List<Thing> AllThings => map.AllThings.ToList();
        public List<Thing> ThingsOfDef(ThingDef def) => map.AllThings.Where(thing => thing.def == def).ToList();

        public List<Thing> ThingsInGroup(ThingRequestGroup group)
        {
            // Any group other than Corpse returns every thing on the map in this stub, while the
            // game filters the list by the requested group.
            return map.AllThings.Where(thing => group != ThingRequestGroup.Corpse || thing is Corpse).ToList();
        }
    }

    public enum ThingRequestGroup { Everything, Corpse }

    public class MapPawns
    {
        private readonly Map map;

        public MapPawns(Map map)
        {
            this.map = map;
        }

        public List<Pawn> AllPawnsSpawned => map.AllThings.OfType<Pawn>().ToList();
        public List<Pawn> FreeColonistsSpawned => AllPawnsSpawned.Where(pawn => pawn.Faction == Faction.OfPlayer && pawn.RaceProps.Humanlike).ToList();
        public List<Pawn> SpawnedColonyAnimals => AllPawnsSpawned.Where(pawn => pawn.Faction == Faction.OfPlayer && pawn.RaceProps.Animal).ToList();
    }

    public class ReservationManager
    {
        private readonly Dictionary<Thing, Pawn> reservations = new Dictionary<Thing, Pawn>();

        public bool Reserve(Pawn claimant, Thing target)
        {
            if (target == null || (reservations.TryGetValue(target, out Pawn other) && other != claimant && other.jobs?.curJob != null))
            {
                return false;
            }
            reservations[target] = claimant;
            return true;
        }

        public void ReleaseAllClaimedBy(Pawn claimant)
        {
            foreach (Thing thing in reservations.Where(pair => pair.Value == claimant).Select(pair => pair.Key).ToList())
            {
                reservations.Remove(thing);
            }
        }
    }

    public class Map : IExposable, ILoadReferenceable
    {
        public int uniqueID;
        public IntVec3 Size = new IntVec3(50, 1, 50);
        public HashSet<IntVec3> fogged = new HashSet<IntVec3>();
        private List<Thing> things = new List<Thing>();
        public ListerThings listerThings;
        public MapPawns mapPawns;
        public ReservationManager reservationManager = new ReservationManager();

        public Map()
        {
            listerThings = new ListerThings(this);
            mapPawns = new MapPawns(this);
        }

        public IntVec3 Center => new IntVec3(Size.x / 2, 0, Size.z / 2);
        public IEnumerable<Thing> AllThings => things;
        public IEnumerable<IntVec3> AllCells => Enumerable.Range(0, Size.x).SelectMany(x => Enumerable.Range(0, Size.z).Select(z => new IntVec3(x, 0, z)));

        public List<Thing> ThingsAt(IntVec3 cell) => things.Where(thing => thing.Position == cell).ToList();
        public void RegisterThing(Thing thing) => things.Add(thing);
        public void DeregisterThing(Thing thing) => things.Remove(thing);

        public void MapTick()
        {
            // This stub ticks every spawned thing on every map tick, while the game ticks things
            // by their ticker type, some rarely and some never.
            foreach (Thing thing in things.ToList())
            {
                if (thing.Spawned)
                {
                    thing.Tick();
                }
            }
        }

        public string GetUniqueLoadID() => "Map_" + uniqueID;

        public void ExposeData()
        {
            Scribe_Values.Look(ref uniqueID, "uniqueID");
            Scribe_Values.Look(ref Size, "size");
            List<IntVec3> fogList = fogged.ToList();
            Scribe_Collections.Look(ref fogList, "fogged", LookMode.Value);
            fogged = new HashSet<IntVec3>(fogList ?? new List<IntVec3>());
            List<Thing> saved = things.ToList();
            Scribe_Collections.Look(ref saved, "things", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                things = new List<Thing>();
                foreach (Thing thing in saved)
                {
                    GenSpawn.Spawn(thing, thing.Position, this);
                }
            }
        }
    }

    public static class CellFinder
    {
        public static bool TryFindRandomEdgeCellWith(Predicate<IntVec3> validator, Map map, float roadChance, out IntVec3 result)
        {
            // roadChance is ignored in this stub.
            result = map.AllCells.Where(cell => cell.x == 0 || cell.z == 0 || cell.x == map.Size.x - 1 || cell.z == map.Size.z - 1).Where(cell => validator(cell)).RandomElementWithFallback(IntVec3.Invalid);
            return result.IsValid;
        }

        public static IntVec3 RandomClosewalkCellNear(IntVec3 root, Map map, int radius, Predicate<IntVec3> extraValidator = null)
        {
            return map.AllCells.Where(cell => cell.DistanceTo(root) <= radius && cell.Walkable(map) && (extraValidator == null || extraValidator(cell))).RandomElementWithFallback(root);
        }
    }

    public static class GenExplosion
    {
        /// <summary>Damages every thing within the radius, falling off with distance, and sets fire at the centre for flame.</summary>
        public static void DoExplosion(IntVec3 center, Map map, float radius, DamageDef damType, Thing instigator, int damAmount = -1)
        {
            if (map == null)
            {
                return;
            }
            foreach (Thing thing in map.AllThings.Where(thing => thing.Position.DistanceTo(center) <= radius).ToList())
            {
                if (!thing.Destroyed)
                {
                    // A damAmount of -1 is used as it stands in this stub, giving negative damage,
                    // while the game takes the damage def's default amount; walls and line of
                    // sight are not checked either.
                    thing.TakeDamage(damAmount * (1f - thing.Position.DistanceTo(center) / (radius + 1f)));
                }
            }
            if (damType == DamageDefOf.Flame && center.GetFirstThing<Fire>(map) == null)
            {
                Fire fire = (Fire)ThingMaker.MakeThing(ThingDefOf.Fire);
                fire.fireSize = 1f;
                GenSpawn.Spawn(fire, center, map);
            }
        }
    }

    public static class ReachabilityUtility
    {
        /// <summary>Walks the grid from the pawn to the target's touch or interaction cell.</summary>
        public static bool CanReach(this Pawn pawn, Thing target, PathEndMode peMode, Danger maxDanger)
        {
            // maxDanger is ignored in this stub.
            return pawn.Spawned && target.Spawned && pawn.Map == target.Map && PathFinder.FindPath(pawn.Map, pawn.Position, PathFinder.DestinationFor(target, peMode)) != null;
        }
    }

    public class LookTargets
    {
        public List<Thing> things = new List<Thing>();
        public IntVec3 cell = IntVec3.Invalid;
        public Map map;

        public LookTargets(Thing thing)
        {
            things.Add(thing);
            map = thing?.Map;
        }

        public LookTargets(IntVec3 cell, Map map)
        {
            this.cell = cell;
            this.map = map;
        }

        public override string ToString() => things.Any() ? string.Join(", ", things.Select(thing => thing?.LabelCap)) : cell.ToString();
    }

    public class GameComponent : IExposable
    {
        public virtual void GameComponentTick()
        {
        }

        public virtual void ExposeData()
        {
        }
    }

    public class TickManager
    {
        public int ticksGameInt;

        public int TicksGame => ticksGameInt;

        /// <summary>One game tick: components, every spawned thing, then the storyteller.</summary>
        public void DoSingleTick()
        {
            ticksGameInt++;
            foreach (GameComponent component in Current.Game.components)
            {
                component.GameComponentTick();
            }
            foreach (Map map in Current.Game.Maps.ToList())
            {
                map.MapTick();
            }
            Current.Game.storyteller.StorytellerTick();
        }
    }

    public class Game : IExposable
    {
        public List<GameComponent> components = new List<GameComponent>();
        public List<Map> Maps = new List<Map>();
        public TickManager tickManager = new TickManager();
        public FactionManager factionManager = new FactionManager();
        public IdeoManager ideoManager = new IdeoManager();
        public Storyteller storyteller = new Storyteller();
        public LetterStack letterStack = new LetterStack();

        /// <summary>Builds one of each game component class that the loaded assemblies hold.</summary>
        public Game()
        {
            foreach (Type type in GenTypes.AllSubclassesNonAbstract(typeof(GameComponent)))
            {
                components.Add((GameComponent)Activator.CreateInstance(type, this));
            }
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        public void ExposeData()
        {
            Scribe_Values.Look(ref tickManager.ticksGameInt, "ticksGame");
            Scribe_Deep.Look(ref factionManager, "factionManager");
            Scribe_Deep.Look(ref ideoManager, "ideoManager");
            Scribe_Collections.Look(ref Maps, "maps", LookMode.Deep);
            Scribe_Deep.Look(ref storyteller, "storyteller");
            Scribe_Deep.Look(ref letterStack, "letterStack");
            foreach (GameComponent component in components)
            {
                Scribe.EnterNode(component.GetType().FullName);
                component.ExposeData();
                Scribe.ExitNode();
            }
        }
    }

    public static class Current
    {
        public static Game Game;
    }

    public static class Find
    {
        public static TickManager TickManager => Current.Game.tickManager;
        public static List<Map> Maps => Current.Game.Maps;
        /// <summary>
        /// The first map serves as the current one in this stub, while the game returns the map
        /// being viewed.
        /// </summary>
        public static Map CurrentMap => Current.Game.Maps.FirstOrDefault();
        public static FactionManager FactionManager => Current.Game.factionManager;
        public static IdeoManager IdeoManager => Current.Game.ideoManager;
        public static Storyteller Storyteller => Current.Game.storyteller;
        public static LetterStack LetterStack => Current.Game.letterStack;
        public static WindowStack WindowStack { get; } = new WindowStack();
        public static Selector Selector { get; } = new Selector();
    }

    public class Selector
    {
        public List<object> selected = new List<object>();

        public Thing SingleSelectedThing => selected.Count == 1 ? selected[0] as Thing : null;
    }

    public static class GenTypes
    {
        private static List<Type> cache = new List<Type>();
        private static int cachedAssemblies;

        public static IEnumerable<Type> AllTypes
        {
            get
            {
                System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                if (assemblies.Length != cachedAssemblies)
                {
                    cachedAssemblies = assemblies.Length;
                    cache = assemblies.SelectMany(TypesOf).ToList();
                }
                return cache;
            }
        }

        private static IEnumerable<Type> TypesOf(System.Reflection.Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (System.Reflection.ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(type => type != null);
            }
        }

        public static IEnumerable<Type> AllSubclassesNonAbstract(Type baseType) => AllTypes.Where(type => baseType.IsAssignableFrom(type) && type != baseType && !type.IsAbstract && !type.IsInterface);

        public static Type GetTypeInAnyAssembly(string name) => AllTypes.FirstOrDefault(type => type.FullName == name) ?? AllTypes.FirstOrDefault(type => type.Name == name && (type.Namespace == "Verse" || type.Namespace == "RimWorld"));
    }
}
