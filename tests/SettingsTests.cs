/*
 * The settings file is written on the first start, survives a write and a new start, and is
 * repaired on load; CanWorkInterruptRest decides which work may interrupt rest.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Verse;
using Xunit;

namespace RestfulDowntime.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void FirstStartWritesDefaultsAndAChangedValueSurvivesARestart()
        {
            // A new config folder has no settings file, so the first start writes one with
            // settingsVersion 3 and the default whitelist Firefighter, Doctor, PatientBedRest, in
            // that order.
            string config = Host.NewConfigFolder();
            Host.Start(config);
            XElement file = XElement.Load(Path.Combine(config, Host.SettingsFileName));
            Assert.Equal("3", file.Element("settingsVersion").Value);
            Assert.Equal(new[] { "Firefighter", "Doctor", "PatientBedRest" }, file.Element("whitelistedWorkTypeDefNames").Elements("li").Select(li => li.Value));

            // Writing and then starting again from the same folder keeps enableMoodThoughts false,
            // so a start reads an existing file instead of overwriting it with defaults.
            RestfulDowntimeMod.Settings.enableMoodThoughts = false;
            RestfulDowntimeMod.Settings.Write();
            Host.Start(config);
            Assert.False(RestfulDowntimeMod.Settings.enableMoodThoughts);
        }

        [Fact]
        public void AnOldFileWithAnEmptyWhitelistIsRepairedAndWrittenAtStart()
        {
            string config = Host.NewConfigFolder();
            string path = Path.Combine(config, Host.SettingsFileName);
            // A version 2 file with the whitelist toggle off, threshold 2 and an empty list.
            File.WriteAllText(path, "<SettingsBlock><settingsVersion>2</settingsVersion><allowWhitelistedWorkInterruptions>False</allowWhitelistedWorkInterruptions><whitelistedWorkPriorityThreshold>2</whitelistedWorkPriorityThreshold><whitelistedWorkTypeDefNames /></SettingsBlock>");

            // Loading it migrates to version 3: the toggle is back on, the threshold becomes 4 and
            // the three default work types return. The result is written to disk during start.
            Host.Start(config);

            XElement file = XElement.Load(path);
            Assert.Equal("3", file.Element("settingsVersion").Value);
            Assert.Equal("True", file.Element("allowWhitelistedWorkInterruptions").Value);
            Assert.Equal("4", file.Element("whitelistedWorkPriorityThreshold").Value);
            Assert.Equal(3, file.Element("whitelistedWorkTypeDefNames").Elements("li").Count());
        }

        [Fact]
        public void RepairClampsTheThresholdAndKeepsACurrentEmptyList()
        {
            // Version 3 marks the settings as current, so only the threshold is repaired: 7 is
            // clamped to 4 while the empty list stays empty.
            RestfulDowntimeModSettings settings = new RestfulDowntimeModSettings { settingsVersion = 3, whitelistedWorkPriorityThreshold = 7 };
            settings.whitelistedWorkTypeDefNames.Clear();

            // EnsureDefaultsMigrated returns true when it changed something, and a second call
            // with nothing left to repair returns false.
            Assert.True(settings.EnsureDefaultsMigrated());
            Assert.Equal(4, settings.whitelistedWorkPriorityThreshold);
            Assert.Empty(settings.whitelistedWorkTypeDefNames);
            Assert.False(settings.EnsureDefaultsMigrated());
        }

        [Fact]
        public void OnlyTopPriorityOrWhitelistedWorkWithinTheThresholdInterruptsRest()
        {
            // Threshold 2 with the default whitelist, which contains Doctor but not Cleaning.
            WorkTypeDef doctor = new WorkTypeDef { defName = "Doctor" };
            WorkTypeDef cleaning = new WorkTypeDef { defName = "Cleaning" };
            RestfulDowntimeModSettings settings = new RestfulDowntimeModSettings { whitelistedWorkPriorityThreshold = 2 };

            // Doctor interrupts at priority 2 but not at 3, which is above the threshold, nor at
            // 0, the value for work that is not assigned. A null work type never interrupts.
            // Cleaning qualifies only at priority 1, through the top-priority rule.
            Assert.True(settings.CanWorkInterruptRest(doctor, 2));
            Assert.False(settings.CanWorkInterruptRest(doctor, 3));
            Assert.False(settings.CanWorkInterruptRest(doctor, 0));
            Assert.False(settings.CanWorkInterruptRest(null, 1));
            Assert.True(settings.CanWorkInterruptRest(cleaning, 1));
            Assert.False(settings.CanWorkInterruptRest(cleaning, 2));

            // With the top-priority toggle off, Cleaning at 1 is refused. Doctor at 1 is refused
            // only once the whitelist toggle is off too.
            settings.allowTopPriorityWorkInterruptions = false;
            Assert.False(settings.CanWorkInterruptRest(cleaning, 1));
            settings.allowWhitelistedWorkInterruptions = false;
            Assert.False(settings.CanWorkInterruptRest(doctor, 1));
        }
    }
}
