// Does the game's part: loads the mod with the stand-in, then runs a scenario file one command a line (see README).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RimWorld;
using UnityEngine;
using Verse;

string root = Directory.GetCurrentDirectory();
// The second argument names the settings location. Without it, a new temp path with a fresh Guid
// is used, so such runs never share saved settings.
string config = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "TheZoneAnomalies-config-" + Guid.NewGuid());
// Defs come from stubs/Data and the mod root. Assembly.Load throws if the TheZoneAnomalies
// assembly cannot be found.
LoadedModManager.LoadAll(Path.Combine(root, "stubs", "Data"), root, Assembly.Load("TheZoneAnomalies"), config);
// Stays null until a map or load command runs, so spawn, pawn, gizmo, respawn, cost and state need
// one of those earlier in the scenario.
Map map = null;

foreach (string raw in File.ReadAllLines(args[0]))
{
    string line = raw.Trim();
    if (line.Length == 0 || line.StartsWith("#")) continue;
    Console.WriteLine("> " + line);
    string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Holds every token after the command, rejoined with single spaces, so click can take a label
    // that contains spaces.
    string rest = string.Join(" ", a.Skip(1));
    switch (a[0])
    {
        case "map":
            // Takes eight arguments: a square size, a seed, three floats, the start cell's x and
            // z, and a layer word. "underground" picks the Underground generator on Surface,
            // "space" picks Base_Player on Orbit, and any other word picks Base_Player on Surface.
            // For example, map 50 7 1 1 1 10 12 surface makes a 50 by 50 surface map with start
            // cell (10, 0, 12).
            map = MapGenerator.GenerateMap(new IntVec3(int.Parse(a[1]), 0, int.Parse(a[1])), int.Parse(a[2]),
                DefDatabase<MapGeneratorDef>.GetNamed(a[8] == "underground" ? "Underground" : "Base_Player"),
                DefDatabase<PlanetLayerDef>.GetNamed(a[8] == "space" ? "Orbit" : "Surface"),
                new IntVec3(int.Parse(a[6]), 0, int.Parse(a[7])), float.Parse(a[3]), float.Parse(a[4]), float.Parse(a[5]));
            break;
        case "spawn":
            GenSpawn.Spawn(DefDatabase<ThingDef>.GetNamed(a[1]), Cell(a, 2), map);
            break;
        case "pawn":
            // Tokens are kind, faction word, x and z. "player" gives the player's faction, "enemy"
            // the faction named Enemy, and any other word passes null to Faction.Named.
            Pawn pawn = PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamed(a[1]), a[2] == "player" ? Faction.OfPlayer : Faction.Named(a[2] == "enemy" ? "Enemy" : null));
            // The pawn is drafted when any token, not only the last, is exactly drafted.
            pawn.drafted = a.Contains("drafted");
            GenSpawn.Spawn(pawn, Cell(a, 3), map);
            break;
        case "tick":
            Find.TickManager.DoTicks(int.Parse(a[1]));
            break;
        case "set":
            // The first argument is the value and everything after it is the key, so set 0.8 Move
            // speed stores "0.8" under "Move speed".
            Widgets.Values[string.Join(" ", a.Skip(2))] = a[1];
            break;
        case "click":
            Widgets.Clicks.Add(rest);
            break;
        case "settings":
            // Each loaded mod prints its settings category, lays out its window in a 600 by 700
            // rect, then writes its settings.
            foreach (Mod mod in LoadedModManager.ModHandles)
            {
                Console.WriteLine("[window] " + mod.SettingsCategory());
                mod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 700f));
                mod.WriteSettings();
            }
            break;
        case "restart":
            // Swaps every mod handle for a new instance of the same type, built from the old one's
            // Content.
            for (int i = 0; i < LoadedModManager.ModHandles.Count; i++)
                LoadedModManager.ModHandles[i] = (Mod)Activator.CreateInstance(LoadedModManager.ModHandles[i].GetType(), LoadedModManager.ModHandles[i].Content);
            break;
        case "gizmo":
            string label = string.Join(" ", a.Skip(3));
            // Gathers the extra gizmos of every comp on each ThingWithComps at cell x z and takes
            // the Command_Action whose defaultLabel equals the label. First throws when none
            // matches.
            Command_Action command = Cell(a, 1).GetThingList(map).OfType<ThingWithComps>().SelectMany(t => t.AllComps)
                .SelectMany(c => c.CompGetGizmosExtra()).OfType<Command_Action>().First(g => g.defaultLabel == label);
            command.ProcessInput();
            break;
        case "respawn":
            TheZoneAnomalies.AnomalyRespawner.RespawnAnomalies(map);
            break;
        case "save":
            Game.Save(a[1]);
            break;
        case "load":
            Game.Load(a[1]);
            // Points map at the last map of the loaded game, so later commands act on it.
            map = Find.Maps.Last();
            break;
        case "cost":
            IntVec3 costCell = Cell(a, 1);
            foreach (Pawn p in map.listerThings.AllThings.OfType<Pawn>())
                Console.WriteLine($"  path cost at {costCell} for {p}: {PathCost.At(map, costCell, p)}");
            break;
        case "state":
            PrintState();
            break;
        default:
            throw new InvalidOperationException("unknown command: " + a[0]);
    }
}

// Reads x from a[i] and z from a[i + 1], with y always 0. For spawn X 5 6, the cell is (5, 0, 6).
IntVec3 Cell(string[] a, int i) => new IntVec3(int.Parse(a[i]), 0, int.Parse(a[i + 1]));

void PrintState()
{
    Console.WriteLine($"  tick {Find.TickManager.TicksGame}, maps {Find.Maps.Count}");
    var tracker = map.GetComponent<TheZoneAnomalies.MapComponent_AnomalyTracker>();
    Console.WriteLine($"  tracker: anomaliesSpawned={tracker.anomaliesSpawned} playerStartSpot={tracker.playerStartSpot}");
    // Lists things whose class is in the TheZoneAnomalies namespace or whose defName starts with
    // Zone_.
    foreach (Thing t in map.listerThings.AllThings.Where(t => t.def.thingClass.Namespace == "TheZoneAnomalies" || t.def.defName.StartsWith("Zone_")))
        Console.WriteLine($"  {t} at {t.Position}");
    // Corpses' inner pawns are added so dead pawns still show. An unspawned pawn's position prints
    // as IntVec3.Invalid.
    foreach (Pawn p in map.listerThings.AllThings.OfType<Pawn>().Concat(map.listerThings.AllThings.OfType<Corpse>().Select(c => c.InnerPawn)))
        Console.WriteLine($"  pawn {p} {(p.Dead ? "dead" : "alive")} at {(p.Spawned ? p.Position : IntVec3.Invalid)} hp {p.HitPoints}/{p.MaxHitPoints}"
            + $" mental {p.MentalStateDef?.defName ?? "none"} job {p.CurJobDef?.defName ?? "none"} hediffs [{string.Join(", ", p.health.hediffSet.hediffs.Select(h => $"{h.def.defName} {h.Severity:0.###}"))}]");
    // Counts is a sorted dictionary, so the lines print in key order.
    foreach (var kv in Tally.Counts) Console.WriteLine($"  {kv.Key}: {kv.Value}");
}
