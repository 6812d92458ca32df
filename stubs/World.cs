/*
 * Stand-in for the game's world, not the game itself: the game and its clock (2500 ticks an hour,
 * starting at 18:00 on day 1), one map with things, beds, fires and dirty cells, spawning, pawn
 * generation, forbidding things, and saving and loading the game through Scribe.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;

namespace Verse
{
    /// <summary>
    /// Holds one clock and one map, reached through the static Current and Find. Each tick advances
    /// the clock and then ticks every pawn on the map. Saving writes the tick count and a node per
    /// pawn, named after the pawn, so two pawns with the same name share a node on load.
    /// </summary>
    public class Game
    {
        public readonly TickManager tickManager = new TickManager();
        public readonly Map map = new Map();

        public void Save(string path) => Scribe.SaveFile(path, "savegame", ExposeData);

        public void Load(string path) => Scribe.LoadFile(path, ExposeData);

        private void ExposeData()
        {
            Scribe_Values.Look(ref tickManager.ticksGame, "ticksGame", 0);
            foreach (Pawn pawn in map.mapPawns)
            {
                if (Scribe.EnterNode(pawn.Name))
                {
                    pawn.ExposeData();
                    Scribe.ExitNode();
                }
            }
        }
    }

    public static class Current
    {
        public static Game Game;
    }

    public static class Find
    {
        public static WindowStack WindowStack { get; } = new WindowStack();
        public static TickManager TickManager => Current.Game.tickManager;
        public static Map CurrentMap => Current.Game.map;
    }

    public class TickManager
    {
        public const int TicksPerHour = 2500;
        public int ticksGame = 18 * TicksPerHour;

        public int TicksGame => ticksGame;
        public int HourOfDay => ticksGame / TicksPerHour % 24;
        public int Day => ticksGame / (24 * TicksPerHour) + 1;

        public void DoSingleTick()
        {
            ticksGame++;
            foreach (Pawn pawn in Current.Game.map.mapPawns.ToList())
            {
                pawn.Tick();
            }
        }
    }

    public struct IntVec3
    {
        public int x;
        public int y;
        public int z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public struct LocalTargetInfo
    {
        public Thing Thing;
        public IntVec3 Cell;

        public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo { Thing = thing };
        public static implicit operator LocalTargetInfo(IntVec3 cell) => new LocalTargetInfo { Cell = cell };
    }

    public struct ThingRequest
    {
        public ThingDef singleDef;

        public static ThingRequest ForDef(ThingDef def) => new ThingRequest { singleDef = def };
    }

    public class Thing
    {
        private static int nextThingIdNumber = 1;
        public ThingDef def;
        public int thingIDNumber = nextThingIdNumber++;
        internal bool forbidden;

        public Map Map { get; internal set; }
        public bool Spawned => Map != null;
        public bool Destroyed { get; private set; }

        /// <summary>True every interval ticks, offset by the thing's id.</summary>
        public bool IsHashIntervalTick(int interval) => (Find.TickManager.TicksGame + thingIDNumber) % interval == 0;

        public void Destroy()
        {
            Map?.things.Remove(this);
            Map = null;
            Destroyed = true;
        }
    }

    public class Map
    {
        public readonly List<Thing> things = new List<Thing>();
        public readonly List<IntVec3> dirtyCells = new List<IntVec3>();
        public readonly ListerThings listerThings;

        public Map()
        {
            listerThings = new ListerThings(this);
        }

        public IEnumerable<Pawn> mapPawns => things.OfType<Pawn>();
    }

    public class ListerThings
    {
        private readonly Map map;

        public ListerThings(Map map)
        {
            this.map = map;
        }

        public List<Thing> ThingsMatching(ThingRequest request) => map.things.Where(t => t.def == request.singleDef).ToList();
    }

    public enum Danger
    {
        Deadly
    }

    public static class GenSpawn
    {
        public static T Spawn<T>(T thing, Map map) where T : Thing
        {
            thing.Map = map;
            map.things.Add(thing);
            return thing;
        }
    }

    public static class PawnGenerator
    {
        /// <summary>A player humanlike with full needs, Sleep slots 22:00-06:00 and no work enabled.</summary>
        public static Pawn GeneratePawn(string name, bool hasRestNeed)
        {
            Pawn pawn = new Pawn { Name = name, def = ThingDefOf.Human, faction = Faction.OfPlayer };
            pawn.needs = new Pawn_NeedsTracker(pawn) { food = new Need_Food { CurLevel = 1f } };
            if (hasRestNeed)
            {
                pawn.needs.rest = new Need_Rest { CurLevel = 1f };
            }
            pawn.timetable = new Pawn_TimetableTracker();
            pawn.workSettings = new Pawn_WorkSettings();
            pawn.ownership = new Pawn_Ownership(pawn);
            pawn.drafter = new Pawn_DraftController();
            pawn.health = new Pawn_HealthTracker(pawn);
            pawn.jobs = new Pawn_JobTracker(pawn);
            return pawn;
        }
    }
}

namespace RimWorld
{
    public class Faction
    {
        public static Faction OfPlayer { get; } = new Faction();
    }

    public class RaceProperties
    {
        public bool Humanlike { get; set; } = true;
    }

    public class Building_Bed : Thing
    {
        public Pawn owner;

        public Building_Bed()
        {
            def = ThingDefOf.Bed;
        }
    }

    public class Fire : Thing
    {
        public Fire()
        {
            def = ThingDefOf.Fire;
        }
    }

    /// <summary>A thing is forbidden when the player marks it so; the map has no allowed areas, so no cell is.</summary>
    public static class ForbidUtility
    {
        /// <summary>
        /// Every pawn respects the flag here. In the game, pawns that do not care about forbidding,
        /// such as non-player pawns, ignore it.
        /// </summary>
        public static bool IsForbidden(this Thing t, Pawn pawn) => t.forbidden;

        public static bool IsForbidden(this IntVec3 c, Pawn pawn) => false;

        public static void SetForbidden(this Thing t, bool value, bool warnOnFail = true) => t.forbidden = value;
    }

    public static class GenDate
    {
        public static float TicksToHours(int numTicks) => numTicks / (float)TickManager.TicksPerHour;
    }
}
