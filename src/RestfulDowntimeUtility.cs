/*
 * Holds the shared rules and per-pawn state for extended bed rest. It decides which colonists
 * qualify: player humanlikes in a Sleep slot, fully rested or sleepless, and not needing medical
 * rest. It also builds and recognizes forced LayDown jobs and scans for work allowed to interrupt
 * them. Three static maps keyed by thingIDNumber hold the state: a forced-rest mark, a suppression
 * end tick and a work-scan throttle, and ClearPawnCaches drops all three. It also maps timer
 * severity, counted in hours, to thought stages and decay durations.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RestfulDowntime
{
    internal static class RestfulDowntimeUtility
    {
        /// <summary>
        /// Minimum rest-giver priority during Sleep slots for qualifying pawns; a higher vanilla
        /// result is left as it is.
        /// </summary>
        public const float SleepPriority = 5.5f;
        /// <summary>
        /// Minimum rest-giver priority when medical rest is needed; it sits above SleepPriority, so
        /// treatment rest outranks downtime.
        /// </summary>
        public const float MedicalRestPriority = 9.5f;
        /// <summary>
        /// A "no work found" scan result stays valid for 250 ticks, a tenth of an in-game hour at
        /// 2500 ticks per hour.
        /// </summary>
        private const int TopPriorityWorkScanInterval = 250;
        /// <summary>
        /// Length of a sleep suppression window: 4000 ticks, or 1.6 in-game hours, restarted each
        /// time interrupting work is found.
        /// </summary>
        private const int TopPriorityWorkQuietTicks = 4000;
        /// <summary>
        /// Result of the last interrupting-work scan for one pawn; Tick is the game tick the scan
        /// ran on.
        /// </summary>
        private struct TopPriorityWorkCacheEntry
        {
            public int Tick;
            public bool HasWork;
        }

        private static HediffDef restfulDowntimeTimerDef;
        private static readonly Dictionary<int, TopPriorityWorkCacheEntry> TopPriorityWorkCache = new Dictionary<int, TopPriorityWorkCacheEntry>();
        /// <summary>
        /// Game tick before which the pawn's rest job giver is blocked; an entry past its tick is
        /// removed on the next IsSleepSuppressed check.
        /// </summary>
        private static readonly Dictionary<int, int> SleepSuppressedUntilTick = new Dictionary<int, int>();
        /// <summary>
        /// Pawns given a forced rest job; a mark counts only while HasForcedRestJob confirms the
        /// current job matches it.
        /// </summary>
        private static readonly HashSet<int> ForcedRestPawnIds = new HashSet<int>();

        public static bool IsSleepTime(Pawn pawn)
        {
            // A pawn with no timetable yields null here, so it never counts as in sleep time.
            return pawn.timetable?.CurrentAssignment == TimeAssignmentDefOf.Sleep;
        }

        public static bool ShouldProcessPawn(Pawn pawn)
        {
            // Null race properties count as not humanlike.
            return pawn != null && (pawn.RaceProps?.Humanlike ?? false) && pawn.Faction == Faction.OfPlayer;
        }

        public static HediffDef RestfulDowntimeTimerDef
        {
            get
            {
                if (restfulDowntimeTimerDef == null)
                {
                    restfulDowntimeTimerDef = HediffDef.Named("Hediff_RestfulDowntimeTimer");
                }
                return restfulDowntimeTimerDef;
            }
        }

        public static RestfulDowntimeSettingsExtension Settings
        {
            get
            {
                // Falls back to a fresh default-valued extension when the def carries none, so
                // callers never receive null.
                return RestfulDowntimeTimerDef.GetModExtension<RestfulDowntimeSettingsExtension>() ?? new RestfulDowntimeSettingsExtension();
            }
        }

        public static bool IsDangerouslyHungry(Pawn pawn)
        {
            // Food below 15% counts as dangerous; a pawn without a food need never qualifies.
            return pawn.needs?.food != null && pawn.needs.food.CurLevelPercentage < 0.15f;
        }

        public static bool ShouldYieldToMedicalRest(Pawn pawn)
        {
            return pawn?.health != null && HealthAIUtility.ShouldSeekMedicalRest(pawn);
        }

        public static bool IsPawnCategoryEnabled(Pawn pawn)
        {
            RestfulDowntimeModSettings settings = RestfulDowntimeMod.Settings;
            // Pawns without a rest need follow the sleepless toggle and the rest follow the normal
            // toggle; with no settings loaded, both categories are enabled.
            if (pawn.needs?.rest == null)
            {
                return settings == null || settings.enableSleeplessPawnRest;
            }

            return settings == null || settings.enableNormalPawnExtraRest;
        }

        public static bool ShouldOverrideRestPriority(Pawn pawn)
        {
            // All three must hold for the raised rest priority and the forced rest job: a Sleep
            // slot, an enabled category and no pending medical rest.
            return IsSleepTime(pawn)
                && IsPawnCategoryEnabled(pawn)
                && !ShouldYieldToMedicalRest(pawn);
        }

        public static bool ShouldGiveForcedRestJob(Pawn pawn)
        {
            return ShouldOverrideRestPriority(pawn);
        }

        public static bool CanGainRestfulDowntime(Pawn pawn)
        {
            if (!IsPawnCategoryEnabled(pawn))
            {
                return false;
            }

            // Sleepless pawns qualify at once, while others need at least 99.9% rest, so extra
            // downtime starts only after ordinary sleep has filled the need.
            return pawn.needs?.rest == null || pawn.needs.rest.CurLevelPercentage >= 0.999f;
        }

        public static bool CanSuppressSleepForTopPriorityWork(Pawn pawn)
        {
            return CanGainRestfulDowntime(pawn);
        }

        public static bool AllowWorkInterruptions
        {
            get
            {
                RestfulDowntimeModSettings settings = RestfulDowntimeMod.Settings;
                // Either the top-priority toggle or the whitelisted toggle turns interruptions on;
                // per-work rules are decided by settings.CanWorkInterruptRest.
                return settings == null
                    || settings.allowTopPriorityWorkInterruptions
                    || settings.allowWhitelistedWorkInterruptions;
            }
        }

        public static bool ShouldFillRestOnRelease(Pawn pawn)
        {
            // Only pawns that have a rest need and already qualify for downtime get their rest set
            // to full when released.
            return pawn.needs?.rest != null && CanGainRestfulDowntime(pawn);
        }

        public static bool IsSleepSuppressed(Pawn pawn)
        {
            if (pawn == null)
            {
                return false;
            }

            // The entry is dropped when interruptions are off or the pawn is no longer fully
            // rested, so a window cannot outlast those conditions.
            if (!AllowWorkInterruptions || !CanSuppressSleepForTopPriorityWork(pawn))
            {
                SleepSuppressedUntilTick.Remove(pawn.thingIDNumber);
                return false;
            }

            int untilTick;
            if (SleepSuppressedUntilTick.TryGetValue(pawn.thingIDNumber, out untilTick))
            {
                // Still inside the window; an expired entry is removed here lazily.
                if (Find.TickManager.TicksGame < untilTick)
                {
                    return true;
                }
                SleepSuppressedUntilTick.Remove(pawn.thingIDNumber);
            }

            return false;
        }

        public static void SuppressSleepForTopPriorityWork(Pawn pawn)
        {
            if (pawn == null || !AllowWorkInterruptions || !CanSuppressSleepForTopPriorityWork(pawn))
            {
                return;
            }

            // Overwrites any existing window, so each call pushes its end forward: a call at tick
            // 10000 ends the window at tick 14000.
            SleepSuppressedUntilTick[pawn.thingIDNumber] = Find.TickManager.TicksGame + TopPriorityWorkQuietTicks;
        }

        public static void ClearSleepSuppression(Pawn pawn)
        {
            if (pawn == null)
            {
                return;
            }

            SleepSuppressedUntilTick.Remove(pawn.thingIDNumber);
        }

        public static void ClearPawnCaches(Pawn pawn)
        {
            if (pawn == null)
            {
                return;
            }

            int pawnId = pawn.thingIDNumber;
            // Removing all three entries means a pawn that stops qualifying leaves no state
            // behind.
            TopPriorityWorkCache.Remove(pawnId);
            SleepSuppressedUntilTick.Remove(pawnId);
            ForcedRestPawnIds.Remove(pawnId);
        }

        public static Job TryMakeInterruptingWorkJob(Pawn pawn, bool requireForcedRestJob = true)
        {
            // No scan runs when medical rest is needed, interruptions are off, or the pawn lacks
            // work settings or a map. By default it also skips pawns not currently in a marked
            // forced rest job.
            if (ShouldYieldToMedicalRest(pawn)
                || !AllowWorkInterruptions
                || (requireForcedRestJob && !HasForcedRestJob(pawn))
                || pawn.workSettings == null
                || pawn.Map == null)
            {
                return null;
            }

            int now = Find.TickManager.TicksGame;
            int pawnId = pawn.thingIDNumber;
            TopPriorityWorkCacheEntry cached;
            // Within 250 ticks of the last scan, a cached "no work" answer returns null without
            // scanning, and a cached "work" answer rescans because the job itself is not stored.
            // After a no-work scan at tick 1000, calls return null through tick 1249 and scan
            // again at tick 1250.
            if (TopPriorityWorkCache.TryGetValue(pawnId, out cached)
                && now - cached.Tick < TopPriorityWorkScanInterval)
            {
                return cached.HasWork ? TryMakeAvailableInterruptingWorkJobNow(pawn) : null;
            }

            Job job = TryMakeAvailableInterruptingWorkJobNow(pawn);
            TopPriorityWorkCache[pawnId] = new TopPriorityWorkCacheEntry
            {
                Tick = now,
                HasWork = job != null
            };
            return job;
        }

        private static Job TryMakeAvailableInterruptingWorkJobNow(Pawn pawn)
        {
            if (pawn.workSettings == null || pawn.Map == null)
            {
                return null;
            }

            // The def list is copied before sorting, so the shared DefDatabase list keeps its
            // order.
            List<WorkTypeDef> workTypes = new List<WorkTypeDef>(DefDatabase<WorkTypeDef>.AllDefsListForReading);
            workTypes.Sort((left, right) => CompareWorkTypesForInterruptions(pawn, left, right));

            // Work types are tried in sorted order, and the first job found is returned.
            for (int i = 0; i < workTypes.Count; i++)
            {
                WorkTypeDef workType = workTypes[i];
                int priority = pawn.workSettings.GetPriority(workType);
                if (!pawn.workSettings.WorkIsActive(workType) || !CanWorkInterruptRest(workType, priority))
                {
                    continue;
                }

                for (int workGiverIndex = 0; workGiverIndex < workType.workGiversByPriority.Count; workGiverIndex++)
                {
                    // Within a work type, givers are visited in the type's workGiversByPriority
                    // order.
                    WorkGiver workGiver = workType.workGiversByPriority[workGiverIndex].Worker;
                    if (workGiver.ShouldSkip(pawn))
                    {
                        continue;
                    }

                    // Only scanner givers are tried; other WorkGiver kinds are passed over.
                    WorkGiver_Scanner scanner = workGiver as WorkGiver_Scanner;
                    if (scanner != null)
                    {
                        Job job = TryMakeScannerJob(scanner, pawn);
                        if (job != null)
                        {
                            return job;
                        }
                    }
                }

            }

            return null;
        }

        private static int CompareWorkTypesForInterruptions(Pawn pawn, WorkTypeDef left, WorkTypeDef right)
        {
            // A lower priority number sorts first, and 1 is the highest priority; 0 means disabled
            // and also sorts first, but WorkIsActive filters it out.
            int order = pawn.workSettings.GetPriority(left).CompareTo(pawn.workSettings.GetPriority(right));
            if (order != 0)
            {
                return order;
            }

            // Ties go to the higher naturalPriority, then to the lower def index for a stable
            // order; at equal priority, natural priority 1300 is tried before 1200.
            order = right.naturalPriority.CompareTo(left.naturalPriority);
            return order != 0 ? order : left.index.CompareTo(right.index);
        }

        private static bool CanWorkInterruptRest(WorkTypeDef workType, int priority)
        {
            RestfulDowntimeModSettings settings = RestfulDowntimeMod.Settings;
            if (settings == null)
            {
                // Without settings, only priority-1 work may interrupt rest.
                return priority == 1;
            }

            return settings.CanWorkInterruptRest(workType, priority);
        }

        private static Job TryMakeScannerJob(WorkGiver_Scanner scanner, Pawn pawn)
        {
            try
            {
                IEnumerable<Thing> potentialWork = scanner.PotentialWorkThingsGlobal(pawn);
                // When a thing-scanning giver returns no global list, the map's lister is queried
                // with the giver's thing request; things are tried before cells, and forbidden or
                // unreachable targets are skipped.
                if (potentialWork == null && scanner.def.scanThings)
                {
                    potentialWork = pawn.Map.listerThings.ThingsMatching(scanner.PotentialWorkThingRequest);
                }
                if (potentialWork != null)
                {
                    foreach (Thing thing in potentialWork)
                    {
                        if (thing != null && !thing.IsForbidden(pawn) && pawn.CanReach(thing, scanner.PathEndMode, scanner.MaxPathDanger(pawn)) && scanner.HasJobOnThing(pawn, thing))
                        {
                            return scanner.JobOnThing(pawn, thing);
                        }
                    }
                }

                IEnumerable<IntVec3> potentialCells = scanner.PotentialWorkCellsGlobal(pawn);
                if (potentialCells != null)
                {
                    foreach (IntVec3 cell in potentialCells)
                    {
                        if (!cell.IsForbidden(pawn) && pawn.CanReach(cell, scanner.PathEndMode, scanner.MaxPathDanger(pawn)) && scanner.HasJobOnCell(pawn, cell))
                        {
                            return scanner.JobOnCell(pawn, cell);
                        }
                    }
                }
            }
            catch
            {
                // An exception from any work giver makes it report no job rather than break the
                // caller's tick.
                return null;
            }

            return null;
        }

        public static bool HasForcedRestJob(Pawn pawn)
        {
            if (pawn == null)
            {
                return false;
            }

            int pawnId = pawn.thingIDNumber;
            bool hasCachedMark = ForcedRestPawnIds.Contains(pawnId);
            // The mark alone is not enough: the current job must also be a LayDown with forceSleep
            // set. Otherwise the mark is dropped, so marks clear themselves once the pawn's job
            // changes.
            bool hasForcedSleepJob = hasCachedMark
                && pawn.CurJobDef == JobDefOf.LayDown
                && pawn.CurJob != null
                && pawn.CurJob.forceSleep;
            if (!hasForcedSleepJob)
            {
                ForcedRestPawnIds.Remove(pawnId);
            }

            return hasForcedSleepJob;
        }

        public static void MarkForcedRestJob(Pawn pawn)
        {
            if (pawn != null)
            {
                ForcedRestPawnIds.Add(pawn.thingIDNumber);
            }
        }

        public static void UnmarkForcedRestJob(Pawn pawn)
        {
            if (pawn != null)
            {
                ForcedRestPawnIds.Remove(pawn.thingIDNumber);
            }
        }

        public static bool IsRestfulDowntimeActive(Pawn pawn)
        {
            // The downtime timer grows only while all four hold: a Sleep slot, fully rested or
            // sleepless, in a marked forced rest job, and lying in bed.
            return IsSleepTime(pawn)
                && CanGainRestfulDowntime(pawn)
                && HasForcedRestJob(pawn)
                && RestUtility.InBed(pawn);
        }

        public static int GetThoughtStage(float severity)
        {
            RestfulDowntimeSettingsExtension settings = Settings;
            // Thresholds are tested highest first, so the highest stage reached wins, and severity
            // below stage zero returns -1. With thresholds of 1, 4 and 8 hours, severity 5 gives
            // stage 1.
            if (severity >= settings.stageTwoRequiredHours) return 2;
            if (severity >= settings.stageOneRequiredHours) return 1;
            if (severity >= settings.stageZeroRequiredHours) return 0;
            return -1;
        }

        public static float DecayDurationHoursForSeverity(float severity)
        {
            RestfulDowntimeSettingsExtension settings = Settings;
            // Any severity below the stage-one threshold, including below stage zero, uses stage
            // zero's duration.
            if (severity >= settings.stageTwoRequiredHours) return settings.stageTwoDurationHours;
            if (severity >= settings.stageOneRequiredHours) return settings.stageOneDurationHours;
            return settings.stageZeroDurationHours;
        }

        public static float DecayDurationHoursForStage(int stage)
        {
            RestfulDowntimeSettingsExtension settings = Settings;
            switch (stage)
            {
                case 2: return settings.stageTwoDurationHours;
                case 1: return settings.stageOneDurationHours;
                case 0: return settings.stageZeroDurationHours;
                // Stages outside 0 to 2, such as -1, get zero duration.
                default: return 0f;
            }
        }

        public static bool IsIdleOrRestJob(Pawn pawn)
        {
            Job job = pawn.CurJob;
            if (job?.def == null)
            {
                // A pawn with no current job counts as idle.
                return true;
            }

            if (job.playerForced)
            {
                // Player-forced jobs are never treated as idle, so player orders are not replaced.
                return false;
            }

            string defName = job.def.defName;
            // Matching is by defName string and covers lying down, waiting, wandering and standing
            // socially.
            return defName == "LayDown"
                || defName == "Wait"
                || defName == "Wait_MaintainPosture"
                || defName == "GotoWander"
                || defName == "StandAndBeSociallyActive";
        }

        public static Building_Bed FindBedForForcedRest(Pawn pawn)
        {
            // Prefers the bed the pawn is already in, then a bed search, then the pawn's owned
            // bed; returns null if none is found.
            Building_Bed currentBed = RestUtility.CurrentBed(pawn);
            if (currentBed != null)
            {
                return currentBed;
            }

            Building_Bed foundBed = RestUtility.FindBedFor(pawn, pawn, true, false);
            if (foundBed != null)
            {
                return foundBed;
            }

            return pawn.ownership?.OwnedBed;
        }

        public static Job MakeForcedRestJob(Pawn pawn)
        {
            Building_Bed bed = FindBedForForcedRest(pawn);
            if (bed == null)
            {
                return null;
            }

            Job job = JobMaker.MakeJob(JobDefOf.LayDown, bed);
            // A LayDown with forceSleep plus the mark is the combination HasForcedRestJob looks
            // for.
            job.forceSleep = true;
            // The mark is set before the job starts; if the job never becomes current, the next
            // HasForcedRestJob call drops the mark.
            MarkForcedRestJob(pawn);
            return job;
        }
    }
}
