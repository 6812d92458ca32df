/*
 * The rest priority, forced rest and the downtime timer, through the patched
 * JobGiver_GetRest and Pawn.Tick as the stand-in's think tree and tick call them.
 */
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace RestfulDowntime.Tests
{
    public class ColonyTests
    {
        /// <summary>
        /// Every tick count below is built from this, so the tests follow the game's hour length
        /// rather than a fixed number.
        /// </summary>
        private const int Hour = TickManager.TicksPerHour;

        [Fact]
        public void SleepSlotRaisesRestPriorityAndMedicalRestRaisesItFurther()
        {
            // Hour 23 of day 1 falls in the sleep slot, so the patched GetPriority postfix gives
            // 5.5 for a colonist with a rest need, and 9.5 once a Cut hediff is added.
            Host.StartColony(23);
            Pawn ana = Host.Colonist("Ana", true);
            JobGiver_GetRest giver = new JobGiver_GetRest();

            Assert.Equal(5.5f, giver.GetPriority(ana));
            ana.health.AddHediff(HediffDef.Named("Cut"));
            Assert.Equal(9.5f, giver.GetPriority(ana));
        }

        [Fact]
        public void RestPriorityIsUntouchedOutsideSleepOrForADisabledCategory()
        {
            // At hour 12 the priority stays 0. Moving the clock into the slot does not raise it
            // once the category Ana belongs to, pawns with a rest need, is switched off. Settings
            // are static, but each StartColony loads them from a new folder, so the change does
            // not reach other tests.
            Host.StartColony(12);
            Pawn ana = Host.Colonist("Ana", true);
            JobGiver_GetRest giver = new JobGiver_GetRest();
            Assert.Equal(0f, giver.GetPriority(ana));

            Find.TickManager.ticksGame = 23 * Hour;
            RestfulDowntimeMod.Settings.enableNormalPawnExtraRest = false;
            Assert.Equal(0f, giver.GetPriority(ana));
        }

        [Fact]
        public void RestedPawnLiesInForcedRestThroughTheSleepSlotAndLeavesRested()
        {
            Host.StartColony(21);
            Pawn ana = Host.Colonist("Ana", true);

            // Starting at 21:00, one hour and 60 ticks puts the clock just past 22:00, and by then
            // Ana is in a forced LayDown in her own bed.
            Host.Ticks(Hour + 60);
            Assert.Equal(JobDefOf.LayDown, ana.CurJobDef);
            Assert.True(ana.CurJob.forceSleep);
            Assert.True(RestUtility.InBed(ana));

            // Eight more hours reach 6:00 of day 2 plus 60 ticks; by then forced rest has ended
            // and her rest need is nearly full.
            Host.Ticks(8 * Hour);
            Assert.NotEqual(JobDefOf.LayDown, ana.CurJobDef);
            Assert.True(ana.needs.rest.CurLevel > 0.99f);
        }

        [Fact]
        public void DraftOrHungerEndsForcedRestAndLovinOrPlayerOrdersAreKept()
        {
            Host.StartColony(23);
            Pawn ana = Host.Colonist("Ana", true);
            Pawn bo = Host.Colonist("Bo", false);
            // Bo has no rest need, yet both colonists are in forced rest 60 ticks into hour 23.
            Host.Ticks(60);
            Assert.True(ana.CurJob.forceSleep && bo.CurJob.forceSleep);

            // A single tick is enough for drafting to replace Ana's rest with Wait, and for a food
            // level of 10% to send Bo to eat.
            ana.drafter.Drafted = true;
            bo.needs.food.CurLevelPercentage = 0.1f;
            Host.Ticks(1);
            Assert.Equal(JobDefOf.Wait, ana.CurJobDef);
            Assert.Equal(JobDefOf.Ingest, bo.CurJobDef);

            // Lovin in her bed and a player-forced Wait keep running for 120 ticks instead of
            // being replaced by forced rest.
            ana.drafter.Drafted = false;
            ana.jobs.StartJob(JobMaker.MakeJob(JobDefOf.Lovin, ana.ownership.OwnedBed));
            bo.jobs.StartJob(new Job { def = JobDefOf.Wait, playerForced = true });
            Host.Ticks(120);
            Assert.Equal(JobDefOf.Lovin, ana.CurJobDef);
            Assert.Equal(JobDefOf.Wait, bo.CurJobDef);
        }

        [Fact]
        public void SwitchingTheCategoryOffEndsForcedRestAndNoBedMeansNone()
        {
            Host.StartColony(23);
            Pawn bo = Host.Colonist("Bo", false);
            // Cy is spawned without claiming a bed, unlike the colonists from Host.Colonist, and
            // gets no LayDown.
            Pawn cy = GenSpawn.Spawn(PawnGenerator.GeneratePawn("Cy", true), Find.CurrentMap);
            Host.Ticks(60);
            Assert.True(bo.CurJob.forceSleep);
            Assert.NotEqual(JobDefOf.LayDown, cy.CurJobDef);

            // Switching the sleepless category off ends Bo's forced rest within one tick.
            RestfulDowntimeMod.Settings.enableSleeplessPawnRest = false;
            Host.Ticks(1);
            Assert.NotEqual(JobDefOf.LayDown, bo.CurJobDef);
        }

        [Fact]
        public void TimerGrowsAnHourAnHourUpToSevenThenCountsDownTwelveHours()
        {
            // From 22:00 severity grows by about one per hour and reaches the cap of 7 after eight
            // hours in all, at 6:00 of day 2.
            Host.StartColony(22);
            Pawn bo = Host.Colonist("Bo", false);

            Host.Ticks(Hour);
            Assert.InRange(Host.Timer(bo).Severity, 0.85f, 1.05f);
            Host.Ticks(7 * Hour);
            Assert.Equal(7f, Host.Timer(bo).Severity);
            // Eleven hours later it still holds at 7 instead of falling. The hediff is gone only
            // an hour and 250 ticks after that, which is the twelve-hour countdown the test is
            // named for.
            Host.Ticks(11 * Hour);
            Assert.Equal(7f, Host.Timer(bo).Severity);
            Host.Ticks(Hour + 250);
            Assert.Null(Host.Timer(bo));
        }

        [Fact]
        public void TimerBelowStageZeroDecaysLinearlyOverSixHours()
        {
            // Outside the slot, a timer set to 0.6 loses 0.1 per hour, so it reads 0.5 after one
            // hour and reaches zero after six hours, when the hediff is removed.
            Host.StartColony(12);
            Pawn ana = Host.Colonist("Ana", true);
            ana.health.AddHediff(HediffDef.Named("Hediff_RestfulDowntimeTimer")).Severity = 0.6f;

            Host.Ticks(Hour);
            Assert.Equal(0.5f, Host.Timer(ana).Severity, 0.001f);
            Host.Ticks(5 * Hour);
            Assert.Null(Host.Timer(ana));
        }
    }
}
