/*
 * Work that interrupts forced rest, the mood thoughts, and
 * the timer's countdown through a save and load of the game.
 */
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace RestfulDowntime.Tests
{
    public class InterruptionTests
    {
        private const int Hour = TickManager.TicksPerHour;

        /// <summary>Sleepless, so the rest need never sends the pawn to bed on its own.</summary>
        private static Pawn RestingFirefighter()
        {
            // At hour 23 she is in forced rest after 60 ticks. Priority 1 makes Firefighter
            // top-priority work, which may interrupt rest even apart from its place on the default
            // whitelist.
            Host.StartColony(23);
            Pawn ana = Host.Colonist("Ana", false);
            ana.workSettings.SetPriority(DefDatabase<WorkTypeDef>.GetNamed("Firefighter"), 1);
            Host.Ticks(60);
            Assert.True(ana.CurJob.forceSleep);
            return ana;
        }

        [Fact]
        public void FireInterruptsForcedRestWhichResumesAfterAQuietWindow()
        {
            Pawn ana = RestingFirefighter();
            // A forbidden fire is not work she may take, so 500 ticks later she is still resting,
            // and that fire is still standing at the end.
            Fire forbidden = GenSpawn.Spawn(new Fire(), Find.CurrentMap);
            forbidden.SetForbidden(true);
            Host.Ticks(500);
            Assert.True(ana.CurJob.forceSleep);
            GenSpawn.Spawn(new Fire(), Find.CurrentMap);

            // The interruption scan keeps a no-work result for 250 ticks, so within that span the
            // new fire turns her rest into BeatFire.
            Host.Ticks(250);
            Assert.Equal(JobDefOf.BeatFire, ana.CurJobDef);
            // After 3500 more ticks she is still not lying down while the quiet window runs; 1000
            // ticks later forced rest has resumed.
            Host.Ticks(3500);
            Assert.NotEqual(JobDefOf.LayDown, ana.CurJobDef);
            Host.Ticks(1000);
            Assert.True(ana.CurJob.forceSleep);
            Assert.False(forbidden.Destroyed);
        }

        [Fact]
        public void WorkFoundDuringTheWindowRestartsItAndNoToggleMeansNoInterruption()
        {
            Pawn ana = RestingFirefighter();
            GenSpawn.Spawn(new Fire(), Find.CurrentMap);
            // The second fire appears 1000 ticks after the first, while the quiet window is
            // running.
            Host.Ticks(1000);
            Fire second = GenSpawn.Spawn(new Fire(), Find.CurrentMap);
            Host.Ticks(4000);
            // Each scan that finds the second fire restarts the window and drops its job, so the
            // pawn neither rests nor beats it.
            Assert.NotEqual(JobDefOf.LayDown, ana.CurJobDef);
            Assert.False(second.Destroyed);
            // Once the second fire is destroyed nothing restarts the window, and 4300 ticks later
            // forced rest is back.
            second.Destroy();
            Host.Ticks(4300);
            Assert.True(ana.CurJob.forceSleep);

            // With both interruption toggles off, a new fire no longer ends forced rest.
            RestfulDowntimeMod.Settings.allowTopPriorityWorkInterruptions = false;
            RestfulDowntimeMod.Settings.allowWhitelistedWorkInterruptions = false;
            GenSpawn.Spawn(new Fire(), Find.CurrentMap);
            Host.Ticks(500);
            Assert.True(ana.CurJob.forceSleep);
        }

        [Fact]
        public void ANoWorkScanIsKeptFor250Ticks()
        {
            Pawn ana = RestingFirefighter();
            // The first scan finds no work and its result is kept, so a fire spawned straight
            // after still gets null. Moving ticksGame on by 250 without ticking is enough for the
            // next call to scan again and return BeatFire.
            Assert.Null(RestfulDowntimeUtility.TryMakeInterruptingWorkJob(ana));
            GenSpawn.Spawn(new Fire(), Find.CurrentMap);
            Assert.Null(RestfulDowntimeUtility.TryMakeInterruptingWorkJob(ana));

            Current.Game.tickManager.ticksGame += 250;
            Assert.Equal(JobDefOf.BeatFire, RestfulDowntimeUtility.TryMakeInterruptingWorkJob(ana).def);
        }

        [Fact]
        public void ThoughtStageFollowsTheTimerForPawnsWithAndWithoutRest()
        {
            Host.StartColony(12);
            Pawn ana = Host.Colonist("Ana", true);
            Pawn bo = Host.Colonist("Bo", false);
            // Stages gives, for each ThoughtDef in database order, the worker's current stage
            // index, where -1 means the thought is not active. The two-element results show that
            // the database holds two thoughts.
            ThoughtDef[] thoughts = DefDatabase<ThoughtDef>.AllDefsListForReading.ToArray();
            int[] Stages(Pawn pawn) => thoughts.Select(def => def.Worker.CurrentState(pawn).StageIndex).ToArray();

            Assert.Equal(new[] { -1, -1 }, Stages(ana));
            // Severity 3.5 on Ana, who has a rest need, gives stage 1 of the first thought only;
            // severity 7 on sleepless Bo gives stage 2 of the second thought only.
            ana.health.AddHediff(HediffDef.Named("Hediff_RestfulDowntimeTimer")).Severity = 3.5f;
            bo.health.AddHediff(HediffDef.Named("Hediff_RestfulDowntimeTimer")).Severity = 7f;
            Assert.Equal(new[] { 1, -1 }, Stages(ana));
            Assert.Equal(new[] { -1, 2 }, Stages(bo));

            // With Ana's timer at 0.5 and mood thoughts switched off, neither pawn has an active
            // stage.
            Host.Timer(ana).Severity = 0.5f;
            RestfulDowntimeMod.Settings.enableMoodThoughts = false;
            Assert.Equal(new[] { -1, -1 }, Stages(ana));
            Assert.Equal(new[] { -1, -1 }, Stages(bo));
        }

        [Fact]
        public void TimerCountdownSurvivesASaveAndLoad()
        {
            // Ten hours from 22:00 reach 8:00 of day 2, where the countdown is at decay stage 2
            // with some hours remaining.
            Host.StartColony(22);
            Pawn bo = Host.Colonist("Bo", false);
            Host.Ticks(10 * Hour);
            // The countdown state lives in the hediff's comp, and it is fetched again after
            // loading rather than read through this reference.
            HediffComp_RestfulDowntimeTimer countdown = ((HediffWithComps)Host.Timer(bo)).TryGetComp<HediffComp_RestfulDowntimeTimer>();
            Assert.Equal(2, countdown.decayStage);
            float remaining = countdown.decayRemainingHours;
            string path = Path.Combine(Host.NewConfigFolder(), "save.xml");

            // The three hours ticked after saving change the live state, so loading the file must
            // bring back severity 7, the same decay stage and the exact remaining hours.
            Current.Game.Save(path);
            Host.Ticks(3 * Hour);
            Current.Game.Load(path);

            countdown = ((HediffWithComps)Host.Timer(bo)).TryGetComp<HediffComp_RestfulDowntimeTimer>();
            Assert.Equal(7f, Host.Timer(bo).Severity);
            Assert.Equal(2, countdown.decayStage);
            Assert.Equal(remaining, countdown.decayRemainingHours);
        }
    }
}
