/*
 * Starts the mod the way the example does: the repo root is loaded as the mod folder through the
 * stand-in, with the settings files in a folder of the test's own.
 */
using System;
using System.IO;
using System.Linq;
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
    }
}
