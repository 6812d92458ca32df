/*
 * Starts the mod the way the example does: the repo root is loaded as the mod folder through the
 * stand-in, with the settings files in a folder of the test's own, and a colony on a new game.
 */
using System;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;

namespace RestfulDowntime.Tests
{
    internal static class Host
    {
        public const string SettingsFileName = "Mod_dortarix.restfuldowntime_RestfulDowntimeModSettings.xml";

        public static string NewConfigFolder() => Directory.CreateTempSubdirectory("restfuldowntime").FullName;

        public static RestfulDowntimeMod Start(string configFolder)
        {
            GenFilePaths.ConfigFolderPath = configFolder;
            DirectoryInfo folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "About", "About.xml")))
            {
                folder = folder.Parent;
            }
            LoadedModManager.Start(folder.FullName, typeof(RestfulDowntimeMod).Assembly);
            return (RestfulDowntimeMod)LoadedModManager.RunningMods.Single();
        }

        /// <summary>Starts the mod, then a new game at that hour of day 1 on an empty map.</summary>
        public static void StartColony(int hour)
        {
            Start(NewConfigFolder());
            Current.Game = new Game();
            Current.Game.tickManager.ticksGame = hour * TickManager.TicksPerHour;
        }

        /// <summary>A spawned player colonist with full needs and a bed of its own.</summary>
        public static Pawn Colonist(string name, bool hasRestNeed)
        {
            Pawn pawn = GenSpawn.Spawn(PawnGenerator.GeneratePawn(name, hasRestNeed), Find.CurrentMap);
            pawn.ownership.ClaimBed(GenSpawn.Spawn(new Building_Bed(), Find.CurrentMap));
            return pawn;
        }

        public static void Ticks(int ticks)
        {
            for (int i = 0; i < ticks; i++)
            {
                Find.TickManager.DoSingleTick();
            }
        }

        public static Hediff Timer(Pawn pawn) => pawn.health.hediffSet.GetFirstHediffOfDef(HediffDef.Named("Hediff_RestfulDowntimeTimer"));
    }
}
