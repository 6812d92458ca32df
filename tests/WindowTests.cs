/*
 * The settings window as the stand-in draws it, with clicks handled by the next frame.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Verse;
using Xunit;

namespace RestfulDowntime.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Returns the frame's drawn lines, each with a kind, a quoted text and a bracketed
        /// rectangle, which the assertions filter on.
        /// </summary>
        private static List<string> Click(float x, float y) => UIRoot.DrawFrame(new Vector2(x, y));

        [Fact]
        public void RowClickWritesTheFileAndResetNeedsConfirmation()
        {
            string config = Host.NewConfigFolder();
            Find.WindowStack.Add(new Dialog_ModSettings(Host.Start(config)));
            string file = Path.Combine(config, Host.SettingsFileName);

            // Row labels are the lines drawn at x 18 with width 168 and height 28, and the
            // whitelist rows appear in the order Firefight, Bed rest, Doctor, Clean.
            List<string> frame = UIRoot.DrawFrame();
            Assert.Equal(new[] { "Firefight", "Bed rest", "Doctor", "Clean" }, frame.Where(line => line.StartsWith("label [18,") && line.Contains(",168,28]")).Select(line => line.Split('"')[1]));
            // The Cleaning row, then Reset with Cancel, then Reset with Confirm.
            Click(50f, 395f);
            // A row click writes the settings file at once, while the window stays open.
            Assert.Contains("Cleaning", File.ReadAllText(file));

            // Cancel in the confirmation leaves Cleaning in the whitelist; Confirm resets to
            // defaults and writes a file without it.
            Click(50f, 440f);
            Click(500f, 460f);
            Assert.Contains("Cleaning", RestfulDowntimeMod.Settings.whitelistedWorkTypeDefNames);
            Click(50f, 440f);
            Click(200f, 460f);
            Assert.DoesNotContain("Cleaning", File.ReadAllText(file));
            // The window stack outlives the test, so the dialog is removed here.
            Find.WindowStack.TryRemove(Find.WindowStack.Windows.Single());
        }

        [Fact]
        public void ToggleFlipsSliderSnapsAndUnknownWorkTypesAreDroppedAfterDrawing()
        {
            Find.WindowStack.Add(new Dialog_ModSettings(Host.Start(Host.NewConfigFolder())));
            // Mining is added straight to the list, and a single drawn frame removes it.
            RestfulDowntimeMod.Settings.whitelistedWorkTypeDefNames.Add("Mining");

            UIRoot.DrawFrame();
            Assert.DoesNotContain("Mining", RestfulDowntimeMod.Settings.whitelistedWorkTypeDefNames);
            // The row at y 110 toggles enableMoodThoughts off.
            Click(50f, 110f);
            Assert.False(RestfulDowntimeMod.Settings.enableMoodThoughts);
            // A third of the way along gives 1.9, which snaps to 2.
            Click(18f + 848f * 0.3f, 220f);
            // The next frame's slider label shows the snapped value as priority 1 to 2.
            Assert.Equal(2, RestfulDowntimeMod.Settings.whitelistedWorkPriorityThreshold);
            Assert.Contains("priority 1 to 2", string.Join("\n", UIRoot.DrawFrame()));
            Find.WindowStack.TryRemove(Find.WindowStack.Windows.Single());
        }
    }
}
