// Stand-in for the game's basic Verse types: cells, ranges, rects, random numbers, log and targets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Verse
{
    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static readonly IntVec3 Invalid = new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public int LengthHorizontalSquared => x * x + z * z;
        public float LengthHorizontal => (float)Math.Sqrt(LengthHorizontalSquared);
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);
        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);
        public bool Equals(IntVec3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is IntVec3 v && Equals(v);
        public override int GetHashCode() => (x * 397 ^ y) * 397 ^ z;
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);
        public override string ToString() => $"({x}, {y}, {z})";
        public static IntVec3 FromString(string s)
        {
            int[] p = s.Trim('(', ')', ' ').Split(',').Select(t => int.Parse(t.Trim(), CultureInfo.InvariantCulture)).ToArray();
            return new IntVec3(p[0], p[1], p[2]);
        }
        public bool InBounds(Map map) => x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;
        public List<Thing> GetThingList(Map map) => map.thingGrid.ThingsListAt(this);
        public TerrainDef GetTerrain(Map map) => map.terrainGrid.TerrainAt(this);
        public Building GetEdifice(Map map) => (Building)GetThingList(map).FirstOrDefault(t => t is Building && t.def.category == ThingCategory.Building);
        public bool Walkable(Map map) => InBounds(map) && GetTerrain(map).passability != Traversability.Impassable
                                         && !GetThingList(map).Any(t => t.def.passability == Traversability.Impassable);
        public bool Standable(Map map) => Walkable(map) && !GetThingList(map).Any(t => t.def.passability == Traversability.PassThroughOnly);
    }

    public static class CellFinder
    {
        /// <summary>A random cell at least min cells from every edge.</summary>
        public static IntVec3 RandomNotEdgeCell(int min, Map map) =>
            new IntVec3(Rand.Range(min, map.Size.x - min), 0, Rand.Range(min, map.Size.z - min));
    }

    public enum Traversability { Standable, PassThroughOnly, Impassable }

    public struct IntVec2
    {
        public int x, z;
        public IntVec2(int x, int z) { this.x = x; this.z = z; }
        public static readonly IntVec2 One = new IntVec2(1, 1);
    }

    public struct Rot4
    {
        public byte rotInt;
        public static readonly Rot4 North = new Rot4 { rotInt = 0 };
        public Rot4 Opposite => new Rot4 { rotInt = (byte)((rotInt + 2) % 4) };
    }

    public struct IntRange
    {
        public int min, max;
        public IntRange(int min, int max) { this.min = min; this.max = max; }
        public int RandomInRange => Rand.RangeInclusive(min, max);
        public static IntRange FromString(string s)
        {
            string[] p = s.Split('~');
            int a = int.Parse(p[0].Trim(), CultureInfo.InvariantCulture);
            return new IntRange(a, p.Length > 1 ? int.Parse(p[1].Trim(), CultureInfo.InvariantCulture) : a);
        }
        public override string ToString() => $"{min}~{max}";
    }

    public struct CellRect
    {
        public int minX, minZ, maxX, maxZ;
        public static CellRect CenteredOn(IntVec3 c, int radius) =>
            new CellRect { minX = c.x - radius, minZ = c.z - radius, maxX = c.x + radius, maxZ = c.z + radius };
        public CellRect ExpandedBy(int d) => new CellRect { minX = minX - d, minZ = minZ - d, maxX = maxX + d, maxZ = maxZ + d };
        public bool Contains(IntVec3 c) => c.x >= minX && c.x <= maxX && c.z >= minZ && c.z <= maxZ;
        public IEnumerable<IntVec3> Cells
        {
            get
            {
                for (int z = minZ; z <= maxZ; z++)
                    for (int x = minX; x <= maxX; x++)
                        yield return new IntVec3(x, 0, z);
            }
        }
    }

    public static class GenAdj
    {
        /// <summary>
        /// Ignores the thing's size, rotation and altitude, unlike the game's TrueCenter, which
        /// allows for them. Here it is only the centre of the Position cell.
        /// </summary>
        public static Vector3 TrueCenter(this Thing t) => t.Position.ToVector3Shifted();
        /// <summary>
        /// Always a single cell at Position, whereas the game's OccupiedRect spans the def's size
        /// turned by the thing's rotation.
        /// </summary>
        public static CellRect OccupiedRect(this Thing t) => CellRect.CenteredOn(t.Position, 0);

        /// <summary>
        /// Ignores rot and size and yields only the four neighbours of c. The game yields every
        /// cardinal cell around the whole footprint.
        /// </summary>
        public static IEnumerable<IntVec3> CellsAdjacentCardinal(IntVec3 c, Rot4 rot, IntVec2 size)
        {
            yield return c + new IntVec3(0, 0, 1);
            yield return c + new IntVec3(1, 0, 0);
            yield return c + new IntVec3(0, 0, -1);
            yield return c + new IntVec3(-1, 0, 0);
        }
    }

    public static class Rand
    {
        private static Random random = new Random(0);
        public static int Seed { set { random = new Random(value); } }
        /// <summary>Upper bound excluded.</summary>
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
        public static int RangeInclusive(int min, int max) => Range(min, max + 1);
        public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
        public static float Value => (float)random.NextDouble();
        public static bool Chance(float chance) => chance >= 1f || (chance > 0f && Value < chance);
    }

    public static class GenCollection
    {
        /// <summary>
        /// An empty list throws here, since Rand.Range(0, 0) gives 0 and list[0] is out of range.
        /// The game logs a warning and returns the default instead.
        /// </summary>
        public static T RandomElement<T>(this IList<T> list) => list[Rand.Range(0, list.Count)];
        public static bool NullOrEmpty<T>(this IList<T> list) => list == null || list.Count == 0;
    }

    public static class Gen
    {
        /// <summary>
        /// Offsets by thingIDNumber times 7 where the game offsets by a hash of the id, so the tick
        /// a given thing fires on differs from the game.
        /// </summary>
        public static bool IsHashIntervalTick(this Thing t, int interval) =>
            interval > 0 && (Find.TickManager.TicksGame + t.thingIDNumber * 7) % interval == 0;
    }

    public static class GenDate
    {
        /// <summary>
        /// Shows only seconds below 2500 ticks and hours above. The game also uses days and longer
        /// units.
        /// </summary>
        public static string ToStringTicksToPeriod(this int numTicks, bool allowSeconds = true) =>
            allowSeconds && numTicks < 2500 ? $"{numTicks / 60f:0.0} secs" : $"{numTicks / 2500f:0.0} hours";
    }

    public static class Prefs
    {
        public static bool DevMode;
    }

    /// <summary>Keeps every log line and prints it.</summary>
    public static class Log
    {
        public static readonly List<string> Lines = new List<string>();
        private static void Add(string kind, string text) { Lines.Add(kind + text); Console.WriteLine("[log] " + kind + text); }
        public static void Message(string text) => Add("", text);
        public static void Warning(string text) => Add("Warning: ", text);
        public static void Error(string text) => Add("Error: ", text);
    }

    public struct TargetInfo
    {
        public Thing Thing;
        public IntVec3 Cell;
        public Map Map;
        public TargetInfo(IntVec3 cell, Map map, bool allowNullMap = false) { Thing = null; Cell = cell; Map = map; }
        public TargetInfo(Thing thing) { Thing = thing; Cell = thing.Position; Map = thing.Map; }
        public static implicit operator TargetInfo(Thing t) => new TargetInfo(t);
    }

    public struct LocalTargetInfo
    {
        public Thing Thing;
        private IntVec3 cell;
        public IntVec3 Cell => Thing != null ? Thing.Position : cell;
        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo { Thing = t, cell = IntVec3.Invalid };
        public static implicit operator LocalTargetInfo(IntVec3 c) => new LocalTargetInfo { cell = c };
    }

    public class LookTargets
    {
        public readonly TargetInfo target;
        public LookTargets(IntVec3 cell, Map map) { target = new TargetInfo(cell, map); }
    }
}
