/*
 * The example's colony on the stand-in: Ana (rest and food needs) and Bo (no rest need), a bed
 * owned by each, Sleep slots 22:00-06:00, the game starting at 18:00, work priorities Firefighter 1,
 * Doctor 3, PatientBedRest 1, Cleaning 3. Commands run its hours, change its pawns and map, and
 * save or load it, and open the mod's settings window and click in it; a wrong argument throws a CommandException with one line to print.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace RestfulDowntime.Example
{
    /// <summary>
    /// Thrown for any bad argument or name; the example's read loop catches only this type, prints
    /// its message and goes on to the next line.
    /// </summary>
    internal class CommandException : Exception
    {
        public CommandException(string message) : base(message)
        {
        }
    }

    internal class Colony
    {
        private readonly Game game = new Game();

        public Colony()
        {
            Current.Game = game;
            AddPawn("Ana", true);
            AddPawn("Bo", false);
            // Only Ana has a rest need, so only her level can be set here; Bo's stays null and
            // shows as "-" in each printed line.
            Pawn("Ana").needs.rest.CurLevelPercentage = 0.5f;
        }

        private void AddPawn(string name, bool hasRestNeed)
        {
            Pawn pawn = GenSpawn.Spawn(PawnGenerator.GeneratePawn(name, hasRestNeed), game.map);
            pawn.needs.food.CurLevelPercentage = 0.8f;
            pawn.ownership.ClaimBed(GenSpawn.Spawn(new Building_Bed(), game.map));
            foreach ((string workType, int priority) in new[] { ("Firefighter", 1), ("Doctor", 3), ("PatientBedRest", 1), ("Cleaning", 3) })
            {
                pawn.workSettings.SetPriority(DefDatabase<WorkTypeDef>.GetNamed(workType), priority);
            }
        }

        /// <summary>Runs one command; false when there is no such command.</summary>
        public bool Run(string[] words)
        {
            // words needs at least one entry: the example's loop skips blank lines, and an empty
            // array would throw IndexOutOfRangeException, which that loop does not catch.
            switch (words[0])
            {
                case "hours":
                    Hours(Number(words, 1, 0, 10000));
                    return true;
                case "draft":
                    // The pawn is looked up before the on/off word is read, so "draft Cy maybe"
                    // reports "no pawn named Cy" rather than the on/off error.
                    Pawn(Arg(words, 1)).drafter.Drafted = OnOff(words, 2);
                    return true;
                case "food":
                    // The level is given in whole percent, so "food Ana 25" sets 0.25.
                    Pawn(Arg(words, 1)).needs.food.CurLevelPercentage = Number(words, 2, 0, 100) / 100f;
                    return true;
                case "rest":
                    Pawn pawn = Pawn(Arg(words, 1));
                    // This is checked before the number is parsed, so "rest Bo x" reports the
                    // missing need, not the bad number.
                    if (pawn.needs.rest == null)
                    {
                        throw new CommandException(pawn.Name + " has no rest need");
                    }
                    pawn.needs.rest.CurLevelPercentage = Number(words, 2, 0, 100) / 100f;
                    return true;
                case "hurt":
                    Pawn(Arg(words, 1)).health.AddHediff(HediffDef.Named("Cut"));
                    return true;
                case "priority":
                    // words[2] is safe in the message because Arg has already thrown if the third
                    // word is missing; the work type is checked before the pawn, so a bad work
                    // type is reported first.
                    WorkTypeDef workType = DefDatabase<WorkTypeDef>.GetNamedSilentFail(Arg(words, 2)) ?? throw new CommandException("no work type named " + words[2]);
                    Pawn(Arg(words, 1)).workSettings.SetPriority(workType, Number(words, 3, 0, 4));
                    return true;
                case "fire":
                    GenSpawn.Spawn(new Fire(), game.map);
                    return true;
                case "dirt":
                    // The new cell's x is the current count, so successive calls give x = 0, 1, 2
                    // and so on.
                    game.map.dirtyCells.Add(new IntVec3(game.map.dirtyCells.Count, 0, 0));
                    return true;
                case "save":
                    game.Save(Arg(words, 1));
                    return true;
                case "load":
                    string path = Arg(words, 1);
                    if (!File.Exists(path))
                    {
                        throw new CommandException("no file " + path);
                    }
                    game.Load(path);
                    return true;
                case "settings":
                    // Single throws unless the loader created exactly one Mod subclass; the window
                    // is then drawn once with no click so that its contents are printed.
                    Find.WindowStack.Add(new Dialog_ModSettings(LoadedModManager.RunningMods.Single()));
                    PrintFrame(null);
                    return true;
                case "click":
                    Vector2 point = new Vector2(Number(words, 1, 0, 10000), Number(words, 2, 0, 10000));
                    // Called only so that "no window is open" is thrown before anything is drawn;
                    // the window it returns is not used.
                    TopWindow();
                    // This frame delivers the click and its lines are discarded; the frame printed
                    // next shows the window after the click, such as a checkbox already showing
                    // its new state.
                    UIRoot.DrawFrame(point);
                    PrintFrame(null);
                    return true;
                case "close":
                    // TryRemove calls the window's PreClose, which for the settings window writes
                    // the settings file.
                    Find.WindowStack.TryRemove(TopWindow());
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Runs the hours tick by tick and prints one line per pawn at every whole hour.</summary>
        private void Hours(int hours)
        {
            for (int tick = 0; tick < hours * TickManager.TicksPerHour; tick++)
            {
                Find.TickManager.DoSingleTick();
                // Printing follows the game clock, not the loop counter: a round of lines appears
                // whenever a tick ends exactly on an hour, so a run that starts on an hour prints
                // one round per hour, the last at its final tick.
                if (Find.TickManager.TicksGame % TickManager.TicksPerHour == 0)
                {
                    foreach (Pawn pawn in game.map.mapPawns)
                    {
                        Console.WriteLine(Describe(pawn));
                    }
                }
            }
        }

        private static Window TopWindow()
        {
            // WindowStack.Add appends, so the last window in the list is the most recently opened
            // one.
            return Find.WindowStack.Windows.LastOrDefault() ?? throw new CommandException("no window is open");
        }

        private static void PrintFrame(Vector2? click)
        {
            foreach (string line in UIRoot.DrawFrame(click))
            {
                Console.WriteLine(line);
            }
        }

        private static string Describe(Pawn pawn)
        {
            TickManager time = Find.TickManager;
            string rest = pawn.needs.rest == null ? "-" : Percent(pawn.needs.rest.CurLevelPercentage);
            string job = pawn.CurJob == null ? "none" : pawn.CurJobDef.defName + (pawn.CurJob.forceSleep ? " forced" : "");
            // HediffDef.Named throws KeyNotFoundException unless the mod's Defs added this hediff,
            // so every printed line needs it loaded.
            Hediff timer = pawn.health.hediffSet.GetFirstHediffOfDef(HediffDef.Named("Hediff_RestfulDowntimeTimer"));
            string severity = timer == null ? "-" : timer.Severity.ToString("0.0", CultureInfo.InvariantCulture);
            // On each print, every thought def's worker is asked about this pawn, and the label of
            // the current stage of each active thought is appended in database order.
            string thoughts = string.Concat(DefDatabase<ThoughtDef>.AllDefsListForReading
                .Select(def => (def, state: def.Worker.CurrentState(pawn)))
                .Where(entry => entry.state.Active)
                .Select(entry => " thought " + entry.def.stages[entry.state.StageIndex].label));
            return string.Format(CultureInfo.InvariantCulture, "day {0} {1:00}:00 {2} {3} rest {4} food {5} job {6} timer {7}{8}",
                time.Day, time.HourOfDay, pawn.Name, pawn.timetable.CurrentAssignment.defName, rest,
                Percent(pawn.needs.food.CurLevelPercentage), job, severity, thoughts);
        }

        /// <summary>
        /// Math.Round rounds half to even: 0.456 gives 46%, while 0.125 gives 12.5, which rounds to
        /// 12%.
        /// </summary>
        private static string Percent(float level) => Math.Round(level * 100f).ToString(CultureInfo.InvariantCulture) + "%";

        private Pawn Pawn(string name)
        {
            return game.map.mapPawns.FirstOrDefault(pawn => pawn.Name == name) ?? throw new CommandException("no pawn named " + name);
        }

        private static string Arg(string[] words, int index)
        {
            // index counts from the command word, so "hours" on its own gives "hours: missing
            // argument 1".
            return index < words.Length ? words[index] : throw new CommandException(words[0] + ": missing argument " + index);
        }

        private static int Number(string[] words, int index, int min, int max)
        {
            string text = Arg(words, index);
            // A sign is accepted but a decimal point is not: "+5" parses to 5, while "5.0" and
            // "-1" given to hours both produce "is not a whole number from 0 to 10000".
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) || number < min || number > max)
            {
                throw new CommandException(words[0] + ": " + text + " is not a whole number from " + min + " to " + max);
            }
            return number;
        }

        private static bool OnOff(string[] words, int index)
        {
            string text = Arg(words, index);
            // Only the exact lowercase words are accepted, so "On" or "1" throws.
            return text == "on" || (text == "off" ? false : throw new CommandException(words[0] + ": say on or off, not " + text));
        }
    }
}
