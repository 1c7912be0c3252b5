/*
 * Recruit races and the black market's drop spots. Recruits are drawn from the humanlike races the
 * settings select, or from every loaded humanlike race when none of the selected ones resolves.
 * Candidates that lose the value draw are discarded again. BlackMarketDropSpot places deliveries
 * by the chosen drop mode: a random cell on the map, a cell near the map edge, or the trade drop
 * spot by a beacon.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace BlackMarketCrates
{
    public class TraitCandidate
    {
        public TraitDef def;
        public int degree;
        public int score;

        public TraitCandidate(TraitDef def, int degree, int score)
        {
            this.def = def;
            this.degree = degree;
            this.score = score;
        }
    }

    public static class RecruitRaceUtility
    {
        public static List<ThingDef> AllSelectableRaces()
        {
            return DefDatabase<ThingDef>.AllDefs.Where(IsSelectableRace).OrderBy(def => def.label).ToList();
        }

        public static bool IsSelectableRace(ThingDef def)
        {
            return def?.race != null && def.race.Humanlike;
        }

        public static Pawn GenerateRecruit()
        {
            List<ThingDef> races = AllSelectableRaces();
            List<ThingDef> selected = races.Where(race => BlackMarketCratesMod.Settings.selectedRecruitRaceDefNames.Contains(race.defName)).ToList();
            ThingDef chosen = (selected.Any() ? selected : races).RandomElementWithFallback();
            PawnKindDef kind = DefDatabase<PawnKindDef>.AllDefs.Where(kindDef => kindDef.race == chosen && !(kindDef is CreepJoinerFormKindDef)).RandomElementWithFallback() ?? PawnKindDefOf.Colonist;
            return PawnGenerator.GeneratePawn(kind, Faction.OfPlayer);
        }

        public static void DiscardGeneratedPawn(Pawn pawn)
        {
            if (pawn != null && !pawn.Destroyed)
            {
                pawn.Destroy(DestroyMode.Vanish);
            }
        }
    }

    public static class DropCellFinder
    {
        public static IntVec3 BlackMarketDropSpot(Map map, BlackMarketDropMode dropMode)
        {
            switch (dropMode)
            {
                case BlackMarketDropMode.MapEdge:
                    if (CellFinder.TryFindRandomEdgeCellWith(cell => cell.Standable(map) && !cell.Fogged(map), map, 0f, out IntVec3 edgeCell))
                    {
                        return edgeCell;
                    }
                    return RimWorld.DropCellFinder.RandomDropSpot(map);
                case BlackMarketDropMode.TradeBeacon:
                    return RimWorld.DropCellFinder.TradeDropSpot(map);
                default:
                    return RimWorld.DropCellFinder.RandomDropSpot(map);
            }
        }

        public static IntVec3 TradeDropSpot(Map map)
        {
            return RimWorld.DropCellFinder.TradeDropSpot(map);
        }
    }
}
