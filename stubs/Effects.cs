// Stand-in for the game's flecks, effecters, sounds and messages: each is counted or recorded, nothing is drawn or played.
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    /// <summary>Counts what the game would have shown or played, by kind and def.</summary>
    public static class Tally
    {
        public static readonly SortedDictionary<string, int> Counts = new SortedDictionary<string, int>();
        public static void Add(string kind, string defName, int amount = 1) =>
            Counts[kind + " " + defName] = Counts.TryGetValue(kind + " " + defName, out int n) ? n + amount : amount;
        public static int Of(string kind, string defName) => Counts.TryGetValue(kind + " " + defName, out int n) ? n : 0;
    }

    public struct FleckCreationData
    {
        public FleckDef def;
        public Vector3 spawnPosition;
        public float scale, rotationRate, velocityAngle, velocitySpeed;
    }

    public class FleckManager
    {
        public void CreateFleck(FleckCreationData data) => Tally.Add("fleck", data.def.defName);
    }

    public static class FleckMaker
    {
        public static FleckCreationData GetDataStatic(Vector3 loc, Map map, FleckDef fleckDef, float scale = 1f) =>
            new FleckCreationData { def = fleckDef, spawnPosition = loc, scale = scale };

        public static void Static(Vector3 loc, Map map, FleckDef fleckDef, float scale = 1f) =>
            map.flecks.CreateFleck(GetDataStatic(loc, map, fleckDef, scale));

        public static void Static(IntVec3 cell, Map map, FleckDef fleckDef, float scale = 1f) =>
            Static(cell.ToVector3Shifted(), map, fleckDef, scale);
    }

    public class EffecterDef : Def
    {
        public Effecter Spawn(IntVec3 target, Map map, float scale = 1f)
        {
            Tally.Add("effecter", defName);
            return new Effecter { def = this };
        }
    }

    public class Effecter
    {
        public EffecterDef def;
        public int ticks;
        public void Trigger(TargetInfo A, TargetInfo B, int overrideSpawnTick = -1) => Tally.Add("effecter trigger", def.defName);
        /// <summary>
        /// Only counts ticks, whereas the game's effecter ticks its sub-effects here.
        /// </summary>
        public void EffectTick(TargetInfo A, TargetInfo B) => ticks++;
        public void Cleanup() => Tally.Add("effecter cleanup", def.defName);
    }

    /// <summary>Keeps every message and prints it.</summary>
    public static class Messages
    {
        public static readonly List<string> Received = new List<string>();

        /// <summary>
        /// The look targets are dropped, so unlike the game's messages these carry no target to
        /// jump to.
        /// </summary>
        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true) => Message(text, def, historical);

        public static void Message(string text, MessageTypeDef def, bool historical = true)
        {
            Received.Add(text);
            System.Console.WriteLine($"[message {def.defName}] {text}");
        }
    }
}

namespace Verse.Sound
{
    public enum MaintenanceType { None, PerTick, PerFrame }

    public struct SoundInfo
    {
        public TargetInfo target;
        public static SoundInfo InMap(TargetInfo target, MaintenanceType maint = MaintenanceType.None) => new SoundInfo { target = target };
        public static implicit operator SoundInfo(TargetInfo target) => InMap(target);
    }

    public class Sustainer
    {
        public static readonly List<Sustainer> Playing = new List<Sustainer>();
        public SoundDef def;
        public void End() => Playing.Remove(this);
    }

    public static class SoundStarter
    {
        public static void PlayOneShot(this SoundDef soundDef, SoundInfo info) => Tally.Add("sound", soundDef.defName);

        public static Sustainer TrySpawnSustainer(this SoundDef soundDef, SoundInfo info)
        {
            Tally.Add("sustainer", soundDef.defName);
            Sustainer s = new Sustainer { def = soundDef };
            Sustainer.Playing.Add(s);
            return s;
        }
    }
}
