// Stand-in for the game's maps: cell grids, listers, map components, gen steps, map generation, the game and its ticks.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse
{
    public class ThingGrid
    {
        private readonly Map map;
        private readonly List<Thing>[] cells;
        public ThingGrid(Map map) { this.map = map; cells = new List<Thing>[map.Size.x * map.Size.z]; }
        public List<Thing> ThingsListAt(IntVec3 c) => cells[map.CellIndex(c)] ??= new List<Thing>();
        /// <summary>
        /// Only the Position cell is registered here; the game's thing grid registers every cell of
        /// a larger thing's occupied rect.
        /// </summary>
        public void Register(Thing t) { if (t.Position.InBounds(map)) ThingsListAt(t.Position).Add(t); }
        public void Deregister(Thing t) { if (t.Position.InBounds(map)) ThingsListAt(t.Position).Remove(t); }
    }

    public class TerrainGrid
    {
        private readonly Map map;
        public TerrainDef[] grid;
        public TerrainGrid(Map map) { this.map = map; grid = new TerrainDef[map.Size.x * map.Size.z]; }
        public TerrainDef TerrainAt(IntVec3 c) => grid[map.CellIndex(c)];
        public void SetTerrain(IntVec3 c, TerrainDef def) => grid[map.CellIndex(c)] = def;
    }

    public class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();
        private readonly Dictionary<ThingDef, List<Thing>> byDef = new Dictionary<ThingDef, List<Thing>>();
        public List<Thing> ThingsOfDef(ThingDef def) => byDef.TryGetValue(def, out var list) ? list : (byDef[def] = new List<Thing>());
        public void Add(Thing t) { AllThings.Add(t); ThingsOfDef(t.def).Add(t); }
        public void Remove(Thing t) { AllThings.Remove(t); ThingsOfDef(t.def).Remove(t); }
    }

    /// <summary>Buildings of the player's faction, and all other buildings, as they were when spawned.</summary>
    public class ListerBuildings
    {
        public readonly List<Building> allBuildingsColonist = new List<Building>();
        public readonly List<Building> allBuildingsNonColonist = new List<Building>();
        public List<Building> ListFor(Building b) => b.Faction == Faction.OfPlayer ? allBuildingsColonist : allBuildingsNonColonist;
    }

    public struct PlanetTile
    {
        public PlanetLayerDef LayerDef;
        public bool Valid => LayerDef != null;
    }

    public class Map : IExposable
    {
        public IntVec3 Size;
        public MapGeneratorDef generatorDef;
        public PlanetTile Tile;
        public List<MapComponent> components = new List<MapComponent>();
        public ThingGrid thingGrid;
        public TerrainGrid terrainGrid;
        public ListerThings listerThings = new ListerThings();
        public ListerBuildings listerBuildings = new ListerBuildings();
        public FleckManager flecks = new FleckManager();
        private List<Thing> savedThings;

        public Map() { }

        public Map(IntVec3 size)
        {
            Size = size;
            thingGrid = new ThingGrid(this);
            terrainGrid = new TerrainGrid(this);
        }

        public int CellIndex(IntVec3 c) => c.z * Size.x + c.x;

        public T GetComponent<T>() where T : MapComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>Adds one of each MapComponent class the loaded assemblies hold that the map lacks.</summary>
        public void FillComponents()
        {
            foreach (Type t in DefLoader.AllTypes.Where(t => typeof(MapComponent).IsAssignableFrom(t) && !t.IsAbstract))
                if (!components.Any(c => c.GetType() == t))
                    components.Add((MapComponent)Activator.CreateInstance(t, this));
        }

        public void Register(Thing t)
        {
            thingGrid.Register(t);
            listerThings.Add(t);
            if (t is Building b) listerBuildings.ListFor(b).Add(b);
        }

        public void Deregister(Thing t)
        {
            thingGrid.Deregister(t);
            listerThings.Remove(t);
            if (t is Building b) { listerBuildings.allBuildingsColonist.Remove(b); listerBuildings.allBuildingsNonColonist.Remove(b); }
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref Size, "size");
            Scribe_Defs.Look(ref generatorDef, "generator");
            Scribe_Defs.Look(ref Tile.LayerDef, "layer");
            string terrain = Scribe.mode == LoadSaveMode.Saving ? string.Join(",", terrainGrid.grid.Select(t => t.defName)) : null;
            Scribe_Values.Look(ref terrain, "terrain");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                thingGrid = new ThingGrid(this);
                terrainGrid = new TerrainGrid(this);
                terrainGrid.grid = terrain.Split(',').Select(n => DefDatabase<TerrainDef>.GetNamed(n)).ToArray();
            }
            savedThings = Scribe.mode == LoadSaveMode.Saving ? listerThings.AllThings.ToList() : savedThings;
            Scribe_Collections.Look(ref savedThings, "things", LookMode.Deep);
            Scribe_Collections.Look(ref components, "components", LookMode.Deep, this);
        }

        /// <summary>After loading: fills missing components and spawns the saved things again.</summary>
        public void FinalizeLoading()
        {
            FillComponents();
            foreach (Thing t in savedThings) t.SpawnSetup(this, true);
            savedThings = null;
        }
    }

    public abstract class MapComponent : IExposable
    {
        public Map map;
        protected MapComponent(Map map) { this.map = map; }
        public virtual void ExposeData() { }
    }

    public struct GenStepParams { }

    public abstract class GenStep
    {
        public GenStepDef def;
        public abstract int SeedPart { get; }
        public abstract void Generate(Map map, GenStepParams parms);
    }

    public static class MapGenerator
    {
        public static IntVec3 PlayerStartSpot = IntVec3.Invalid;

        /// <summary>
        /// Lays soil, water (a share of cells), rock and plants from the seed, then runs the
        /// generator def's gen steps by order, each with the seed mixed with its SeedPart.
        /// </summary>
        public static Map GenerateMap(IntVec3 size, int seed, MapGeneratorDef mapGenerator, PlanetLayerDef layer, IntVec3 playerStart,
                                      float water, float rock, float plants)
        {
            Map map = new Map(size) { generatorDef = mapGenerator, Tile = new PlanetTile { LayerDef = layer } };
            Current.Game.Maps.Add(map);
            map.FillComponents();
            PlayerStartSpot = playerStart;
            Rand.Seed = seed;
            TerrainDef waterDef = DefDatabase<TerrainDef>.GetNamed("WaterShallow"), soilDef = DefDatabase<TerrainDef>.GetNamed("Soil");
            ThingDef rockDef = DefDatabase<ThingDef>.GetNamed("Granite"), plantDef = DefDatabase<ThingDef>.GetNamed("Plant_Grass");
            // Terrain, rock and plants are laid here directly from the three chances, before any
            // gen step runs; in the game's map generation they come from gen steps.
            foreach (IntVec3 c in new CellRect { maxX = size.x - 1, maxZ = size.z - 1 }.Cells)
            {
                bool wet = Rand.Chance(water);
                map.terrainGrid.SetTerrain(c, wet ? waterDef : soilDef);
                if (wet) continue;
                if (Rand.Chance(rock)) GenSpawn.Spawn(rockDef, c, map);
                else if (Rand.Chance(plants)) GenSpawn.Spawn(plantDef, c, map);
            }
            foreach (GenStepDef step in mapGenerator.genSteps.OrderBy(s => s.order))
            {
                Rand.Seed = seed ^ step.genStep.SeedPart;
                step.genStep.Generate(map, default(GenStepParams));
            }
            return map;
        }
    }

    public class TickManager
    {
        public int ticksGame;
        public int TicksGame => ticksGame;

        /// <summary>Each tick ticks every spawned thing of every map once.</summary>
        public void DoTicks(int count)
        {
            // Every spawned thing ticks on every tick here, whatever its def's ticker type; the
            // game ticks rare and long tickers only at their intervals.
            for (int i = 0; i < count; i++)
            {
                ticksGame++;
                foreach (Map map in Find.Maps)
                    foreach (Thing t in map.listerThings.AllThings.ToList())
                        if (t.Spawned) t.DoTick();
            }
        }
    }

    public class Game : IExposable
    {
        public List<Map> Maps = new List<Map>();
        public TickManager tickManager = new TickManager();

        public void ExposeData()
        {
            Scribe_Values.Look(ref tickManager.ticksGame, "ticks");
            Scribe_Values.Look(ref ThingIDMaker.nextId, "nextThingId");
            Scribe_Collections.Look(ref Maps, "maps", LookMode.Deep);
        }

        public static void Save(string path) => Scribe.SaveToFile(Current.Game, path, "savegame");

        public static void Load(string path)
        {
            Current.Game = new Game();
            Scribe.LoadFromFile(Current.Game, path);
            foreach (Map map in Current.Game.Maps) map.FinalizeLoading();
        }
    }

    public static class Current
    {
        public static Game Game = new Game();
    }

    public static class Find
    {
        public static List<Map> Maps => Current.Game.Maps;
        public static TickManager TickManager => Current.Game.tickManager;
    }
}
