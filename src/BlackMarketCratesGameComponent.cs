/*
 * Runs the delayed side effects of a black-market crate purchase from one component per game.
 * Deliver drops the generated contents by pod and then queues work here: a contents letter,
 * permanent manhunter states for ownerless animals, a burning-warhead tracker with its warning
 * letter, and possibly a traced raid or a stolen-goods demand. Each queue is a saved list that
 * GameComponentTick scans in reverse, acting on entries that are due and removing each one once it
 * is handled or no longer valid. Raid points come from current storyteller threat points scaled by
 * crate tier, event type and the danger multiplier setting, and they are rolled again when a raid
 * is actually queued. The internal static helpers check, take and describe demanded goods and
 * apply the goodwill or raid outcome of a refusal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace BlackMarketCrates
{
    /// <summary>
    /// Deliver reaches the single instance through Current.Game.GetComponent, so all queued work
    /// for every map lives in these lists.
    /// </summary>
    public class BlackMarketCratesGameComponent : GameComponent
    {
        /// <summary>
        /// Ticks between delivery and the contents letter; at 60 ticks per second at normal speed
        /// this is four seconds.
        /// </summary>
        private const int RevealDelayTicks = 240;
        /// <summary>
        /// Forty ticks longer than the reveal delay, so for a crate delivered in one call the
        /// contents letter is processed before the bomb warning.
        /// </summary>
        private const int AntimatterWarningDelayTicks = 280;
        /// <summary>
        /// Every list is saved with LookMode.Deep, so its element type must implement IExposable;
        /// entries stay until their Process method removes them.
        /// </summary>
        private List<PendingReveal> pendingReveals = new List<PendingReveal>();
        private List<PendingManhunter> pendingManhunters = new List<PendingManhunter>();
        /// <summary>
        /// Holds both traced pirate raids and stolen-goods demands; the isStolenGoodsRecovery flag
        /// on each entry decides which path ProcessPirateTraceRaids takes.
        /// </summary>
        private List<PendingPirateTraceRaid> pendingPirateTraceRaids = new List<PendingPirateTraceRaid>();
        private List<BombTracker> bombTrackers = new List<BombTracker>();
        private List<PendingAntimatterWarning> pendingAntimatterWarnings = new List<PendingAntimatterWarning>();

        /// <summary>
        /// Needs no setup because every list is initialised inline; the Game argument is the one
        /// the game passes when it creates components.
        /// </summary>
        public BlackMarketCratesGameComponent(Game game)
        {
        }

        public override void ExposeData()
        {
            Scribe_Collections.Look(ref pendingReveals, "pendingReveals", LookMode.Deep);
            Scribe_Collections.Look(ref pendingManhunters, "pendingManhunters", LookMode.Deep);
            Scribe_Collections.Look(ref pendingPirateTraceRaids, "pendingPirateTraceRaids", LookMode.Deep);
            Scribe_Collections.Look(ref bombTrackers, "bombTrackers", LookMode.Deep);
            Scribe_Collections.Look(ref pendingAntimatterWarnings, "pendingAntimatterWarnings", LookMode.Deep);
            // A save that lacks one of these list nodes leaves the field null after loading; these
            // checks put back an empty list so the Queue methods, which call Add with no null
            // check, keep working.
            if (Scribe.mode == LoadSaveMode.PostLoadInit && pendingReveals == null)
            {
                pendingReveals = new List<PendingReveal>();
            }
            if (Scribe.mode == LoadSaveMode.PostLoadInit && pendingManhunters == null)
            {
                pendingManhunters = new List<PendingManhunter>();
            }
            if (Scribe.mode == LoadSaveMode.PostLoadInit && pendingPirateTraceRaids == null)
            {
                pendingPirateTraceRaids = new List<PendingPirateTraceRaid>();
            }
            if (Scribe.mode == LoadSaveMode.PostLoadInit && bombTrackers == null)
            {
                bombTrackers = new List<BombTracker>();
            }
            if (Scribe.mode == LoadSaveMode.PostLoadInit && pendingAntimatterWarnings == null)
            {
                pendingAntimatterWarnings = new List<PendingAntimatterWarning>();
            }
        }

        public override void GameComponentTick()
        {
            // Each Process method returns at once when its list is empty, so an idle component
            // costs five quick checks per tick.
            ProcessReveals();
            ProcessManhunters();
            ProcessPirateTraceRaids();
            ProcessBombs();
            ProcessAntimatterWarnings();
        }

        private void ProcessReveals()
        {
            if (pendingReveals.NullOrEmpty())
            {
                return;
            }

            // Walks backward so RemoveAt(i) never shifts an entry that is still to be visited;
            // every Process method uses the same pattern.
            for (int i = pendingReveals.Count - 1; i >= 0; i--)
            {
                PendingReveal reveal = pendingReveals[i];
                if (Find.TickManager.TicksGame < reveal.revealTick)
                {
                    continue;
                }

                // A null or empty summary falls back to the translated unknown-contents text, so
                // the letter always has a body.
                string contents = reveal.contentsSummary.NullOrEmpty() ? (string)"BMC_CrateContentsUnknown".Translate() : reveal.contentsSummary;
                Find.LetterStack.ReceiveLetter(
                    "BMC_CrateOpenedLabel".Translate(),
                    "BMC_CrateOpened".Translate(contents),
                    LetterDefOf.NeutralEvent,
                    new LookTargets(reveal.cell, reveal.map));

                // Removed right after its letter, so each reveal produces exactly one letter.
                pendingReveals.RemoveAt(i);
            }
        }

        private void ProcessManhunters()
        {
            if (pendingManhunters.NullOrEmpty())
            {
                return;
            }

            int currentTick = Find.TickManager.TicksGame;
            for (int i = pendingManhunters.Count - 1; i >= 0; i--)
            {
                PendingManhunter pending = pendingManhunters[i];
                Pawn pawn = pending.pawn;
                // Entries are dropped once the animal is gone or dead, or more than 2500 ticks
                // (one in-game hour) after queuing.
                if (pawn == null || pawn.Dead || currentTick > pending.expireTick)
                {
                    pendingManhunters.RemoveAt(i);
                    continue;
                }

                // An unspawned animal, such as one still held in its drop pod, keeps its entry and
                // is retried each tick until it spawns or the hour runs out.
                if (!pawn.Spawned)
                {
                    continue;
                }

                // The null-conditional skips pawns without a mind state; the entry is removed
                // whether or not the state started, so each animal gets one attempt once spawned.
                pawn.mindState?.mentalStateHandler.TryStartMentalState(MentalStateDefOf.ManhunterPermanent, null, true);
                pendingManhunters.RemoveAt(i);
            }
        }

        /// <summary>
        /// revealTick is an absolute game tick, so pausing or saving and loading does not shift
        /// when the letter appears.
        /// </summary>
        public void QueueReveal(Map map, IntVec3 cell, string contentsSummary)
        {
            pendingReveals.Add(new PendingReveal
            {
                map = map,
                cell = cell,
                contentsSummary = contentsSummary,
                revealTick = Find.TickManager.TicksGame + RevealDelayTicks
            });
        }

        /// <summary>
        /// The 2500-tick window starts now, so time spent waiting to spawn counts against it.
        /// </summary>
        public void QueueManhunter(Pawn pawn)
        {
            pendingManhunters.Add(new PendingManhunter
            {
                pawn = pawn,
                expireTick = Find.TickManager.TicksGame + 2500
            });
        }

        public void TryQueuePirateTraceRaid(Map map, CrateTier tier)
        {
            if (map == null || tier == null || !BlackMarketCratesMod.Settings.enablePirateTraceRaids)
            {
                return;
            }

            // A negative setting is treated as zero, and zero turns the roll off entirely.
            float chanceMultiplier = Mathf.Max(0f, BlackMarketCratesMod.Settings.dangerChanceMultiplier);
            if (chanceMultiplier <= 0f)
            {
                return;
            }

            // Worked chance: a Premium crate at 0.07 with a multiplier of 2 rolls at 0.14; Clamp01
            // keeps large multipliers from passing 1, so Legendary 0.1 times 12 becomes a sure
            // raid.
            if (!Rand.Chance(Mathf.Clamp01(PirateTraceChance(tier) * chanceMultiplier)))
            {
                return;
            }

            // With no hostile faction found, nothing is queued and no warning is shown.
            Faction faction = PirateFaction();
            if (faction == null)
            {
                return;
            }

            // Two to five whole in-game days of 60000 ticks plus up to half a day; for example 3
            // days and 12000 extra ticks gives 192000 ticks.
            int delayTicks = (Rand.RangeInclusive(2, 5) * 60000) + Rand.Range(0, 30000);
            // Unlike the chance, the multiplier is clamped to 0.35–3 for points, so a setting of
            // 10 only triples them; ResolvePendingRaidPoints rolls these points again when the
            // raid is queued.
            float points = PirateTraceRaidPoints(map, tier) * Mathf.Clamp(chanceMultiplier, 0.35f, 3f);
            // The tier is stored by id and pointsKind records the event type for the later points
            // roll; the letter text key is picked now from suffixes 1 to 6.
            pendingPirateTraceRaids.Add(new PendingPirateTraceRaid
            {
                map = map,
                faction = faction,
                fireTick = Find.TickManager.TicksGame + delayTicks,
                points = points,
                tierId = tier.id,
                pointsKind = "pirateTrace",
                letterTextKey = RandomKey("BMC_PirateTraceRaidText", 6)
            });

            // The warning is shown immediately and names the faction, days before the raid itself
            // arrives.
            Messages.Message(
                RandomKey("BMC_PirateTraceWarning", 8).Translate(faction.Name),
                new LookTargets(map.Center, map),
                MessageTypeDefOf.ThreatSmall);
        }

        public void QueueStolenGoodsRetaliation(Map map, CrateTier tier, List<Thing> stolenGoods)
        {
            if (map == null || tier == null || !BlackMarketCratesMod.Settings.enableStolenGoodsRetaliation)
            {
                return;
            }

            float chanceMultiplier = Mathf.Max(0f, BlackMarketCratesMod.Settings.dangerChanceMultiplier);
            if (chanceMultiplier <= 0f)
            {
                return;
            }

            // Worked chance: Legendary 0.58 at a multiplier of 1.5 gives 0.87, while a multiplier
            // of 2 would exceed 1 and is clamped to a sure demand.
            if (!Rand.Chance(Mathf.Clamp01(StolenGoodsRetaliationChance(tier) * chanceMultiplier)))
            {
                return;
            }

            // The owner may be friendly as well as hostile; only when no visible humanlike faction
            // qualifies does it fall back to PirateFaction.
            Faction faction = StolenGoodsOwnerFaction();
            if (faction == null)
            {
                return;
            }

            // One to four days plus up to a third of a day; unlike the pirate trace, no warning
            // message is sent when this is queued.
            int delayTicks = (Rand.RangeInclusive(1, 4) * 60000) + Rand.Range(0, 20000);
            float points = StolenGoodsRetaliationPoints(map, tier) * Mathf.Clamp(chanceMultiplier, 0.35f, 3f);
            // Goes into the same list as pirate traces but with isStolenGoodsRecovery set, and the
            // delivered things are stored as StolenGoodRecord entries, which CanPayStolenGoods and
            // TakeStolenGoods later read by def and count.
            pendingPirateTraceRaids.Add(new PendingPirateTraceRaid
            {
                map = map,
                faction = faction,
                fireTick = Find.TickManager.TicksGame + delayTicks,
                points = points,
                tierId = tier.id,
                pointsKind = "stolenGoods",
                isStolenGoodsRecovery = true,
                stolenGoods = StolenGoodRecord.FromThings(stolenGoods),
                letterLabelKey = "BMC_StolenGoodsRaidLabel",
                letterTextKey = RandomKey("BMC_StolenGoodsRaidText", 3),
                demandTextKey = RandomKey("BMC_StolenGoodsDemandText", 3)
            });
        }

        private void ProcessPirateTraceRaids()
        {
            if (pendingPirateTraceRaids.NullOrEmpty())
            {
                return;
            }

            int currentTick = Find.TickManager.TicksGame;
            for (int i = pendingPirateTraceRaids.Count - 1; i >= 0; i--)
            {
                PendingPirateTraceRaid pending = pendingPirateTraceRaids[i];
                // Entries are discarded even before they are due if their map has left Find.Maps
                // or their faction was defeated, so nothing fires against a missing target.
                if (pending == null || pending.map == null || !Find.Maps.Contains(pending.map) || pending.faction == null || pending.faction.defeated)
                {
                    pendingPirateTraceRaids.RemoveAt(i);
                    continue;
                }

                if (currentTick < pending.fireTick)
                {
                    continue;
                }

                if (pending.isStolenGoodsRecovery)
                {
                    // Settings are checked at fire time, so turning an option off also cancels
                    // entries already queued.
                    if (!BlackMarketCratesMod.Settings.enableStolenGoodsRetaliation)
                    {
                        pendingPirateTraceRaids.RemoveAt(i);
                        continue;
                    }

                    // A stolen-goods entry does not raid from here; it sends the demand letter
                    // instead and is removed.
                    SendStolenGoodsRecoveryLetter(pending);
                    pendingPirateTraceRaids.RemoveAt(i);
                    continue;
                }

                if (!BlackMarketCratesMod.Settings.enablePirateTraceRaids)
                {
                    pendingPirateTraceRaids.RemoveAt(i);
                    continue;
                }

                // The raid goes into the storyteller's incident queue at the current tick rather
                // than being executed inline.
                QueueRaid(pending, currentTick);
                pendingPirateTraceRaids.RemoveAt(i);
            }
        }

        private static void QueueRaid(PendingPirateTraceRaid pending, int fireTick)
        {
            if (pending == null || pending.map == null || pending.faction == null)
            {
                return;
            }

            // Starts from the storyteller's default big-threat parameters for the map, then forces
            // a raid by the stored faction that walks in from the edge and attacks at once.
            IncidentParms parms = StorytellerUtility.DefaultParmsNow(IncidentCategoryDefOf.ThreatBig, pending.map);
            parms.forced = true;
            parms.faction = pending.faction;
            // Points are rolled again from the current threat level; the stored points only count
            // when the map is null.
            parms.points = ResolvePendingRaidPoints(pending);
            parms.raidStrategy = RaidStrategyDefOf.ImmediateAttack;
            parms.raidArrivalMode = PawnsArrivalModeDefOf.EdgeWalkIn;
            parms.target = pending.map;
            // Empty label or text keys fall back to the pirate-trace defaults; the text key
            // receives the faction name as its argument.
            parms.customLetterLabel = (pending.letterLabelKey.NullOrEmpty() ? "BMC_PirateTraceRaidLabel" : pending.letterLabelKey).Translate();
            parms.customLetterText = (pending.letterTextKey.NullOrEmpty() ? "BMC_PirateTraceRaidText" : pending.letterTextKey)
                .Translate(pending.faction.Name);
            parms.customLetterDef = LetterDefOf.ThreatBig;

            // The last argument allows the queued raid up to 240000 ticks (four in-game days) of
            // retries if it cannot fire at once.
            Find.Storyteller.incidentQueue.Add(IncidentDefOf.RaidEnemy, fireTick, parms, 240000);
        }

        private static void SendStolenGoodsRecoveryLetter(PendingPirateTraceRaid pending)
        {
            if (pending?.map == null || pending.faction == null)
            {
                return;
            }

            // Copies the entry's fields onto the letter, replacing a null goods list with an empty
            // one, and aims it at the map center.
            ChoiceLetter_StolenGoodsRecovery letter = new ChoiceLetter_StolenGoodsRecovery
            {
                def = LetterDefOf.ThreatSmall,
                map = pending.map,
                faction = pending.faction,
                points = ResolvePendingRaidPoints(pending),
                stolenGoods = pending.stolenGoods ?? new List<StolenGoodRecord>(),
                letterLabelKey = pending.letterLabelKey,
                letterTextKey = pending.letterTextKey,
                demandTextKey = pending.demandTextKey,
                tierId = pending.tierId,
                pointsKind = pending.pointsKind,
                lookTargets = new LookTargets(pending.map.Center, pending.map),
                relatedFaction = pending.faction
            };
            // Label and text are set after construction; the text reflects the faction's hostility
            // at send time, not when the crate arrived.
            letter.Label = "BMC_StolenGoodsDemandLabel".Translate();
            letter.Text = StolenGoodsDemandText(pending.demandTextKey, pending.faction, pending.stolenGoods);

            Find.LetterStack.ReceiveLetter(letter);
        }

        /// <summary>
        /// Returns true only if every record's def has at least its count in usable things on the
        /// map; a null map or an empty record list returns false.
        /// </summary>
        internal static bool CanPayStolenGoods(Map map, List<StolenGoodRecord> records)
        {
            if (map == null || records.NullOrEmpty())
            {
                return false;
            }

            return records.All(record => CountAvailableThings(map, record.def) >= record.count);
        }

        internal static void TakeStolenGoods(Map map, List<StolenGoodRecord> records)
        {
            if (map == null || records.NullOrEmpty())
            {
                return;
            }

            foreach (StolenGoodRecord record in records)
            {
                int remaining = record.count;
                // The enumeration is materialised first because destroying split-off parts changes
                // the map while iterating.
                foreach (Thing thing in AvailableThings(map, record.def).ToList())
                {
                    if (remaining <= 0)
                    {
                        break;
                    }

                    // Example: 75 steel wanted from stacks of 50 and 40 takes all 50, then 25 of
                    // the 40, leaving 15; Max(1, …) counts a zero stack as one, matching
                    // CountAvailableThings.
                    int takeCount = Mathf.Min(remaining, Mathf.Max(1, thing.stackCount));
                    // Splitting off a whole stack returns the thing itself, so a fully taken stack
                    // is destroyed in place; if less is available than asked, everything usable is
                    // taken and the loop just ends.
                    Thing taken = thing.SplitOff(takeCount);
                    taken.Destroy(DestroyMode.Vanish);
                    remaining -= takeCount;
                }
            }
        }

        /// <summary>
        /// Hostile owners lose 15–30 goodwill and raid one in-game hour (2500 ticks) later;
        /// non-hostile owners lose 30–50 goodwill and send no raid.
        /// </summary>
        internal static void ResolveStolenGoodsRefusal(PendingPirateTraceRaid pending)
        {
            if (pending?.faction == null)
            {
                return;
            }

            if (pending.faction.HostileTo(Faction.OfPlayer))
            {
                ApplyStolenGoodsGoodwillLoss(pending, 15, 30);
                pending.points = ResolvePendingRaidPoints(pending);
                QueueRaid(pending, Find.TickManager.TicksGame + 2500);
                return;
            }

            ApplyStolenGoodsGoodwillLoss(pending, 30, 50);
        }

        private static void ApplyStolenGoodsGoodwillLoss(PendingPirateTraceRaid pending, int minLoss, int maxLoss)
        {
            if (pending?.faction == null)
            {
                return;
            }

            int loss = Rand.RangeInclusive(minLoss, maxLoss);
            int before = pending.faction.PlayerGoodwill;
            // Messages are suppressed here so the code below can report the real change, while the
            // hostility letter still appears if the loss turns the faction hostile.
            pending.faction.TryAffectGoodwillWith(Faction.OfPlayer, -loss, canSendMessage: false, canSendHostilityLetter: true, reason: BlackMarketDefOf.BMC_StolenGoodsRefused);
            // The real change is measured because goodwill is bounded at -100; from -90 a roll of
            // 20 moves it only 10, and 10 is reported; a zero change shows no message.
            int actualLoss = Mathf.Max(0, before - pending.faction.PlayerGoodwill);
            if (actualLoss > 0)
            {
                Messages.Message(
                    RandomKey("BMC_StolenGoodsGoodwillLost", 3).Translate(pending.faction.Name, actualLoss),
                    new LookTargets(pending.map.Center, pending.map),
                    MessageTypeDefOf.NegativeEvent);
            }
        }

        /// <summary>
        /// fireTick stays 0 and isStolenGoodsRecovery is set, so ResolvePendingRaidPoints applies
        /// the 1.18 stolen-goods multiplier to this entry.
        /// </summary>
        internal static PendingPirateTraceRaid MakeStolenGoodsRecoveryPending(Map map, Faction faction, float points, List<StolenGoodRecord> stolenGoods, string letterLabelKey, string letterTextKey, string demandTextKey, string tierId, string pointsKind)
        {
            return new PendingPirateTraceRaid
            {
                map = map,
                faction = faction,
                points = points,
                tierId = tierId,
                pointsKind = pointsKind,
                isStolenGoodsRecovery = true,
                stolenGoods = stolenGoods ?? new List<StolenGoodRecord>(),
                letterLabelKey = letterLabelKey,
                letterTextKey = letterTextKey,
                demandTextKey = demandTextKey
            };
        }

        /// <summary>
        /// Translation arguments are the faction name, the consequence text and the goods
        /// description, in that order; a missing key falls back to variant 1 and a null faction to
        /// the unknown-contents text.
        /// </summary>
        internal static TaggedString StolenGoodsDemandText(string key, Faction faction, List<StolenGoodRecord> stolenGoods)
        {
            string textKey = key.NullOrEmpty() ? "BMC_StolenGoodsDemandText1" : key;
            // Follows the refusal rule in ResolveStolenGoodsRefusal: hostile owners raid, everyone
            // else costs goodwill.
            string consequence = faction != null && faction.HostileTo(Faction.OfPlayer)
                ? "BMC_StolenGoodsConsequenceRaid".Translate()
                : "BMC_StolenGoodsConsequenceGoodwill".Translate();
            return textKey.Translate(faction?.Name ?? "BMC_CrateContentsUnknown".Translate(), consequence, StolenGoodRecord.Describe(stolenGoods));
        }

        /// <summary>
        /// The same hostility test as in StolenGoodsDemandText, available on its own.
        /// </summary>
        internal static TaggedString StolenGoodsReturnConsequence(Faction faction)
        {
            if (faction != null && faction.HostileTo(Faction.OfPlayer))
            {
                return "BMC_StolenGoodsConsequenceRaid".Translate();
            }

            return "BMC_StolenGoodsConsequenceGoodwill".Translate();
        }

        private static int CountAvailableThings(Map map, ThingDef def)
        {
            if (map == null || def == null)
            {
                return 0;
            }

            // Sums stack sizes, counting a zero stack as one, so the count matches what
            // TakeStolenGoods removes.
            return AvailableThings(map, def).Sum(thing => Mathf.Max(1, thing.stackCount));
        }

        /// <summary>
        /// Usable means not destroyed, not forbidden to the player and not on a fogged cell;
        /// copying ThingsOfDef keeps the lazy enumeration stable if the map changes between yields.
        /// </summary>
        private static IEnumerable<Thing> AvailableThings(Map map, ThingDef def)
        {
            if (map != null && def != null && map.listerThings != null)
            {
                foreach (Thing thing in map.listerThings.ThingsOfDef(def).ToList())
                {
                    if (thing == null || thing.Destroyed || thing.IsForbidden(Faction.OfPlayer) || thing.Position.Fogged(map))
                    {
                        continue;
                    }

                    yield return thing;
                }
            }
        }

        /// <summary>
        /// Tiers are compared by reference to the shared CrateTierUtility instances; any other tier
        /// gets 0.02.
        /// </summary>
        private static float PirateTraceChance(CrateTier tier)
        {
            if (tier == CrateTierUtility.Legendary)
            {
                return 0.1f;
            }

            if (tier == CrateTierUtility.Premium)
            {
                return 0.07f;
            }

            if (tier == CrateTierUtility.Standard)
            {
                return 0.05f;
            }

            return 0.02f;
        }

        /// <summary>
        /// Adds a suffix from 1 to count inclusive, so a prefix with 6 yields keys ending in 1
        /// through 6, each of which must exist as a translation key.
        /// </summary>
        private static string RandomKey(string prefix, int count)
        {
            return prefix + Rand.RangeInclusive(1, count);
        }

        /// <summary>
        /// Far above the pirate-trace chances, for example 0.32 against 0.05 for the Standard tier.
        /// </summary>
        private static float StolenGoodsRetaliationChance(CrateTier tier)
        {
            if (tier == CrateTierUtility.Legendary)
            {
                return 0.58f;
            }

            if (tier == CrateTierUtility.Premium)
            {
                return 0.44f;
            }

            if (tier == CrateTierUtility.Standard)
            {
                return 0.32f;
            }

            return 0.22f;
        }

        private static float PirateTraceRaidPoints(Map map, CrateTier tier)
        {
            return ThreatScaledRaidPoints(map, tier, eventMultiplier: 1f);
        }

        private static float StolenGoodsRetaliationPoints(Map map, CrateTier tier)
        {
            // The 1.18 event multiplier makes a stolen-goods raid about 18% stronger than a pirate
            // trace from the same tier.
            return ThreatScaledRaidPoints(map, tier, eventMultiplier: 1.18f);
        }

        /// <summary>
        /// Without a map it returns the stored points raised to the global minimum; with a map it
        /// rolls fresh points, using Premium when the stored tierId no longer resolves.
        /// </summary>
        private static float ResolvePendingRaidPoints(PendingPirateTraceRaid pending)
        {
            if (pending?.map == null)
            {
                return Mathf.Max(StorytellerUtility.GlobalPointsMin(), pending?.points ?? 0f);
            }

            CrateTier tier = CrateTierUtility.Get(pending.tierId) ?? CrateTierUtility.Premium;
            // Either the stored kind string or the recovery flag selects the stolen-goods
            // multiplier.
            float eventMultiplier = pending.pointsKind == "stolenGoods" || pending.isStolenGoodsRecovery ? 1.18f : 1f;
            float chanceMultiplier = Mathf.Max(0f, BlackMarketCratesMod.Settings.dangerChanceMultiplier);
            return ThreatScaledRaidPoints(pending.map, tier, eventMultiplier) * Mathf.Clamp(chanceMultiplier, 0.35f, 3f);
        }

        /// <summary>
        /// Example: base 2000 with a Premium roll of 1.3 and the 1.18 stolen-goods multiplier gives
        /// 3068; the 10000 cap applies here, before callers multiply by up to 3.
        /// </summary>
        private static float ThreatScaledRaidPoints(Map map, CrateTier tier, float eventMultiplier)
        {
            float baseThreatPoints = CurrentRaidThreatPoints(map);
            // Raises tiny threat values, as on a fresh colony, to the storyteller's global minimum
            // so the raid is never empty.
            baseThreatPoints = Mathf.Max(StorytellerUtility.GlobalPointsMin(), baseThreatPoints);
            float tierMultiplier;
            if (tier == CrateTierUtility.Legendary)
            {
                tierMultiplier = Rand.Range(1.45f, 2.15f);
            }
            else if (tier == CrateTierUtility.Premium)
            {
                tierMultiplier = Rand.Range(1.1f, 1.55f);
            }
            else if (tier == CrateTierUtility.Standard)
            {
                tierMultiplier = Rand.Range(0.8f, 1.15f);
            }
            else
            {
                tierMultiplier = Rand.Range(0.55f, 0.85f);
            }

            return Mathf.Clamp(baseThreatPoints * tierMultiplier * eventMultiplier, StorytellerUtility.GlobalPointsMin(), 10000f);
        }

        /// <summary>
        /// Prefers the storyteller's big-threat points for the map; a non-positive result or an
        /// exception falls through to DefaultThreatPointsNow, with the exception logged as a
        /// warning instead of interrupting the tick.
        /// </summary>
        private static float CurrentRaidThreatPoints(Map map)
        {
            if (map == null)
            {
                // A null map uses the site threat points, which need no map.
                return StorytellerUtility.DefaultSiteThreatPointsNow();
            }

            try
            {
                IncidentParms parms = StorytellerUtility.DefaultParmsNow(IncidentCategoryDefOf.ThreatBig, map);
                if (parms.points > 0f)
                {
                    return parms.points;
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Black Market Crates failed to calculate default raid points: " + ex.Message);
            }

            return StorytellerUtility.DefaultThreatPointsNow(map);
        }

        /// <summary>
        /// Tries the Pirate def, then PirateWaster, then a random raidable enemy, each only if
        /// undefeated and hostile to the player.
        /// </summary>
        private static Faction PirateFaction()
        {
            Faction faction = Find.FactionManager.FirstFactionOfDef(FactionDefOf.Pirate);
            if (faction != null && !faction.defeated && faction.HostileTo(Faction.OfPlayer))
            {
                return faction;
            }

            faction = Find.FactionManager.FirstFactionOfDef(FactionDefOf.PirateWaster);
            if (faction != null && !faction.defeated && faction.HostileTo(Faction.OfPlayer))
            {
                return faction;
            }

            Faction anyEnemyFaction = Find.FactionManager.RandomRaidableEnemyFaction();
            if (anyEnemyFaction != null && !anyEnemyFaction.defeated && anyEnemyFaction.HostileTo(Faction.OfPlayer))
            {
                return anyEnemyFaction;
            }

            // Last resort: any visible hostile humanlike faction, or null when there is none, in
            // which case callers queue nothing.
            return Find.FactionManager.AllFactionsVisible
                .Where(other => other != null
                    && other != Faction.OfPlayer
                    && !other.defeated
                    && other.HostileTo(Faction.OfPlayer)
                    && other.def != null
                    && other.def.humanlikeFaction)
                .RandomElementWithFallback();
        }

        private static Faction StolenGoodsOwnerFaction()
        {
            List<Faction> candidates = Find.FactionManager.AllFactionsVisible
                .Where(faction => faction != null
                    && faction != Faction.OfPlayer
                    && !faction.defeated
                    && !faction.Hidden
                    && faction.def != null
                    && faction.def.humanlikeFaction
                    && !faction.temporary)
                .ToList();

            // Hidden, temporary and non-humanlike factions are excluded, so the owner is always a
            // faction the player can see.
            if (candidates.Any())
            {
                // Example: one hostile, one neutral and one allied candidate weigh 3.5, 2 and 1,
                // so the hostile one is picked about 54% of the time.
                return candidates.RandomElementByWeight(faction => StolenGoodsOwnerWeight(faction));
            }

            return PirateFaction();
        }

        private static float StolenGoodsOwnerWeight(Faction faction)
        {
            if (faction == null)
            {
                return 0f;
            }

            if (faction.HostileTo(Faction.OfPlayer))
            {
                return 3.5f;
            }

            if (faction.PlayerRelationKind == FactionRelationKind.Neutral)
            {
                return 2f;
            }

            // Any relation that is neither hostile nor neutral, such as ally, gets the lowest
            // weight.
            return 1f;
        }

        public void RegisterBomb(Thing warhead)
        {
            // expireTick is 6000 ticks (2.4 in-game hours) from now, including any time before the
            // warhead lands; the fire itself is started later by ProcessBombs.
            bombTrackers.Add(new BombTracker
            {
                thing = warhead,
                fireStarted = false,
                expireTick = Find.TickManager.TicksGame + 6000
            });
        }

        public void QueueAntimatterWarning(Thing warhead)
        {
            // A null warhead is ignored so the list never holds an entry without a target.
            if (warhead == null)
            {
                return;
            }

            pendingAntimatterWarnings.Add(new PendingAntimatterWarning
            {
                thing = warhead,
                fireTick = Find.TickManager.TicksGame + AntimatterWarningDelayTicks
            });
        }

        private void ProcessAntimatterWarnings()
        {
            if (pendingAntimatterWarnings.NullOrEmpty())
            {
                return;
            }

            int currentTick = Find.TickManager.TicksGame;
            for (int i = pendingAntimatterWarnings.Count - 1; i >= 0; i--)
            {
                PendingAntimatterWarning warning = pendingAntimatterWarnings[i];
                if (currentTick < warning.fireTick)
                {
                    continue;
                }

                Thing thing = warning.thing;
                // The letter is skipped if the warhead is already gone, but the entry is removed
                // either way.
                if (thing != null && !thing.Destroyed)
                {
                    Find.LetterStack.ReceiveLetter(
                        "BMC_AntimatterBombWarningLabel".Translate(),
                        "BMC_AntimatterBombWarningText".Translate(),
                        LetterDefOf.ThreatBig,
                        new LookTargets(thing));
                }

                pendingAntimatterWarnings.RemoveAt(i);
            }
        }

        /// <summary>
        /// Each tracker goes through two phases: ignition, then watching for detonation, defusal or
        /// expiry.
        /// </summary>
        private void ProcessBombs()
        {
            if (bombTrackers.NullOrEmpty())
            {
                return;
            }

            for (int i = bombTrackers.Count - 1; i >= 0; i--)
            {
                BombTracker tracker = bombTrackers[i];
                Thing thing = tracker.thing;

                if (thing == null)
                {
                    bombTrackers.RemoveAt(i);
                    continue;
                }

                // Start fire on first tick
                if (!tracker.fireStarted)
                {
                    if (thing.Destroyed)
                    {
                        bombTrackers.RemoveAt(i);
                        continue;
                    }

                    // Until the warhead is on a map no fire starts and the tracker stays in the
                    // first phase, retried each tick.
                    Map bombMap = thing.Map;
                    if (bombMap != null)
                    {
                        Fire fire = (Fire)ThingMaker.MakeThing(ThingDefOf.Fire);
                        fire.fireSize = 0.5f;
                        GenSpawn.Spawn(fire, thing.Position, bombMap);

                        // Map and cell are recorded now because a destroyed warhead no longer
                        // reports them, and the explosions are placed from these values.
                        tracker.map = bombMap;
                        tracker.cell = thing.Position;
                        tracker.fireStarted = true;
                    }
                    continue;
                }

                // A warhead whose map has left Find.Maps was discarded with it, so nothing explodes.
                if (!Find.Maps.Contains(tracker.map))
                {
                    bombTrackers.RemoveAt(i);
                    continue;
                }

                // Check if explosion triggered or expired
                bool fireStillBurning = thing.Map != null && thing.Position.GetFirstThing<Fire>(thing.Map) != null;
                if (thing.Destroyed)
                {
                    // Destruction while tracked counts as detonation: a 12-cell Bomb explosion of
                    // 500 damage, then an 8-cell Flame explosion of 250, at the recorded cell.
                    GenExplosion.DoExplosion(tracker.cell, tracker.map, 12f, DamageDefOf.Bomb, null, 500);
                    GenExplosion.DoExplosion(tracker.cell, tracker.map, 8f, DamageDefOf.Flame, null, 250);
                    Messages.Message("BMC_AntimatterBombDetonated".Translate(), new LookTargets(tracker.cell, tracker.map), MessageTypeDefOf.ThreatBig, historical: false);
                    bombTrackers.RemoveAt(i);
                }
                else if (!thing.IsBurning() && !fireStillBurning)
                {
                    // Neither the warhead nor its cell still has fire, so the threat is treated as
                    // put out.
                    Messages.Message("BMC_AntimatterBombDefused".Translate(), new LookTargets(tracker.cell, tracker.map), MessageTypeDefOf.PositiveEvent, historical: false);
                    bombTrackers.RemoveAt(i);
                }
                else if (Find.TickManager.TicksGame > tracker.expireTick)
                {
                    // Past expiry the tracker is dropped without a message, and destroying the
                    // warhead later no longer triggers these explosions.
                    bombTrackers.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// The early return keeps it away from a map that is gone; the two flags let a caller skip
        /// the arrival message and the pirate-trace roll.
        /// </summary>
        public static void Deliver(Map map, CrateTier tier, bool showArrivalMessage = true, bool tryPirateTrace = true)
        {
            if (map == null || !Find.Maps.Contains(map))
            {
                return;
            }

            IntVec3 dropCell = DropCellFinder.BlackMarketDropSpot(map, BlackMarketCratesMod.Settings.dropMode);
            string contentsSummary;
            string rewardId;
            List<Thing> contents = CrateRewardGenerator.Generate(tier, map, dropCell, out contentsSummary, out rewardId);
            contents = CrateRewardGenerator.MergeStackableRewards(contents);

            // Animals without a faction are collected before the drop so they can be queued for
            // manhunter state after the pods release them.
            List<Pawn> animalsToManhunt = contents
                .OfType<Pawn>()
                .Where(pawn => pawn.RaceProps.Animal && pawn.Faction == null)
                .ToList();

            // Pods open after 110 ticks and contents arrive forbidden; fogged cells and roof
            // punching are allowed so any chosen spot works.
            DropPodUtility.DropThingsNear(dropCell, map, contents, openDelay: 110, leaveSlag: false, canRoofPunch: true, forbid: true, allowFogged: true);

            foreach (Pawn pawn in animalsToManhunt)
            {
                Current.Game.GetComponent<BlackMarketCratesGameComponent>().QueueManhunter(pawn);
            }

            // The warhead is found by def name among the delivered things, and only the first
            // intact one is both tracked and warned about.
            if (rewardId == "explosives")
            {
                Thing warhead = contents.FirstOrDefault(t => t.def.defName == "Shell_AntigrainWarhead" && !t.Destroyed);
                if (warhead != null)
                {
                    Current.Game.GetComponent<BlackMarketCratesGameComponent>().RegisterBomb(warhead);
                    Current.Game.GetComponent<BlackMarketCratesGameComponent>().QueueAntimatterWarning(warhead);
                }
            }

            if (showArrivalMessage)
            {
                Messages.Message("BMC_CrateArrivedText".Translate(), new LookTargets(dropCell, map), MessageTypeDefOf.NeutralEvent, historical: false);
            }
            // The reveal text is built now from the merged contents, with the tier price as the
            // value baseline.
            Current.Game.GetComponent<BlackMarketCratesGameComponent>().QueueReveal(map, dropCell, DescribeContents(contents, tier.Price, rewardId));
            if (rewardId == "stolenGoods")
            {
                // The full delivered contents list is passed on as the stolen goods.
                Current.Game.GetComponent<BlackMarketCratesGameComponent>().QueueStolenGoodsRetaliation(map, tier, contents);
            }
            if (tryPirateTrace)
            {
                Current.Game.GetComponent<BlackMarketCratesGameComponent>().TryQueuePirateTraceRaid(map, tier);
            }
        }

        /// <summary>
        /// A null or empty list and a list with no labelled things both produce the
        /// unknown-contents text.
        /// </summary>
        private static string DescribeContents(List<Thing> contents, int cratePrice, string rewardId)
        {
            if (contents.NullOrEmpty())
            {
                return "BMC_CrateContentsUnknown".Translate();
            }

            Dictionary<string, int> totals = new Dictionary<string, int>();
            float totalValue = 0f;
            foreach (Thing thing in contents)
            {
                if (thing == null)
                {
                    continue;
                }

                // Value counts every non-null thing, including ones with no label that are left
                // out of the listed lines.
                totalValue += EstimateThingValue(thing);

                string label = ContentLabel(thing);
                if (label.NullOrEmpty())
                {
                    continue;
                }

                // Things with the same label are combined, so two stacks of 50 of one item show as
                // a single line with x100.
                int count = Mathf.Max(1, thing.stackCount);
                if (totals.ContainsKey(label))
                {
                    totals[label] += count;
                }
                else
                {
                    totals[label] = count;
                }
            }

            if (!totals.Any())
            {
                return "BMC_CrateContentsUnknown".Translate();
            }

            // Sorted by count descending and then by label; a count of one shows the label alone,
            // higher counts add "x" and the number.
            List<string> lines = totals
                .OrderByDescending(pair => pair.Value)
                .ThenBy(pair => pair.Key)
                .Select(pair => pair.Value > 1 ? $"{pair.Key} x{pair.Value}" : pair.Key)
                .ToList();

            int actualValue = Mathf.RoundToInt(totalValue);
            string valueVerdictKey = CrateValueVerdictKey(totalValue, cratePrice);
            string estimatedValue = "BMC_CrateValueSummary".Translate(actualValue, (string)valueVerdictKey.Translate());
            string brokerComment = BrokerCrateComment(rewardId, valueVerdictKey, contents);

            // Layout: value line, blank line, one line per label, blank line, broker remark.
            return estimatedValue + "\n\n" + string.Join("\n", lines) + "\n\n" + brokerComment;
        }

        /// <summary>
        /// Pawns use the generator's own estimate; other things multiply market value, floored at
        /// 0, by stack size, and an exception while reading market value counts the thing as worth
        /// 0.
        /// </summary>
        private static float EstimateThingValue(Thing thing)
        {
            if (thing == null)
            {
                return 0f;
            }

            if (thing is Pawn pawn)
            {
                return CrateRewardGenerator.EstimatePawnValue(pawn);
            }

            try
            {
                return Mathf.Max(0f, thing.MarketValue) * Mathf.Max(1, thing.stackCount);
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Example at price 1000: 400 is Disaster, 800 Loss, 1200 Even, 1999 Profit and 2000
        /// Jackpot; each bound belongs to the higher band, and a price of 0 or less gives Unknown.
        /// </summary>
        private static string CrateValueVerdictKey(float totalValue, int cratePrice)
        {
            if (cratePrice <= 0)
            {
                return "BMC_ValueVerdictUnknown";
            }

            float ratio = totalValue / cratePrice;
            if (ratio < 0.45f)
            {
                return "BMC_ValueVerdictDisaster";
            }
            if (ratio < 0.85f)
            {
                return "BMC_ValueVerdictLoss";
            }
            if (ratio < 1.25f)
            {
                return "BMC_ValueVerdictEven";
            }
            if (ratio < 2.0f)
            {
                return "BMC_ValueVerdictProfit";
            }

            return "BMC_ValueVerdictJackpot";
        }

        /// <summary>
        /// Special reward ids get their own remark pools regardless of value; only other ids, and
        /// anomaly crates with nothing unsettling in them, fall back to the value verdict.
        /// </summary>
        private static string BrokerCrateComment(string rewardId, string verdictKey, List<Thing> contents)
        {
            string effectKey;
            switch (rewardId)
            {
                case "mechs":
                    effectKey = RandomCommentKey("BMC_CrateCommentDangerMechs", 4);
                    break;
                case "insects":
                    effectKey = RandomCommentKey("BMC_CrateCommentDangerInsects", 4);
                    break;
                case "manhunterBoomAnimals":
                    effectKey = RandomCommentKey("BMC_CrateCommentDangerBoomAnimals", 3);
                    break;
                case "manhunterAnimals":
                    effectKey = RandomCommentKey("BMC_CrateCommentDangerManhunter", 4);
                    break;
                case "explosives":
                    effectKey = HasAntigrainWarhead(contents)
                        ? RandomCommentKey("BMC_CrateCommentDangerAntigrain", 3)
                        : RandomCommentKey("BMC_CrateCommentDangerExplosives", 4);
                    break;
                case "anomaly":
                    effectKey = AnomalyCrateCommentKey(contents, verdictKey);
                    break;
                case "recruit":
                    effectKey = RandomCommentKey("BMC_CrateCommentRecruit", 6);
                    break;
                case "stolenGoods":
                    effectKey = RandomCommentKey("BMC_CrateCommentStolenGoods", 4);
                    break;
                case "junk":
                    effectKey = IsPureHygieneWasteCrate(contents)
                        ? RandomCommentKey("BMC_CrateCommentHygieneWaste", 5)
                        : RandomCommentKey("BMC_CrateCommentJunk", 5);
                    break;
                default:
                    effectKey = CrateValueCommentKey(verdictKey);
                    break;
            }

            return "BMC_CrateBrokerComment".Translate(effectKey.Translate());
        }

        private static bool HasAntigrainWarhead(List<Thing> contents)
        {
            // True when any delivered thing has the warhead def name; null entries and null defs
            // count as no match.
            return contents?.Any(thing => thing?.def?.defName == "Shell_AntigrainWarhead") == true;
        }

        /// <summary>
        /// An empty crate is not pure waste; a crate counts only when every thing, by def name, is
        /// fecal sludge or a bedpan.
        /// </summary>
        private static bool IsPureHygieneWasteCrate(List<Thing> contents)
        {
            if (contents == null || !contents.Any())
            {
                return false;
            }

            return contents.All(thing => IsHygieneWasteThing(thing?.def));
        }

        private static bool IsHygieneWasteThing(ThingDef def)
        {
            return def != null && (def.defName == "FecalSludge" || def.defName == "BedPan");
        }

        /// <summary>
        /// A count of 1 or less yields suffix 1 without rolling.
        /// </summary>
        private static string RandomCommentKey(string prefix, int count)
        {
            if (count > 1)
            {
                return prefix + Rand.RangeInclusive(1, count);
            }

            return prefix + "1";
        }

        /// <summary>
        /// Checks run in priority order: golden cube, unnatural corpse, any pawn, other unsettling
        /// things, then the value remark.
        /// </summary>
        private static string AnomalyCrateCommentKey(List<Thing> contents, string verdictKey)
        {
            if (contents?.Any(thing => IsGoldenCube(thing?.def)) == true)
            {
                return RandomCommentKey("BMC_CrateCommentGoldenCube", 5);
            }

            if (contents?.Any(IsUnnaturalCorpseThing) == true)
            {
                return RandomCommentKey("BMC_CrateCommentUnnaturalCorpse", 3);
            }

            if (contents?.OfType<Pawn>().Any() == true)
            {
                return RandomCommentKey("BMC_CrateCommentAnomalyDanger", 4);
            }

            if (contents?.Any(thing => IsUnsettlingAnomalyThing(thing?.def)) == true)
            {
                // The same roll as RandomCommentKey with a count of 4.
                return "BMC_CrateCommentAnomaly" + Rand.RangeInclusive(1, 4);
            }

            return CrateValueCommentKey(verdictKey);
        }

        /// <summary>
        /// A case-insensitive substring match, so any def name containing GoldenCube counts.
        /// </summary>
        private static bool IsGoldenCube(ThingDef def)
        {
            return def != null
                && !def.defName.NullOrEmpty()
                && def.defName.IndexOf("GoldenCube", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsUnnaturalCorpseThing(Thing thing)
        {
            if (thing == null)
            {
                return false;
            }

            // Any one of the three tests is enough: the type itself, its full type name, or the
            // def name.
            return thing is UnnaturalCorpse
                || thing.GetType().FullName == "Verse.UnnaturalCorpse"
                || thing.def?.defName == "UnnaturalCorpse";
        }

        /// <summary>
        /// Any corpse counts, so a crate with an ordinary corpse and no pawn still gets an anomaly
        /// remark.
        /// </summary>
        private static bool IsUnsettlingAnomalyThing(ThingDef def)
        {
            if (def == null || def.defName.NullOrEmpty())
            {
                return false;
            }

            string defName = def.defName;
            return def.IsCorpse
                || defName.IndexOf("Corpse", StringComparison.OrdinalIgnoreCase) >= 0
                || defName.IndexOf("GoldenCube", StringComparison.OrdinalIgnoreCase) >= 0
                || defName.IndexOf("RevenantSpine", StringComparison.OrdinalIgnoreCase) >= 0
                || defName.IndexOf("DustyWatch", StringComparison.OrdinalIgnoreCase) >= 0
                || defName.IndexOf("BlackberryWine", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Unknown and Even verdicts share the Even pool; the pool sizes 18, 19, 16, 16 and 20 must
        /// match the translation keys that exist.
        /// </summary>
        private static string CrateValueCommentKey(string verdictKey)
        {
            if (verdictKey == "BMC_ValueVerdictDisaster")
            {
                return RandomCommentKey("BMC_CrateCommentDisaster", 18);
            }

            if (verdictKey == "BMC_ValueVerdictLoss")
            {
                return RandomCommentKey("BMC_CrateCommentLoss", 19);
            }

            if (verdictKey == "BMC_ValueVerdictProfit")
            {
                return RandomCommentKey("BMC_CrateCommentProfit", 16);
            }

            if (verdictKey == "BMC_ValueVerdictJackpot")
            {
                return RandomCommentKey("BMC_CrateCommentJackpot", 16);
            }

            return RandomCommentKey("BMC_CrateCommentEven", 20);
        }

        /// <summary>
        /// Humanlike pawns with a short name are listed by name; other pawns by kind label, so
        /// animals of one kind are combined into one line; everything else, including a pawn with
        /// no kind, uses the label without count.
        /// </summary>
        private static string ContentLabel(Thing thing)
        {
            if (thing is Pawn pawn)
            {
                string name = pawn.Name?.ToStringShort;
                if (!name.NullOrEmpty() && (pawn.RaceProps?.Humanlike ?? false))
                {
                    return name;
                }

                if (pawn.kindDef != null)
                {
                    return pawn.kindDef.LabelCap.ToString();
                }
            }

            return thing.LabelCapNoCount;
        }

        /// <summary>
        /// Saved state of one tracked warhead; thing and map are saved as references, so after
        /// loading they point to the same loaded objects, while cell and fireStarted keep the
        /// tracker's phase.
        /// </summary>
        private class BombTracker : IExposable
        {
            public Thing thing;
            public Map map;
            public IntVec3 cell;
            public bool fireStarted;
            public int expireTick;

            public void ExposeData()
            {
                Scribe_References.Look(ref thing, "thing");
                Scribe_References.Look(ref map, "map");
                Scribe_Values.Look(ref cell, "cell");
                Scribe_Values.Look(ref fireStarted, "fireStarted", false);
                Scribe_Values.Look(ref expireTick, "expireTick", 0);
            }
        }

        /// <summary>
        /// One delayed warning letter; thing is saved as a reference, and fireTick is an absolute
        /// game tick.
        /// </summary>
        private class PendingAntimatterWarning : IExposable
        {
            public Thing thing;
            public int fireTick;

            public void ExposeData()
            {
                Scribe_References.Look(ref thing, "thing");
                Scribe_Values.Look(ref fireTick, "fireTick", 0);
            }
        }
    }
}
