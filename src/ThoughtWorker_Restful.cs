/*
 * Two thought workers read the same timer hediff and map its severity to a stage through
 * GetThoughtStage. One handles colonists with a rest need and the other those without, so a pawn
 * matches at most one. Both stay inactive when mood thoughts are switched off, and missing
 * settings count as on.
 */
using RimWorld;
using Verse;

namespace RestfulDowntime
{
    public class ThoughtWorker_Restful_Normal : ThoughtWorker
    {
        protected override ThoughtState CurrentStateInternal(Pawn p)
        {
            if (RestfulDowntimeMod.Settings?.enableMoodThoughts == false) return ThoughtState.Inactive;
            if (!RestfulDowntimeUtility.ShouldProcessPawn(p)) return ThoughtState.Inactive;
            if (p.needs?.rest == null) return ThoughtState.Inactive;

            Hediff timer = p.health.hediffSet.GetFirstHediffOfDef(RestfulDowntimeUtility.RestfulDowntimeTimerDef);
            if (timer == null) return ThoughtState.Inactive;

            int stage = RestfulDowntimeUtility.GetThoughtStage(timer.Severity);
            // Severity below the stage-zero threshold gives -1, which shows no thought.
            return stage >= 0 ? ThoughtState.ActiveAtStage(stage) : ThoughtState.Inactive;
        }
    }

    public class ThoughtWorker_Restful_Awake : ThoughtWorker
    {
        protected override ThoughtState CurrentStateInternal(Pawn p)
        {
            if (RestfulDowntimeMod.Settings?.enableMoodThoughts == false) return ThoughtState.Inactive;
            if (!RestfulDowntimeUtility.ShouldProcessPawn(p)) return ThoughtState.Inactive;
            // Only pawns that lack a rest need get this thought.
            if (p.needs?.rest != null) return ThoughtState.Inactive;

            Hediff timer = p.health.hediffSet.GetFirstHediffOfDef(RestfulDowntimeUtility.RestfulDowntimeTimerDef);
            if (timer == null) return ThoughtState.Inactive;

            int stage = RestfulDowntimeUtility.GetThoughtStage(timer.Severity);
            return stage >= 0 ? ThoughtState.ActiveAtStage(stage) : ThoughtState.Inactive;
        }
    }
}
