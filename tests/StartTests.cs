/*
 * The mod folder loads, the mod starts as the game starts it and its Harmony patches take
 * hold.
 */
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RestfulDowntime.Tests
{
    /// <summary>
    /// The assembly attribute above turns off parallel runs because every test shares static state
    /// such as RestfulDowntimeMod.Settings, Current.Game and the window stack.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void StartLoadsTheModFolderAndAppliesEveryPatch()
        {
            // Start returns the single running mod. Its three Harmony patches are registered under
            // an owner id equal to the package id.
            RestfulDowntimeMod mod = Host.Start(Host.NewConfigFolder());

            Assert.Equal("dortarix.restfuldowntime", mod.Content.PackageId);
            Assert.Equal("Restful Downtime", mod.SettingsCategory());
            Assert.Contains("dortarix.restfuldowntime", Harmony.GetPatchInfo(AccessTools.Method(typeof(Pawn), "Tick")).Postfixes.Select(p => p.owner));
            Assert.Contains("dortarix.restfuldowntime", Harmony.GetPatchInfo(AccessTools.Method(typeof(JobGiver_GetRest), "GetPriority")).Postfixes.Select(p => p.owner));
            Assert.Contains("dortarix.restfuldowntime", Harmony.GetPatchInfo(AccessTools.Method(typeof(JobGiver_GetRest), "TryGiveJob")).Prefixes.Select(p => p.owner));

            // The timer def carries exactly one comp, the cap of 7 comes from its mod extension,
            // and exactly two ThoughtDefs have three stages each.
            HediffDef timer = HediffDef.Named("Hediff_RestfulDowntimeTimer");
            Assert.IsType<HediffCompProperties_RestfulDowntimeTimer>(Assert.Single(timer.comps));
            Assert.Equal(7f, timer.GetModExtension<RestfulDowntimeSettingsExtension>().timerMaxSeverity);
            Assert.Equal(2, DefDatabase<ThoughtDef>.AllDefsListForReading.Count(def => def.stages.Count == 3));

            // A pawn that is neither spawned nor given a bed still gets 5.5 at hour 23, so the
            // priority does not depend on either.
            Current.Game = new Game();
            Current.Game.tickManager.ticksGame = 23 * TickManager.TicksPerHour;
            Pawn pawn = PawnGenerator.GeneratePawn("Ana", true);
            Assert.Equal(5.5f, new JobGiver_GetRest().GetPriority(pawn));
        }
    }
}
