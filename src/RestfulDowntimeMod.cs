/*
 * Provides the add-on's settings window, its saved settings object, and plain data holders for
 * per-def tuning and a timer component on a health condition. The mod constructor loads the
 * settings and repairs them. The window repairs them again on every draw, edits fields in place
 * through references, writes when a whitelist row flips, and drops unknown work types after
 * drawing. CanWorkInterruptRest combines the top-priority rule with the whitelist rule. ExposeData
 * stamps the current version when saving and runs the repair when loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace RestfulDowntime {
	public class RestfulDowntimeMod : Mod {
		/// <summary>
		/// Used both for each whitelist row and for sizing the scrollable content, so the two stay
		/// in step.
		/// </summary>
		private const float CheckboxRowHeight = 28f;
		private const float WorkTypeCheckboxX = 180f;
		/// <summary>
		/// Assigned in the constructor, before any settings window can draw.
		/// </summary>
		public static RestfulDowntimeModSettings Settings;
		private Vector2 scrollPosition;

		public RestfulDowntimeMod(ModContentPack content) : base(content) {
			Settings = GetSettings<RestfulDowntimeModSettings>();
			// Passing true saves to disk only if the repair changed something. For example, a
			// version-2 file with an empty whitelist gets the three defaults and is saved.
			Settings.EnsureDefaultsMigrated(true);
			// Loading has already repaired the values in memory, so the call above finds nothing
			// left to change; a file that was repaired on load is written here.
			if (Settings.repairedOnLoad) {
				Settings.Write();
			}
		}

		public override string SettingsCategory() {
			return "RestfulDowntime.SettingsCategory".Translate();
		}

		public override void DoSettingsWindowContents(Rect inRect) {
			// Runs every frame, so a null list or an out-of-range threshold is repaired before the
			// controls below read them. It writes only when something actually changed.
			Settings.EnsureDefaultsMigrated(true);

			Listing_Standard listing = new Listing_Standard();
			// Higher naturalPriority comes first, and ties are broken by index, so the row order
			// stays stable from frame to frame.
			List<WorkTypeDef> availableWorkTypes = DefDatabase<WorkTypeDef>.AllDefsListForReading
				.OrderByDescending(workType => workType.naturalPriority)
				.ThenBy(workType => workType.index)
				.ToList();

			// The 16 pixels leave room for the scrollbar. The 310 pixels cover the fixed controls,
			// plus one 28-pixel row per work type, so 20 work types give 870.
			Rect contentRect = new Rect(0f, 0f, inRect.width - 16f, 310f + availableWorkTypes.Count * CheckboxRowHeight);
			Widgets.BeginScrollView(inRect, ref scrollPosition, contentRect);
			listing.Begin(contentRect);

			listing.CheckboxLabeled(
				"RestfulDowntime.EnableNormalPawnExtraRest".Translate(),
				ref Settings.enableNormalPawnExtraRest,
				"RestfulDowntime.EnableNormalPawnExtraRestTooltip".Translate()
			);
			listing.CheckboxLabeled(
				"RestfulDowntime.EnableSleeplessPawnRest".Translate(),
				ref Settings.enableSleeplessPawnRest,
				"RestfulDowntime.EnableSleeplessPawnRestTooltip".Translate()
			);
			listing.CheckboxLabeled(
				"RestfulDowntime.EnableMoodThoughts".Translate(),
				ref Settings.enableMoodThoughts,
				"RestfulDowntime.EnableMoodThoughtsTooltip".Translate()
			);
			listing.CheckboxLabeled(
				"RestfulDowntime.AllowTopPriorityWorkInterruptions".Translate(),
				ref Settings.allowTopPriorityWorkInterruptions,
				"RestfulDowntime.AllowTopPriorityWorkInterruptionsTooltip".Translate()
			);
			listing.GapLine();
			listing.CheckboxLabeled(
				"RestfulDowntime.AllowWhitelistedWorkInterruptions".Translate(),
				ref Settings.allowWhitelistedWorkInterruptions,
				"RestfulDowntime.AllowWhitelistedWorkInterruptionsTooltip".Translate()
			);

			string priorityRangeLabel = "RestfulDowntime.WhitelistPriorityRange".Translate(Settings.whitelistedWorkPriorityThreshold).ToString();
			string priorityRangeTooltip = "RestfulDowntime.WhitelistPriorityRangeTooltip".Translate();
			listing.Label(priorityRangeLabel, -1f, priorityRangeTooltip);
			// The slider returns a float, and rounding snaps it to whole priorities from 1 to 4,
			// so 2.6 becomes 3. The label above was built first, so it shows the value from the
			// start of this frame.
			Settings.whitelistedWorkPriorityThreshold = Mathf.RoundToInt(listing.Slider(Settings.whitelistedWorkPriorityThreshold, 1f, 4f));

			listing.Gap();
			listing.Label("RestfulDowntime.WhitelistedWorkTypes".Translate());
			listing.Label("RestfulDowntime.MedicalRestWhitelistNote".Translate());
			foreach (WorkTypeDef workType in availableWorkTypes) {
				string defName = workType.defName;
				bool enabled = Settings.whitelistedWorkTypeDefNames.Contains(defName);
				Rect rowRect = listing.GetRect(CheckboxRowHeight);
				// Remembering the old state lets the loop save only on the frame a row actually
				// flips.
				bool previousEnabled = enabled;
				DrawWorkTypeCheckbox(rowRect, WorkTypeLabel(workType), ref enabled);
				if (enabled) {
					// This check keeps the same name from being added twice when a row is ticked.
					if (!Settings.whitelistedWorkTypeDefNames.Contains(defName)) {
						Settings.whitelistedWorkTypeDefNames.Add(defName);
					}
				} else {
					// RemoveAll deletes every copy, so duplicates loaded from a file are cleared
					// as well.
					Settings.whitelistedWorkTypeDefNames.RemoveAll(savedDefName => savedDefName == defName);
				}
				if (enabled != previousEnabled) {
					Settings.Write();
				}
			}

			listing.GapLine();
			if (listing.ButtonText("RestfulDowntime.ResetSettings".Translate())) {
				// ResetToDefaults runs only if the player confirms, and it saves by itself.
				Find.WindowStack.Add(Dialog_MessageBox.CreateConfirmation(
					"RestfulDowntime.ResetSettingsConfirm".Translate(),
					Settings.ResetToDefaults,
					false
				));
			}

			listing.End();
			Widgets.EndScrollView();
			// Names with no loaded WorkTypeDef are dropped after drawing. This step does not write
			// to disk, so the pruned list is saved with the next write.
			Settings.CleanupUnavailableWorkTypes();
		}

		/// <summary>
		/// Falls back from short label to label to defName, so every row has some text.
		/// </summary>
		private static string WorkTypeLabel(WorkTypeDef workType) {
			if (!workType.labelShort.NullOrEmpty()) {
				return workType.labelShort.CapitalizeFirst();
			}
			if (!workType.label.NullOrEmpty()) {
				return workType.label.CapitalizeFirst();
			}
			return workType.defName;
		}

		/// <summary>
		/// The whole row is an invisible button, not just the box, and each click flips the flag
		/// once. The texture is drawn before the click is checked, so the new state appears on the
		/// next frame.
		/// </summary>
		private static void DrawWorkTypeCheckbox(Rect rowRect, string label, ref bool enabled) {
			if (Mouse.IsOver(rowRect)) {
				Widgets.DrawHighlight(rowRect);
			}

			Rect labelRect = new Rect(rowRect.x, rowRect.y, WorkTypeCheckboxX - 12f, rowRect.height);
			Widgets.Label(labelRect, label);

			Rect checkboxRect = new Rect(rowRect.x + WorkTypeCheckboxX, rowRect.y + 2f, 24f, 24f);
			Widgets.DrawTextureFitted(checkboxRect, enabled ? Widgets.CheckboxOnTex : Widgets.CheckboxOffTex, 1f);
			if (Widgets.ButtonInvisible(rowRect)) {
				enabled = !enabled;
			}
		}
	}

	public class RestfulDowntimeModSettings : ModSettings {
		/// <summary>
		/// DefaultWhitelistedWorkTypes copies this array into a new list each time, so edits to the
		/// settings never change it.
		/// </summary>
		private static readonly string[] DefaultWhitelistedWorkTypeDefNames = { "Firefighter", "Doctor", "PatientBedRest" };
		private const int CurrentSettingsVersion = 3;

		public bool enableNormalPawnExtraRest = true;
		public bool enableSleeplessPawnRest = true;
		public bool enableMoodThoughts = true;
		public bool allowTopPriorityWorkInterruptions = true;
		public bool allowWhitelistedWorkInterruptions = true;
		public int whitelistedWorkPriorityThreshold = 4;
		public List<string> whitelistedWorkTypeDefNames = DefaultWhitelistedWorkTypes();
		/// <summary>
		/// Zero means the file carried no version, which the repair treats as older than 3.
		/// </summary>
		public int settingsVersion = 0;
		/// <summary>
		/// Set when the repair made while loading changed something, so the file can be written.
		/// </summary>
		internal bool repairedOnLoad;

		public override void ExposeData() {
			// The version is stamped before Look, so every saved file carries the current version.
			if (Scribe.mode == LoadSaveMode.Saving) {
				settingsVersion = CurrentSettingsVersion;
			}
			Scribe_Values.Look(ref settingsVersion, "settingsVersion", 0);
			Scribe_Values.Look(ref enableNormalPawnExtraRest, "enableNormalPawnExtraRest", true);
			Scribe_Values.Look(ref enableSleeplessPawnRest, "enableSleeplessPawnRest", true);
			Scribe_Values.Look(ref enableMoodThoughts, "enableMoodThoughts", true);
			Scribe_Values.Look(ref allowTopPriorityWorkInterruptions, "allowTopPriorityWorkInterruptions", true);
			Scribe_Values.Look(ref allowWhitelistedWorkInterruptions, "allowWhitelistedWorkInterruptions", true);
			Scribe_Values.Look(ref whitelistedWorkPriorityThreshold, "whitelistedWorkPriorityThreshold", 4);
			Scribe_Collections.Look(ref whitelistedWorkTypeDefNames, "whitelistedWorkTypeDefNames", LookMode.Value);
			// Runs in both load phases without writeIfChanged, so loading repairs values in memory
			// but never writes.
			if (Scribe.mode == LoadSaveMode.PostLoadInit || Scribe.mode == LoadSaveMode.LoadingVars) {
				repairedOnLoad |= EnsureDefaultsMigrated();
			}
			base.ExposeData();
		}

		public void ResetToDefaults() {
			enableNormalPawnExtraRest = true;
			enableSleeplessPawnRest = true;
			enableMoodThoughts = true;
			allowTopPriorityWorkInterruptions = true;
			allowWhitelistedWorkInterruptions = true;
			whitelistedWorkPriorityThreshold = 4;
			whitelistedWorkTypeDefNames = DefaultWhitelistedWorkTypes();
			settingsVersion = CurrentSettingsVersion;
			Write();
		}

		/// <summary>
		/// Returns true if anything was repaired. A null list becomes the defaults. Files older
		/// than version 3 with an empty whitelist get the defaults, with the whitelist enabled and
		/// a threshold of 4. A current-version empty list is kept, so players can clear it. The
		/// threshold is clamped to 1–4, so 7 becomes 4 and 0 becomes 1.
		/// </summary>
		public bool EnsureDefaultsMigrated(bool writeIfChanged = false) {
			bool changed = false;
			if (whitelistedWorkTypeDefNames == null) {
				whitelistedWorkTypeDefNames = DefaultWhitelistedWorkTypes();
				changed = true;
			}
			if (settingsVersion < 3 && whitelistedWorkTypeDefNames.Count == 0) {
				whitelistedWorkTypeDefNames = DefaultWhitelistedWorkTypes();
				allowWhitelistedWorkInterruptions = true;
				whitelistedWorkPriorityThreshold = 4;
				changed = true;
			}
			if (settingsVersion != CurrentSettingsVersion) {
				settingsVersion = CurrentSettingsVersion;
				changed = true;
			}
			int clampedThreshold = Mathf.Clamp(whitelistedWorkPriorityThreshold, 1, 4);
			if (whitelistedWorkPriorityThreshold != clampedThreshold) {
				whitelistedWorkPriorityThreshold = clampedThreshold;
				changed = true;
			}
			if (writeIfChanged && changed) {
				Write();
			}
			return changed;
		}

		/// <summary>
		/// A null work type or a priority of zero or less never interrupts. Priority 1 passes
		/// whenever the top-priority toggle is on, whatever the whitelist says. Otherwise the work
		/// type must be whitelisted and its priority at or below the threshold: with a threshold of
		/// 2, Doctor at 2 passes and Doctor at 3 does not.
		/// </summary>
		public bool CanWorkInterruptRest(WorkTypeDef workType, int priority) {
			if (workType == null || priority <= 0) {
				return false;
			}

			bool topPriority = allowTopPriorityWorkInterruptions && priority == 1;
			bool whitelistedPriority = allowWhitelistedWorkInterruptions
				&& priority <= whitelistedWorkPriorityThreshold
				&& whitelistedWorkTypeDefNames.Contains(workType.defName);
			return topPriority || whitelistedPriority;
		}

		/// <summary>
		/// A null list is restored to the defaults without pruning. Otherwise every name that
		/// GetNamedSilentFail cannot resolve is removed.
		/// </summary>
		public void CleanupUnavailableWorkTypes() {
			if (whitelistedWorkTypeDefNames == null) {
				whitelistedWorkTypeDefNames = DefaultWhitelistedWorkTypes();
				return;
			}
			whitelistedWorkTypeDefNames.RemoveAll(defName => DefDatabase<WorkTypeDef>.GetNamedSilentFail(defName) == null);
		}

		private static List<string> DefaultWhitelistedWorkTypes() {
			return new List<string>(DefaultWhitelistedWorkTypeDefNames);
		}
	}

	/// <summary>
	/// When a def's XML leaves a field out, the initializer value here is used.
	/// </summary>
	public class RestfulDowntimeSettingsExtension : DefModExtension {
		public float extraRestHoursGainedPerRestHour = 1f;
		public float timerMaxSeverity = 7f;
		public float stageZeroRequiredHours = 1f;
		public float stageZeroDurationHours = 6f;
		public float stageOneRequiredHours = 3f;
		public float stageOneDurationHours = 8f;
		public float stageTwoRequiredHours = 7f;
		public float stageTwoDurationHours = 12f;
	}

	public class HediffCompProperties_RestfulDowntimeTimer : HediffCompProperties {
		/// <summary>
		/// Setting compClass makes the game create a HediffComp_RestfulDowntimeTimer for each
		/// health condition that lists these properties.
		/// </summary>
		public HediffCompProperties_RestfulDowntimeTimer() {
			compClass = typeof(HediffComp_RestfulDowntimeTimer);
		}
	}

	public class HediffComp_RestfulDowntimeTimer : HediffComp {
		/// <summary>
		/// A stage of -1 with zero hours and zero rate is the idle state. It matches both the load
		/// defaults in CompExposeData and ClearDecay.
		/// </summary>
		public int decayStage = -1;
		public float decayRemainingHours = 0f;
		public float decayRatePerHour = 0f;

		public override void CompExposeData() {
			base.CompExposeData();
			Scribe_Values.Look(ref decayStage, "decayStage", -1);
			Scribe_Values.Look(ref decayRemainingHours, "decayRemainingHours", 0f);
			Scribe_Values.Look(ref decayRatePerHour, "decayRatePerHour", 0f);
		}

		/// <summary>
		/// Puts all three fields back to the idle state.
		/// </summary>
		public void ClearDecay() {
			decayStage = -1;
			decayRemainingHours = 0f;
			decayRatePerHour = 0f;
		}
	}
}
