/*
 * Drives extended rest on every tick of each player humanlike colonist. Every 250 ticks, it grows
 * or decays a timer hediff whose severity, in hours, feeds the mood thoughts. During Sleep slots,
 * it keeps fully rested pawns in a marked forced LayDown job. It releases them when sleep time
 * ends, or when they are drafted, dangerously hungry or need medical rest. It swaps them onto
 * interrupting work when a scan finds some, opening a suppression window during which rest is not
 * imposed again.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RestfulDowntime
{
    [HarmonyPatch(typeof(Pawn), "Tick")]
    public static class Patch_Pawn_Tick
    {
        /// <summary>
        /// 250 ticks is 0.1 in-game hour; it is the step for timer growth and decay and the
        /// interval between work scans.
        /// </summary>
        private const int TimerUpdateInterval = 250;
        private const float GameTicksPerHour = 2500f;

        public static void Postfix(Pawn __instance)
        {
            // Pawns that died or no longer qualify lose all cached state.
            if (__instance.Dead || !RestfulDowntimeUtility.ShouldProcessPawn(__instance))
            {
                RestfulDowntimeUtility.ClearPawnCaches(__instance);
                return;
            }

            // Unspawned pawns keep their state but are skipped.
            if (!__instance.Spawned)
            {
                return;
            }

            // IsHashIntervalTick offsets the interval per pawn, so timer updates for different
            // pawns fall on different ticks.
            if (__instance.IsHashIntervalTick(TimerUpdateInterval))
            {
                UpdateRestfulDowntimeTimer(__instance);
            }

            // Outside Sleep slots or in an emergency, forced rest ends, and a rested pawn with a
            // rest need is topped up to full as it leaves.
            if (!RestfulDowntimeUtility.IsSleepTime(__instance)
                || __instance.Drafted
                || RestfulDowntimeUtility.IsDangerouslyHungry(__instance)
                || RestfulDowntimeUtility.ShouldYieldToMedicalRest(__instance))
            {
                ReleaseForcedRest(__instance, RestfulDowntimeUtility.ShouldFillRestOnRelease(__instance));
                return;
            }

            // Pawns still catching up on ordinary sleep are left to vanilla resting, with no
            // suppression window. A pawn whose category is switched off goes on to the release below.
            if (RestfulDowntimeUtility.IsPawnCategoryEnabled(__instance)
                && !RestfulDowntimeUtility.CanSuppressSleepForTopPriorityWork(__instance))
            {
                RestfulDowntimeUtility.ClearSleepSuppression(__instance);
                return;
            }

            if (RestfulDowntimeUtility.AllowWorkInterruptions
                && RestfulDowntimeUtility.IsSleepSuppressed(__instance))
            {
                // While suppressed, each scan that still finds work restarts the window; the scan
                // runs without requiring forced rest and its job is discarded. Rest therefore
                // resumes only after a full window with no work found.
                if (__instance.IsHashIntervalTick(TimerUpdateInterval))
                {
                    Job topPriorityJob = RestfulDowntimeUtility.TryMakeInterruptingWorkJob(__instance, false);
                    if (topPriorityJob != null)
                    {
                        RestfulDowntimeUtility.SuppressSleepForTopPriorityWork(__instance);
                    }
                }
                return;
            }

            // Otherwise, such as a disabled category, forced rest is released without topping up
            // rest.
            if (!RestfulDowntimeUtility.ShouldGiveForcedRestJob(__instance))
            {
                ReleaseForcedRest(__instance, false);
                return;
            }

            KeepRestfulDowntimePawnResting(__instance);

            // Work is scanned only for pawns actually in a marked forced rest job. A find opens
            // the suppression window before the job starts, so the rest patches step aside.
            if (RestfulDowntimeUtility.AllowWorkInterruptions
                && __instance.IsHashIntervalTick(TimerUpdateInterval)
                && RestfulDowntimeUtility.HasForcedRestJob(__instance))
            {
                Job topPriorityJob = RestfulDowntimeUtility.TryMakeInterruptingWorkJob(__instance);
                if (topPriorityJob != null)
                {
                    RestfulDowntimeUtility.SuppressSleepForTopPriorityWork(__instance);
                    StartTopPriorityJob(__instance, topPriorityJob);
                }
            }
        }

        private static void UpdateRestfulDowntimeTimer(Pawn pawn)
        {
            RestfulDowntimeSettingsExtension settings = RestfulDowntimeUtility.Settings;
            Hediff timer = pawn.health.hediffSet.GetFirstHediffOfDef(RestfulDowntimeUtility.RestfulDowntimeTimerDef);
            HediffComp_RestfulDowntimeTimer comp = GetTimerComp(timer);
            // 250 ticks gives 0.1 hours per update.
            float updateHours = GenDate.TicksToHours(TimerUpdateInterval);

            if (RestfulDowntimeUtility.IsRestfulDowntimeActive(pawn))
            {
                // At a rate of 1 extra hour per rest hour, each update adds 0.1, so one hour of
                // downtime adds 1.0 severity; a zero or negative rate adds nothing and never
                // creates the timer.
                float gain = updateHours
                    * Mathf.Max(0f, settings.extraRestHoursGainedPerRestHour);

                if (gain <= 0f)
                {
                    return;
                }

                if (timer == null)
                {
                    // The hediff is created on first gain, starting from zero severity.
                    timer = pawn.health.AddHediff(RestfulDowntimeUtility.RestfulDowntimeTimerDef);
                    timer.Severity = 0f;
                    comp = GetTimerComp(timer);
                }

                comp?.ClearDecay();
                // Severity stays within 0 and timerMaxSeverity.
                timer.Severity = Mathf.Clamp(
                    timer.Severity + gain,
                    0f,
                    Mathf.Max(0f, settings.timerMaxSeverity));
                return;
            }

            if (timer == null)
            {
                return;
            }

            // A timer that is nearly empty is removed instead of decayed.
            if (timer.Severity <= 0.001f)
            {
                pawn.health.RemoveHediff(timer);
                return;
            }

            // At or above a stage threshold, severity stays fixed while a per-stage countdown
            // runs, and the timer is removed when the countdown ends.
            int stage = RestfulDowntimeUtility.GetThoughtStage(timer.Severity);
            if (stage >= 0)
            {
                float remainingHours;
                // The stored countdown continues only while the stage matches; a stage change
                // restarts it at that stage's full duration.
                if (comp != null && comp.decayStage == stage && comp.decayRemainingHours > 0f)
                {
                    remainingHours = comp.decayRemainingHours;
                }
                else
                {
                    remainingHours = RestfulDowntimeUtility.DecayDurationHoursForStage(stage);
                    if (remainingHours <= 0f)
                    {
                        pawn.health.RemoveHediff(timer);
                        return;
                    }

                    if (comp != null)
                    {
                        comp.decayStage = stage;
                        comp.decayRemainingHours = remainingHours;
                        comp.decayRatePerHour = 0f;
                    }
                }

                // A 6-hour stage duration lasts 60 updates, or 15000 ticks, before the timer is
                // removed.
                remainingHours -= updateHours;
                if (remainingHours <= 0f)
                {
                    pawn.health.RemoveHediff(timer);
                    return;
                }

                if (comp != null)
                {
                    comp.decayRemainingHours = remainingHours;
                }
                return;
            }

            // Below stage zero, the countdown is cleared and severity falls linearly instead.
            if (comp != null)
            {
                comp.decayStage = -1;
                comp.decayRemainingHours = 0f;
            }
            float decayRatePerHour = comp?.decayRatePerHour ?? 0f;

            // The rate is fixed when first needed, so the timer empties over the stage-zero
            // duration: severity 0.5 with a 2-hour duration gives 0.25 per hour.
            if (decayRatePerHour <= 0f)
            {
                float durationHours = RestfulDowntimeUtility.DecayDurationHoursForSeverity(timer.Severity);
                if (durationHours <= 0f)
                {
                    pawn.health.RemoveHediff(timer);
                    return;
                }

                decayRatePerHour = timer.Severity / durationHours;
                if (comp != null)
                {
                    comp.decayRatePerHour = decayRatePerHour;
                }
            }

            // Each update removes the rate times 0.1 hour: 0.25 per hour takes 0.025 per step and
            // empties 0.5 in 20 updates.
            float decay = decayRatePerHour * TimerUpdateInterval / GameTicksPerHour;
            // The timer is removed when this step would leave it under 0.001.
            if (timer.Severity <= decay + 0.001f)
            {
                pawn.health.RemoveHediff(timer);
            }
            else
            {
                timer.Severity = Mathf.Max(0f, timer.Severity - decay);
            }
        }

        private static HediffComp_RestfulDowntimeTimer GetTimerComp(Hediff hediff)
        {
            HediffWithComps hediffWithComps = hediff as HediffWithComps;
            // Returns null when the hediff carries no comps or lacks the timer comp; callers then
            // keep no decay state.
            return hediffWithComps == null
                ? null
                : hediffWithComps.TryGetComp<HediffComp_RestfulDowntimeTimer>();
        }

        private static void ReleaseForcedRest(Pawn pawn, bool fillRest = true)
        {
            // Only acts on a pawn in a marked forced rest job.
            if (!RestfulDowntimeUtility.HasForcedRestJob(pawn))
            {
                return;
            }

            // Suppression and the mark are cleared before the job ends, so the next ticks treat
            // the pawn as not yet resting.
            RestfulDowntimeUtility.ClearSleepSuppression(pawn);
            RestfulDowntimeUtility.UnmarkForcedRestJob(pawn);
            pawn.CurJob.forceSleep = false;
            if (fillRest && pawn.needs?.rest != null)
            {
                pawn.needs.rest.CurLevel = 1f;
            }
            // Ending with InterruptForced makes the pawn pick a new job.
            pawn.jobs?.EndCurrentJob(JobCondition.InterruptForced);
        }

        private static void StartTopPriorityJob(Pawn pawn, Job job)
        {
            // The rest job loses its mark and forceSleep before the work job replaces it.
            if (RestfulDowntimeUtility.HasForcedRestJob(pawn))
            {
                RestfulDowntimeUtility.UnmarkForcedRestJob(pawn);
                pawn.CurJob.forceSleep = false;
            }

            // With resumeCurJobAfterwards false, the pawn does not go back to the lying job after
            // the work.
            pawn.jobs?.StartJob(
                job,
                JobCondition.InterruptForced,
                resumeCurJobAfterwards: false,
                cancelBusyStances: true);
        }

        private static void KeepRestfulDowntimePawnResting(Pawn pawn)
        {
            // A pawn already in forced rest, or in lovin, is left alone.
            if (RestfulDowntimeUtility.HasForcedRestJob(pawn) || pawn.CurJobDef == JobDefOf.Lovin)
            {
                return;
            }

            // Only idle or rest jobs are taken over.
            if (!RestfulDowntimeUtility.IsIdleOrRestJob(pawn))
            {
                return;
            }

            // A pawn already lying in bed is converted in place rather than given a new job.
            if (pawn.CurJobDef == JobDefOf.LayDown && RestUtility.InBed(pawn) && pawn.CurJob != null)
            {
                pawn.CurJob.forceSleep = true;
                RestfulDowntimeUtility.MarkForcedRestJob(pawn);
                return;
            }

            // New rest jobs are tried at most once per 60 ticks.
            if (!pawn.IsHashIntervalTick(60))
            {
                return;
            }

            Job restJob = RestfulDowntimeUtility.MakeForcedRestJob(pawn);
            if (restJob != null)
            {
                pawn.jobs?.StartJob(
                    restJob,
                    JobCondition.InterruptForced,
                    resumeCurJobAfterwards: false,
                    cancelBusyStances: true);
            }
        }
    }
}
