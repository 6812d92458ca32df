/*
 * Patches the vanilla rest job giver twice. During Sleep slots, the priority postfix lifts rest to
 * at least 9.5 when medical rest is needed and drops it to 0 while suppressed. Otherwise it lifts
 * rest to at least 5.5 for qualifying pawns. The job prefix returns false to replace the vanilla
 * job with a forced LayDown, or with no job while suppressed, and returns true to let vanilla run.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace RestfulDowntime
{
    [HarmonyPatch(typeof(JobGiver_GetRest), "GetPriority")]
    public static class Patch_JobGiver_GetRest_Priority
    {
        public static void Postfix(Pawn pawn, ref float __result)
        {
            if (!RestfulDowntimeUtility.ShouldProcessPawn(pawn)) return;

            if (pawn.timetable != null && pawn.timetable.CurrentAssignment == TimeAssignmentDefOf.Sleep)
            {
                if (RestfulDowntimeUtility.ShouldYieldToMedicalRest(pawn))
                {
                    // A medical need cancels any suppression window.
                    RestfulDowntimeUtility.ClearSleepSuppression(pawn);
                    if (__result < RestfulDowntimeUtility.MedicalRestPriority)
                        __result = RestfulDowntimeUtility.MedicalRestPriority;
                }
                else if (RestfulDowntimeUtility.IsSleepSuppressed(pawn))
                {
                    // A priority of 0 keeps the rest giver from being chosen while found work has
                    // suppressed sleep.
                    __result = 0f;
                }
                else
                {
                    if (!RestfulDowntimeUtility.ShouldOverrideRestPriority(pawn))
                    {
                        return;
                    }

                    if (__result < RestfulDowntimeUtility.SleepPriority) __result = RestfulDowntimeUtility.SleepPriority;
                }
            }
        }
    }

    [HarmonyPatch(typeof(JobGiver_GetRest), "TryGiveJob")]
    public static class Patch_JobGiver_GetRest_Job
    {
        public static bool Prefix(Pawn pawn, ref Job __result)
        {
            if (!RestfulDowntimeUtility.ShouldProcessPawn(pawn)) return true;
            if (pawn.Drafted) return true;

            if (RestfulDowntimeUtility.ShouldYieldToMedicalRest(pawn))
            {
                RestfulDowntimeUtility.ClearSleepSuppression(pawn);
                return true;
            }

            if (RestfulDowntimeUtility.IsSleepSuppressed(pawn))
            {
                // Skips the original method and gives no rest job.
                __result = null;
                return false;
            }

            // Uses the same 15% threshold as IsDangerouslyHungry, leaving hungry pawns to vanilla.
            if (pawn.needs?.food != null && pawn.needs.food.CurLevelPercentage < 0.15f)
            {
                return true;
            }

            if (pawn.timetable != null && pawn.timetable.CurrentAssignment == TimeAssignmentDefOf.Sleep)
            {
                if (!RestfulDowntimeUtility.ShouldOverrideRestPriority(pawn))
                {
                    return true;
                }

                if (!RestfulDowntimeUtility.ShouldGiveForcedRestJob(pawn))
                {
                    return true;
                }

                // A pawn already in a forced LayDown in bed keeps its job, and the mark is set
                // again in case it was cleared.
                if (pawn.CurJobDef == JobDefOf.LayDown && RestUtility.InBed(pawn) && pawn.CurJob != null && pawn.CurJob.forceSleep)
                {
                    RestfulDowntimeUtility.MarkForcedRestJob(pawn);
                    __result = pawn.CurJob;
                    return false;
                }

                Job restfulDowntimeJob = RestfulDowntimeUtility.MakeForcedRestJob(pawn);
                if (restfulDowntimeJob != null)
                {
                    __result = restfulDowntimeJob;
                    return false;
                }
            }

            // With no bed found, or outside a Sleep slot, the vanilla logic runs.
            return true;
        }
    }
}
