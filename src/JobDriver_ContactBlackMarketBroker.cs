/*
 * Sends a pawn to a comms console's interaction cell and, on arrival, opens the black market
 * dialog, but only if the console can still make calls. The console is reserved for this one pawn
 * before the job starts.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace BlackMarketCrates
{
    public class JobDriver_ContactBlackMarketBroker : JobDriver
    {
        private const TargetIndex ConsoleInd = TargetIndex.A;

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            return pawn.Reserve(job.GetTarget(ConsoleInd), job, 1, -1, null, errorOnFailed);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            // The whole job fails if the console despawns or becomes null at any point, not just
            // before the walk.
            this.FailOnDespawnedOrNull(ConsoleInd);
            yield return Toils_Goto.GotoThing(ConsoleInd, PathEndMode.InteractionCell);
            yield return Toils_General.Do(delegate
            {
                // The target might not be a comms console; in that case, or when comms are
                // unusable, the job ends quietly with no dialog.
                Building_CommsConsole console = job.GetTarget(ConsoleInd).Thing as Building_CommsConsole;
                if (console != null && console.CanUseCommsNow)
                {
                    BlackMarketDialogUtility.Open(console);
                }
            });
        }
    }
}
