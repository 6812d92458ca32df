/*
 * Stand-in for the game's def system, not the game itself: defs, the def database, mod extensions
 * and the game's own defs (time assignments, jobs, things, an injury and four work types), which the
 * stand-in creates in code before a mod's Defs/ folder is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;
        public int index;
        public List<DefModExtension> modExtensions;

        public T GetModExtension<T>() where T : DefModExtension
        {
            return modExtensions?.OfType<T>().FirstOrDefault();
        }
    }

    public class DefModExtension
    {
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();

        public static List<T> AllDefsListForReading => defs;

        public static void Add(T def)
        {
            def.index = defs.Count;
            defs.Add(def);
        }

        public static void Clear()
        {
            defs.Clear();
        }

        public static T GetNamedSilentFail(string defName)
        {
            return defs.Find(def => def.defName == defName);
        }

        public static T GetNamed(string defName)
        {
            // A missing name throws KeyNotFoundException in this stub, unlike RimWorld, whose
            // GetNamed logs an error and returns null.
            return GetNamedSilentFail(defName) ?? throw new KeyNotFoundException(typeof(T).Name + " " + defName);
        }
    }

    public class ThingDef : Def
    {
    }

    public class JobDef : Def
    {
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public float maxSeverity = float.MaxValue;
        public List<HediffCompProperties> comps;

        public static HediffDef Named(string defName) => DefDatabase<HediffDef>.GetNamed(defName);
    }

    public class HediffCompProperties
    {
        public Type compClass;
    }

    public class WorkTypeDef : Def
    {
        public string labelShort;
        public int naturalPriority;
        public List<WorkGiverDef> workGiversByPriority = new List<WorkGiverDef>();
    }

    public class WorkGiverDef : Def
    {
        public Type giverClass;
        public bool scanThings;
        private WorkGiver worker;

        public WorkGiver Worker
        {
            get
            {
                if (worker == null)
                {
                    worker = (WorkGiver)Activator.CreateInstance(giverClass);
                    worker.def = this;
                }
                return worker;
            }
        }
    }

    /// <summary>
    /// The game's own defs, made in code; Load clears every database first.
    /// </summary>
    public static class GameDefs
    {
        public static void Load()
        {
            DefDatabase<TimeAssignmentDef>.Clear();
            DefDatabase<JobDef>.Clear();
            DefDatabase<ThingDef>.Clear();
            DefDatabase<HediffDef>.Clear();
            DefDatabase<ThoughtDef>.Clear();
            DefDatabase<WorkGiverDef>.Clear();
            DefDatabase<WorkTypeDef>.Clear();

            TimeAssignmentDefOf.Anything = Named(new TimeAssignmentDef(), "Anything");
            TimeAssignmentDefOf.Sleep = Named(new TimeAssignmentDef(), "Sleep");
            JobDefOf.LayDown = Named(new JobDef(), "LayDown");
            JobDefOf.Lovin = Named(new JobDef(), "Lovin");
            JobDefOf.Wait = Named(new JobDef(), "Wait");
            JobDefOf.GotoWander = Named(new JobDef(), "GotoWander");
            JobDefOf.Ingest = Named(new JobDef(), "Ingest");
            JobDefOf.BeatFire = Named(new JobDef(), "BeatFire");
            JobDefOf.TendPatient = Named(new JobDef(), "TendPatient");
            JobDefOf.Clean = Named(new JobDef(), "Clean");
            ThingDefOf.Human = Named(new ThingDef(), "Human");
            ThingDefOf.Bed = Named(new ThingDef(), "Bed");
            ThingDefOf.Fire = Named(new ThingDef(), "Fire");
            Named(new HediffDef { hediffClass = typeof(Hediff_Injury), label = "cut" }, "Cut");

            WorkType("Firefighter", "firefight", 1400, typeof(WorkGiver_FightFires), true);
            WorkType("PatientBedRest", "bed rest", 1380, typeof(WorkGiver_PatientGoToBedRecuperate), false);
            WorkType("Doctor", "doctor", 1300, typeof(WorkGiver_Tend), true);
            WorkType("Cleaning", "clean", 200, typeof(WorkGiver_CleanFilth), false);
        }

        private static T Named<T>(T def, string defName) where T : Def
        {
            def.defName = defName;
            DefDatabase<T>.Add(def);
            return def;
        }

        private static void WorkType(string defName, string labelShort, int naturalPriority, Type giverClass, bool scanThings)
        {
            WorkGiverDef giver = Named(new WorkGiverDef { giverClass = giverClass, scanThings = scanThings }, giverClass.Name);
            WorkTypeDef workType = Named(new WorkTypeDef { labelShort = labelShort, label = labelShort, naturalPriority = naturalPriority }, defName);
            workType.workGiversByPriority.Add(giver);
        }
    }
}

namespace RimWorld
{
    public class TimeAssignmentDef : Def
    {
    }

    public class ThoughtStage
    {
        public string label;
        public string description;
        public float baseMoodEffect;
    }

    public class ThoughtDef : Def
    {
        public Type workerClass;
        public List<ThoughtStage> stages = new List<ThoughtStage>();
        private ThoughtWorker worker;

        public ThoughtWorker Worker
        {
            get
            {
                if (worker == null)
                {
                    worker = (ThoughtWorker)Activator.CreateInstance(workerClass ?? typeof(ThoughtWorker));
                    worker.def = this;
                }
                return worker;
            }
        }
    }

    public static class TimeAssignmentDefOf
    {
        public static TimeAssignmentDef Anything;
        public static TimeAssignmentDef Sleep;
    }

    public static class JobDefOf
    {
        public static JobDef LayDown;
        public static JobDef Lovin;
        public static JobDef Wait;
        public static JobDef GotoWander;
        public static JobDef Ingest;
        public static JobDef BeatFire;
        public static JobDef TendPatient;
        public static JobDef Clean;
    }

    public static class ThingDefOf
    {
        public static ThingDef Human;
        public static ThingDef Bed;
        public static ThingDef Fire;
    }
}
