/*
 * Stand-in for the game's pawns, not the game itself: needs, timetable, work settings, health and
 * hediffs, jobs and their plain drivers, a small think tree (eating, JobGiver_GetRest, work,
 * wandering), four work givers, bed and medical-rest helpers, reachability, and thought workers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse;
using Verse.AI;

namespace Verse
{
    /// <summary>
    /// Each tick a pawn's needs change, then its job tracker either asks the think tree for a job
    /// or checks whether the current job is done, by the def name and the ticks since StartJob, and
    /// applies its effect, such as refilling food. The think tree ranks the food, rest and work
    /// givers by priority and falls back to wandering. Work givers scan things, then cells. Need
    /// levels and hediffs go through Scribe in ExposeData.
    /// </summary>
    public class Pawn : Thing
    {
        public string Name;
        public Faction faction;
        public RaceProperties raceProps = new RaceProperties();
        public Pawn_NeedsTracker needs;
        public Pawn_TimetableTracker timetable;
        public Pawn_WorkSettings workSettings;
        public Pawn_Ownership ownership;
        public Pawn_DraftController drafter;
        public Pawn_HealthTracker health;
        public Pawn_JobTracker jobs;

        public Faction Faction => faction;
        public RaceProperties RaceProps => raceProps;
        public bool Dead { get; set; }
        public bool Drafted => drafter != null && drafter.Drafted;
        public Job CurJob => jobs?.curJob;
        public JobDef CurJobDef => CurJob?.def;

        /// <summary>Needs change, then the current job runs, or the think tree gives one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick()
        {
            needs?.NeedsTick();
            jobs?.JobTrackerTick();
        }

        /// <summary>Needs and hediffs are saved; the job is not, so a loaded pawn picks a new one.</summary>
        public void ExposeData()
        {
            needs.rest?.ExposeLevel("rest");
            needs.food?.ExposeLevel("food");
            health.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                jobs.curJob = null;
            }
        }
    }

    public class Pawn_HealthTracker
    {
        private readonly Pawn pawn;
        public readonly HediffSet hediffSet = new HediffSet();

        public Pawn_HealthTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        /// <summary>Makes a hediff of the def's class, with a comp for each of the def's comps.</summary>
        public Hediff AddHediff(HediffDef def)
        {
            Hediff hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            if (hediff is HediffWithComps withComps && def.comps != null)
            {
                foreach (HediffCompProperties props in def.comps)
                {
                    HediffComp comp = (HediffComp)Activator.CreateInstance(props.compClass);
                    comp.props = props;
                    comp.parent = withComps;
                    withComps.comps.Add(comp);
                }
            }
            hediffSet.hediffs.Add(hediff);
            return hediff;
        }

        public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);

        internal void ExposeData()
        {
            List<string> defNames = hediffSet.hediffs.Select(h => h.def.defName).ToList();
            Scribe_Collections.Look(ref defNames, "hediffs", LookMode.Value);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                hediffSet.hediffs.Clear();
                foreach (string defName in defNames ?? new List<string>())
                {
                    AddHediff(DefDatabase<HediffDef>.GetNamed(defName));
                }
            }
            for (int i = 0; i < hediffSet.hediffs.Count; i++)
            {
                if (Scribe.EnterNode("hediff" + i))
                {
                    hediffSet.hediffs[i].ExposeData();
                    Scribe.ExitNode();
                }
            }
        }
    }

    public class HediffSet
    {
        public readonly List<Hediff> hediffs = new List<Hediff>();

        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.Find(h => h.def == def);
    }

    public class Hediff
    {
        public HediffDef def;
        public Pawn pawn;
        private float severity;

        /// <summary>Never above the def's maxSeverity.</summary>
        public virtual float Severity
        {
            get => severity;
            // There is no lower bound here, so a negative severity is kept; the game's setter also
            // clamps from below at the def's minimum.
            set => severity = Math.Min(value, def.maxSeverity);
        }

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref severity, "severity", 0f);
        }
    }

    public class Hediff_Injury : Hediff
    {
        public bool tended;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref tended, "tended", false);
        }
    }

    public class HediffWithComps : Hediff
    {
        public readonly List<HediffComp> comps = new List<HediffComp>();

        public T TryGetComp<T>() where T : HediffComp => comps.OfType<T>().FirstOrDefault();

        public override void ExposeData()
        {
            base.ExposeData();
            foreach (HediffComp comp in comps)
            {
                comp.CompExposeData();
            }
        }
    }

    public class HediffComp
    {
        public HediffWithComps parent;
        public HediffCompProperties props;

        public virtual void CompExposeData()
        {
        }
    }
}

namespace RimWorld
{
    public class Need
    {
        private float curLevel;

        public float MaxLevel => 1f;

        public float CurLevel
        {
            get => curLevel;
            set => curLevel = Math.Clamp(value, 0f, MaxLevel);
        }

        public float CurLevelPercentage
        {
            get => CurLevel / MaxLevel;
            set => CurLevel = value * MaxLevel;
        }

        internal void ExposeLevel(string label)
        {
            float level = curLevel;
            Scribe_Values.Look(ref level, label, 0f);
            CurLevel = level;
        }
    }

    public class Need_Rest : Need
    {
    }

    public class Need_Food : Need
    {
    }

    public class Pawn_NeedsTracker
    {
        /// <summary>Rest fills in 8 hours in bed and empties in 32 awake; food empties in 48.</summary>
        private const float RestGainPerTick = 1f / (8 * TickManager.TicksPerHour);
        private const float RestFallPerTick = 1f / (32 * TickManager.TicksPerHour);
        private const float FoodFallPerTick = 1f / (48 * TickManager.TicksPerHour);
        private readonly Pawn pawn;
        public Need_Rest rest;
        public Need_Food food;

        public Pawn_NeedsTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        internal void NeedsTick()
        {
            if (rest != null)
            {
                // This changes every tick, while the game steps needs every 150 ticks. A pawn in
                // bed gains 1/20000 rest a tick, so it goes from 0 to full in 20000 ticks, which
                // is 8 hours.
                rest.CurLevel += RestUtility.InBed(pawn) ? RestGainPerTick : -RestFallPerTick;
            }
            if (food != null)
            {
                food.CurLevel -= FoodFallPerTick;
            }
        }
    }

    public class Pawn_TimetableTracker
    {
        public readonly List<TimeAssignmentDef> times = Enumerable.Range(0, 24)
            .Select(hour => hour >= 22 || hour < 6 ? TimeAssignmentDefOf.Sleep : TimeAssignmentDefOf.Anything)
            .ToList();

        public TimeAssignmentDef CurrentAssignment => times[Find.TickManager.HourOfDay];
    }

    public class Pawn_WorkSettings
    {
        private readonly Dictionary<WorkTypeDef, int> priorities = new Dictionary<WorkTypeDef, int>();

        public int GetPriority(WorkTypeDef workType) => priorities.TryGetValue(workType, out int priority) ? priority : 0;

        public void SetPriority(WorkTypeDef workType, int priority) => priorities[workType] = priority;

        public bool WorkIsActive(WorkTypeDef workType) => GetPriority(workType) > 0;
    }

    public class Pawn_Ownership
    {
        private readonly Pawn pawn;

        public Pawn_Ownership(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public Building_Bed OwnedBed { get; private set; }

        public void ClaimBed(Building_Bed bed)
        {
            // The previous bed keeps this pawn as its owner, and the bed's old owner keeps it as
            // OwnedBed; the game releases both when a bed is claimed.
            bed.owner = pawn;
            OwnedBed = bed;
        }
    }

    public class Pawn_DraftController
    {
        public bool Drafted { get; set; }
    }

    public static class RestUtility
    {
        /// <summary>Lying in a bed means a LayDown whose target is a bed.</summary>
        public static Building_Bed CurrentBed(Pawn pawn)
        {
            // Any LayDown job on a bed counts from the tick it starts, because pawns here never
            // walk. The game needs the pawn to be lying on the bed.
            return pawn.CurJobDef == JobDefOf.LayDown ? pawn.CurJob.targetA.Thing as Building_Bed : null;
        }

        public static bool InBed(Pawn pawn) => CurrentBed(pawn) != null;

        /// <summary>The sleeper's own bed, else a bed nobody owns.</summary>
        public static Building_Bed FindBedFor(Pawn sleeper, Pawn traveler, bool checkSocialProperness, bool ignoreOtherReservations = false)
        {
            // The traveler and both flags are ignored. The game's search also weighs reservations,
            // reach and social properness.
            return sleeper.ownership?.OwnedBed
                ?? sleeper.Map?.things.OfType<Building_Bed>().FirstOrDefault(bed => bed.owner == null);
        }
    }

    public static class HealthAIUtility
    {
        public static bool ShouldSeekMedicalRest(Pawn pawn)
        {
            // Only an untended injury counts here. The game also sends pawns with tended,
            // still-healing injuries to rest.
            return pawn.health.hediffSet.hediffs.Any(h => h is Hediff_Injury injury && !injury.tended);
        }
    }

    public struct ThoughtState
    {
        private int stageIndex;

        public bool Active => stageIndex >= 0;
        public int StageIndex => stageIndex;
        public static ThoughtState Inactive => new ThoughtState { stageIndex = -1 };

        public static ThoughtState ActiveAtStage(int stageIndex) => new ThoughtState { stageIndex = stageIndex };
    }

    public class ThoughtWorker
    {
        public ThoughtDef def;

        public ThoughtState CurrentState(Pawn p) => CurrentStateInternal(p);

        protected virtual ThoughtState CurrentStateInternal(Pawn p) => ThoughtState.Inactive;
    }

    public class JobGiver_GetFood : ThinkNode_JobGiver
    {
        public override float GetPriority(Pawn pawn) => pawn.needs?.food != null && pawn.needs.food.CurLevelPercentage < 0.3f ? 9.7f : 0f;

        protected override Job TryGiveJob(Pawn pawn) => JobMaker.MakeJob(JobDefOf.Ingest);
    }

    /// <summary>
    /// The stand-in's plain rest rule: high in a Sleep slot while rest is below full, or anywhere
    /// when rest is low; 0 for a pawn with no rest need. The job is a LayDown in a found bed.
    /// </summary>
    public class JobGiver_GetRest : ThinkNode_JobGiver
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override float GetPriority(Pawn pawn)
        {
            Need_Rest rest = pawn.needs?.rest;
            if (rest == null)
            {
                return 0f;
            }
            bool sleepSlot = pawn.timetable?.CurrentAssignment == TimeAssignmentDefOf.Sleep;
            return (sleepSlot && rest.CurLevel < 1f) || rest.CurLevel < 0.3f ? 8f : 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Job TryGiveJob(Pawn pawn)
        {
            Building_Bed bed = RestUtility.FindBedFor(pawn, pawn, true);
            return bed == null ? null : JobMaker.MakeJob(JobDefOf.LayDown, bed);
        }
    }

    /// <summary>Outside Sleep slots, the first job of the pawn's active work types, best priority first.</summary>
    public class JobGiver_Work : ThinkNode_JobGiver
    {
        public override float GetPriority(Pawn pawn) => pawn.timetable?.CurrentAssignment == TimeAssignmentDefOf.Sleep ? 0f : 5f;

        protected override Job TryGiveJob(Pawn pawn)
        {
            IEnumerable<WorkTypeDef> workTypes = DefDatabase<WorkTypeDef>.AllDefsListForReading
                .Where(pawn.workSettings.WorkIsActive)
                .OrderBy(pawn.workSettings.GetPriority)
                .ThenByDescending(workType => workType.naturalPriority);
            foreach (WorkGiver giver in workTypes.SelectMany(w => w.workGiversByPriority).Select(g => g.Worker))
            {
                if (giver.ShouldSkip(pawn))
                {
                    continue;
                }
                Job job = giver is WorkGiver_Scanner scanner ? scanner.ScanJob(pawn) : giver.NonScanJob(pawn);
                if (job != null)
                {
                    return job;
                }
            }
            return null;
        }
    }

    public abstract class WorkGiver
    {
        public WorkGiverDef def;

        public virtual bool ShouldSkip(Pawn pawn, bool forced = false) => false;

        public virtual Job NonScanJob(Pawn pawn) => null;
    }

    public abstract class WorkGiver_Scanner : WorkGiver
    {
        public virtual ThingRequest PotentialWorkThingRequest => default;

        public virtual PathEndMode PathEndMode => PathEndMode.Touch;

        public virtual Danger MaxPathDanger(Pawn pawn) => Danger.Deadly;

        public virtual IEnumerable<Thing> PotentialWorkThingsGlobal(Pawn pawn) => null;

        public virtual IEnumerable<IntVec3> PotentialWorkCellsGlobal(Pawn pawn) => null;

        public virtual bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false) => false;

        public virtual Job JobOnThing(Pawn pawn, Thing t, bool forced = false) => null;

        public virtual bool HasJobOnCell(Pawn pawn, IntVec3 c, bool forced = false) => false;

        public virtual Job JobOnCell(Pawn pawn, IntVec3 c, bool forced = false) => null;

        internal Job ScanJob(Pawn pawn)
        {
            IEnumerable<Thing> things = PotentialWorkThingsGlobal(pawn)
                ?? (def.scanThings ? pawn.Map.listerThings.ThingsMatching(PotentialWorkThingRequest) : Enumerable.Empty<Thing>());
            // This takes the first match in list order, where the game picks the closest reachable
            // thing.
            Thing thing = things.FirstOrDefault(t => !t.IsForbidden(pawn) && pawn.CanReach(t, PathEndMode, MaxPathDanger(pawn)) && HasJobOnThing(pawn, t));
            if (thing != null)
            {
                return JobOnThing(pawn, thing);
            }
            foreach (IntVec3 cell in PotentialWorkCellsGlobal(pawn) ?? Enumerable.Empty<IntVec3>())
            {
                if (!cell.IsForbidden(pawn) && pawn.CanReach(cell, PathEndMode, MaxPathDanger(pawn)) && HasJobOnCell(pawn, cell))
                {
                    return JobOnCell(pawn, cell);
                }
            }
            return null;
        }
    }

    public class WorkGiver_FightFires : WorkGiver_Scanner
    {
        public override ThingRequest PotentialWorkThingRequest => ThingRequest.ForDef(ThingDefOf.Fire);

        public override bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false) => t is Fire && !t.Destroyed;

        public override Job JobOnThing(Pawn pawn, Thing t, bool forced = false) => JobMaker.MakeJob(JobDefOf.BeatFire, t);
    }

    public class WorkGiver_Tend : WorkGiver_Scanner
    {
        public override IEnumerable<Thing> PotentialWorkThingsGlobal(Pawn pawn) => pawn.Map.mapPawns.Where(HealthAIUtility.ShouldSeekMedicalRest);

        public override bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false) => t is Pawn patient && patient != pawn && HealthAIUtility.ShouldSeekMedicalRest(patient);

        public override Job JobOnThing(Pawn pawn, Thing t, bool forced = false) => JobMaker.MakeJob(JobDefOf.TendPatient, t);
    }

    public class WorkGiver_PatientGoToBedRecuperate : WorkGiver
    {
        public override Job NonScanJob(Pawn pawn)
        {
            Building_Bed bed = HealthAIUtility.ShouldSeekMedicalRest(pawn) ? RestUtility.FindBedFor(pawn, pawn, true) : null;
            return bed == null ? null : JobMaker.MakeJob(JobDefOf.LayDown, bed);
        }
    }

    public class WorkGiver_CleanFilth : WorkGiver_Scanner
    {
        public override IEnumerable<IntVec3> PotentialWorkCellsGlobal(Pawn pawn) => pawn.Map.dirtyCells.ToList();

        public override bool HasJobOnCell(Pawn pawn, IntVec3 c, bool forced = false) => pawn.Map.dirtyCells.Contains(c);

        public override Job JobOnCell(Pawn pawn, IntVec3 c, bool forced = false) => JobMaker.MakeJob(JobDefOf.Clean, c);
    }
}

namespace Verse.AI
{
    public enum JobCondition
    {
        None,
        Succeeded,
        InterruptForced
    }

    public enum PathEndMode
    {
        Touch
    }

    /// <summary>The map has no walls, so a pawn reaches every cell of its map and every thing on it.</summary>
    public static class ReachabilityUtility
    {
        public static bool CanReach(this Pawn pawn, LocalTargetInfo dest, PathEndMode peMode, Danger maxDanger)
        {
            return pawn.Spawned && (dest.Thing == null || dest.Thing.Map == pawn.Map);
        }
    }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA;
        public bool playerForced;
        public bool forceSleep;
        internal int startTick;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def) => new Job { def = def };

        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
    }

    public abstract class ThinkNode_JobGiver
    {
        public virtual float GetPriority(Pawn pawn) => 0f;

        protected abstract Job TryGiveJob(Pawn pawn);

        public Job TryIssueJobPackage(Pawn pawn) => TryGiveJob(pawn);
    }

    /// <summary>Drafted pawns wait; others take the first job of the givers above 0, highest first, else wander.</summary>
    public static class ThinkTree
    {
        private static readonly ThinkNode_JobGiver[] JobGivers = { new JobGiver_GetFood(), new JobGiver_GetRest(), new JobGiver_Work() };

        public static Job FindJob(Pawn pawn)
        {
            if (pawn.Drafted)
            {
                return JobMaker.MakeJob(JobDefOf.Wait);
            }
            var ranked = JobGivers.Select(giver => (giver, priority: giver.GetPriority(pawn)))
                .Where(entry => entry.priority > 0f)
                .OrderByDescending(entry => entry.priority)
                .ToList();
            foreach (var entry in ranked)
            {
                Job job = entry.giver.TryIssueJobPackage(pawn);
                if (job != null)
                {
                    return job;
                }
            }
            return JobMaker.MakeJob(JobDefOf.GotoWander);
        }
    }

    public class Pawn_JobTracker
    {
        private readonly Pawn pawn;
        public Job curJob;

        public Pawn_JobTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public void StartJob(Job newJob, JobCondition lastJobEndCondition = JobCondition.None, bool resumeCurJobAfterwards = false, bool cancelBusyStances = true)
        {
            // The current job is replaced without being ended, and the other arguments are
            // ignored. The game ends the old job with lastJobEndCondition.
            newJob.startTick = Find.TickManager.TicksGame;
            curJob = newJob;
        }

        public void EndCurrentJob(JobCondition condition, bool startNewJob = true)
        {
            curJob = null;
            if (startNewJob)
            {
                StartJobFromThinkTree();
            }
        }

        internal void JobTrackerTick()
        {
            if (curJob == null)
            {
                StartJobFromThinkTree();
            }
            else if (IsDone(curJob))
            {
                EndCurrentJob(JobCondition.Succeeded);
            }
        }

        private void StartJobFromThinkTree()
        {
            Job job = ThinkTree.FindJob(pawn);
            if (job != null)
            {
                StartJob(job);
            }
        }

        /// <summary>Each job's plain driver: true when the job has done its work.</summary>
        private bool IsDone(Job job)
        {
            int elapsed = Find.TickManager.TicksGame - job.startTick;
            switch (job.def.defName)
            {
                case "LayDown":
                    return !job.forceSleep && !HealthAIUtility.ShouldSeekMedicalRest(pawn)
                        && (pawn.needs?.rest == null || pawn.needs.rest.CurLevel >= 1f);
                case "Ingest":
                    if (elapsed < 250) return false;
                    pawn.needs.food.CurLevel = 1f;
                    return true;
                case "BeatFire":
                    if (elapsed < 250 && !job.targetA.Thing.Destroyed) return false;
                    job.targetA.Thing.Destroy();
                    return true;
                case "TendPatient":
                    if (elapsed < 500) return false;
                    foreach (Hediff_Injury injury in ((Pawn)job.targetA.Thing).health.hediffSet.hediffs.OfType<Hediff_Injury>())
                    {
                        injury.tended = true;
                    }
                    return true;
                case "Clean":
                    if (elapsed < 250) return false;
                    pawn.Map.dirtyCells.Remove(job.targetA.Cell);
                    return true;
                case "Lovin":
                    return elapsed >= 2500;
                case "Wait":
                    return elapsed >= 250;
                default:
                    return elapsed >= 1;
            }
        }
    }
}
