// Stand-in for the game's job system: jobs, job drivers running their toils one per tick, walking
// along a grid path to a target, reservations and fail conditions.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Verse.AI
{
    public enum TargetIndex { None, A, B, C }
    public enum PathEndMode { None, OnCell, Touch, InteractionCell }
    public enum Danger { None, Some, Deadly }
    public enum ToilCompleteMode { Undefined, Instant, PatherArrival, Delay }

    public struct LocalTargetInfo
    {
        public Thing Thing;

        public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo { Thing = thing };
    }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA;

        /// <summary>
        /// The index is ignored and targetA is always returned, unlike the game, which returns
        /// targetB or targetC for those indices.
        /// </summary>
        public LocalTargetInfo GetTarget(TargetIndex index) => targetA;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
    }

    public class Toil
    {
        public Action initAction;
        public Action tickAction;
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
        public JobDriver actor;
    }

    public abstract class JobDriver
    {
        public Pawn pawn;
        public Job job;
        public List<Func<bool>> failConditions = new List<Func<bool>>();
        private List<Toil> toils;
        private int curToilIndex = -1;
        private bool curToilDone = true;
        public bool ended;

        public abstract bool TryMakePreToilReservations(bool errorOnFailed);

        protected abstract IEnumerable<Toil> MakeNewToils();

        public Toil CurToil => toils != null && curToilIndex >= 0 && curToilIndex < toils.Count ? toils[curToilIndex] : null;

        /// <summary>Advances the current toil; an instant toil runs its init action and moves on.</summary>
        public void DriverTick()
        {
            if (ended)
            {
                return;
            }
            toils ??= MakeNewToils().ToList();
            if (failConditions.Any(condition => condition()))
            {
                EndJob();
                return;
            }
            if (curToilDone)
            {
                curToilIndex++;
                if (CurToil == null)
                {
                    EndJob();
                    return;
                }
                curToilDone = false;
                CurToil.actor = this;
                CurToil.initAction?.Invoke();
            }
            if (CurToil.defaultCompleteMode == ToilCompleteMode.Instant)
            {
                curToilDone = true;
            }
            else
            {
                CurToil.tickAction?.Invoke();
            }
        }

        public void ReadyForNextToil() => curToilDone = true;

        public void EndJob()
        {
            ended = true;
            pawn.Map?.reservationManager.ReleaseAllClaimedBy(pawn);
            pawn.jobs.curJob = null;
            pawn.jobs.curDriver = null;
        }
    }

    public class Pawn_JobTracker
    {
        private readonly Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;
        public List<IntVec3> path;

        public Pawn_JobTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public bool TryTakeOrderedJob(Job job)
        {
            curDriver?.EndJob();
            JobDriver driver = (JobDriver)Activator.CreateInstance(job.def.driverClass);
            driver.pawn = pawn;
            driver.job = job;
            if (!driver.TryMakePreToilReservations(false))
            {
                return false;
            }
            curJob = job;
            curDriver = driver;
            return true;
        }

        public void JobTrackerTick() => curDriver?.DriverTick();
    }

    public static class ReservationUtility
    {
        /// <summary>
        /// Only the map's reservation of the thing is checked; job, maxPawns, stackCount, layer and
        /// errorOnFailed are ignored, whereas the game lets up to maxPawns pawns share a
        /// reservation.
        /// </summary>
        public static bool Reserve(this Pawn pawn, LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1, object layer = null, bool errorOnFailed = true)
        {
            return pawn.Map != null && pawn.Map.reservationManager.Reserve(pawn, target.Thing);
        }
    }

    public static class ToilFailConditions
    {
        public static T FailOnDespawnedOrNull<T>(this T driver, TargetIndex index) where T : JobDriver
        {
            driver.failConditions.Add(() => driver.job.GetTarget(index).Thing == null || !driver.job.GetTarget(index).Thing.Spawned);
            return driver;
        }
    }

    public static class Toils_General
    {
        public static Toil Do(Action action) => new Toil { initAction = action };
    }

    public static class Toils_Goto
    {
        /// <summary>Finds a path on start and steps one cell per tick until the pawn stands at the destination.</summary>
        public static Toil GotoThing(TargetIndex index, PathEndMode peMode)
        {
            Toil toil = new Toil { defaultCompleteMode = ToilCompleteMode.PatherArrival };
            toil.initAction = () =>
            {
                Pawn pawn = toil.actor.pawn;
                pawn.jobs.path = PathFinder.FindPath(pawn.Map, pawn.Position, PathFinder.DestinationFor(toil.actor.job.GetTarget(index).Thing, peMode));
                if (pawn.jobs.path == null)
                {
                    toil.actor.EndJob();
                }
            };
            toil.tickAction = () =>
            {
                Pawn pawn = toil.actor.pawn;
                if (pawn.jobs.path == null || pawn.jobs.path.Count == 0)
                {
                    toil.actor.ReadyForNextToil();
                    return;
                }
                // The pawn moves one cell each tick whatever its speed, unlike the game, where
                // move speed and terrain set how many ticks each cell takes.
                pawn.Position = pawn.jobs.path[0];
                pawn.jobs.path.RemoveAt(0);
            };
            return toil;
        }
    }

    public static class PathFinder
    {
        public static IntVec3 DestinationFor(Thing target, PathEndMode peMode)
        {
            // The interaction cell is always the cell one step toward lower z from the target,
            // while the game takes it from the def's offset rotated with the thing.
            return peMode == PathEndMode.InteractionCell && target.def.hasInteractionCell ? target.Position + new IntVec3(0, 0, -1) : target.Position;
        }

        /// <summary>Breadth-first search over walkable cells; the path excludes the start cell.</summary>
        public static List<IntVec3> FindPath(Map map, IntVec3 start, IntVec3 dest)
        {
            Dictionary<IntVec3, IntVec3> from = new Dictionary<IntVec3, IntVec3> { [start] = start };
            Queue<IntVec3> open = new Queue<IntVec3>();
            open.Enqueue(start);
            while (open.Count > 0)
            {
                IntVec3 cell = open.Dequeue();
                bool adjacentToDest = cell.DistanceTo(dest) < 1.5f && !dest.Walkable(map);
                if (cell == dest || adjacentToDest)
                {
                    List<IntVec3> path = new List<IntVec3>();
                    for (IntVec3 step = cell; step != start; step = from[step])
                    {
                        path.Insert(0, step);
                    }
                    return path;
                }
                // Steps only in four directions, each at equal cost, while the game's path finder
                // also steps diagonally and weighs cell costs.
                foreach (IntVec3 offset in new[] { new IntVec3(1, 0, 0), new IntVec3(-1, 0, 0), new IntVec3(0, 0, 1), new IntVec3(0, 0, -1) })
                {
                    IntVec3 next = cell + offset;
                    if (!from.ContainsKey(next) && next.Walkable(map))
                    {
                        from[next] = cell;
                        open.Enqueue(next);
                    }
                }
            }
            return null;
        }
    }
}

namespace Verse.AI.Group
{
    using RimWorld;

    /// <summary>A group of pawns acting together, such as raiders assaulting a colony.</summary>
    public class Lord
    {
        public Faction faction;
        public List<Pawn> ownedPawns = new List<Pawn>();
    }
}
