/*
 * Job J1: the mod starts as the game starts it and its Harmony patches take hold.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using RestfulDowntime;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RestfulDowntime.Tests
{
    public class StartTests
    {
        [Fact]
        public void CoreAppliesEveryPatchAndPriorityGoesThroughThePostfix()
        {
            GameDefs.Load();
            Current.Game = new Game();
            RuntimeHelpers.RunClassConstructor(typeof(RestfulDowntime_Core).TypeHandle);

            Assert.Contains("dortarix.restfuldowntime", Harmony.GetPatchInfo(AccessTools.Method(typeof(Pawn), "Tick")).Postfixes.Select(p => p.owner));
            Assert.Contains("dortarix.restfuldowntime", Harmony.GetPatchInfo(AccessTools.Method(typeof(JobGiver_GetRest), "GetPriority")).Postfixes.Select(p => p.owner));
            Assert.Contains("dortarix.restfuldowntime", Harmony.GetPatchInfo(AccessTools.Method(typeof(JobGiver_GetRest), "TryGiveJob")).Prefixes.Select(p => p.owner));

            Current.Game.tickManager.ticksGame = 23 * TickManager.TicksPerHour;
            Pawn pawn = PawnGenerator.GeneratePawn("Ana", true);
            Assert.Equal(5.5f, new JobGiver_GetRest().GetPriority(pawn));
        }
    }
}
