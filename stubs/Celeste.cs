// Stand-in for the game Celeste: only the members that the mod calls, and what its host sets.
// Each hooked method runs its original body, the game's own work on the save, through On.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public class Level : Scene
    {
        public Session? Session { get; set; }

        public void Begin() => On.Celeste.Level.Run(this, self => { });
    }

    public class Session
    {
        public AreaKey Area { get; }

        public Session(AreaKey area) => Area = area;
    }

    public enum AreaMode { Normal, BSide, CSide }

    public readonly record struct AreaKey(int ID, AreaMode Mode = AreaMode.Normal)
    {
        public string? SID => AreaData.Get(ID)?.SID;
    }

    public class AreaData
    {
        /// <summary>
        /// The areas the game has loaded; the host fills it.
        /// </summary>
        public static List<AreaData> Areas { get; set; } = new();

        public int ID { get; set; }
        public string SID { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Indexed by AreaMode.
        /// </summary>
        public ModeProperties?[] Mode { get; set; } = [];

        public static AreaData? Get(int id) => Areas.Find(area => area.ID == id);
        public static AreaData? Get(string? sid) => Areas.Find(area => area.SID == sid);
        public static AreaData? Get(AreaKey key) => Get(key.ID);
    }

    public class ModeProperties
    {
        public MapData? MapData { get; set; }
    }

    public class MapData
    {
        public List<LevelData> Levels { get; set; } = new();
    }

    public class LevelData
    {
        public string Name { get; set; } = "";
        public List<EntityData> Entities { get; set; } = new();
    }

    public class EntityData
    {
        public string Name { get; set; } = "";
        public int ID { get; set; }
        /// <summary>
        /// The room the entity stands in; the host links it.
        /// </summary>
        public LevelData Level { get; set; } = null!;
        public Dictionary<string, object> Values { get; set; } = new();

        public bool Bool(string key, bool defaultValue) =>
            Values.TryGetValue(key, out var value) && bool.TryParse(value.ToString(), out var result) ? result : defaultValue;
    }

    public readonly record struct EntityID(string Level, int ID);

    public class SaveData
    {
        public static SaveData? Instance { get; set; }

        public List<AreaStats> Areas_Safe { get; set; } = new();
        public int TotalDeaths { get; set; }

        public void BeforeSave() => On.Celeste.SaveData.Run(this, self => { });

        /// <summary>
        /// The saved stats of the side being played, made when missing; null outside a level.
        /// </summary>
        internal static AreaModeStats? CurrentSide()
        {
            if (Engine.Scene is not Level { Session: { } session } || Instance is not { } save) return null;
            var area = save.Areas_Safe.Find(stats => stats.ID_Safe == session.Area.ID);
            if (area == null) save.Areas_Safe.Add(area = new AreaStats { ID_Safe = session.Area.ID });
            return area.Modes[(int)session.Area.Mode] ??= new AreaModeStats();
        }
    }

    public class AreaStats
    {
        public int ID_Safe { get; set; }
        public bool Cassette { get; set; }
        /// <summary>
        /// The A, B and C sides, indexed by AreaMode.
        /// </summary>
        public AreaModeStats?[] Modes { get; set; } = new AreaModeStats?[3];
    }

    public class AreaModeStats
    {
        public HashSet<EntityID> Strawberries { get; set; } = new();
        public int Deaths { get; set; }
        public bool HeartGem { get; set; }
        public bool Completed { get; set; }
    }

    public static class Dialog
    {
        /// <summary>
        /// The dialog's texts by key; the host fills it.
        /// </summary>
        public static Dictionary<string, string> Names { get; set; } = new();

        // A key with no text comes back as it is.
        public static string Clean(string key) => Names.TryGetValue(key, out var text) ? text : key;
    }

    public class Strawberry
    {
        public EntityID ID { get; }

        public Strawberry(EntityID id) => ID = id;

        public void OnCollect() => On.Celeste.Strawberry.Run(this, self => SaveData.CurrentSide()?.Strawberries.Add(self.ID));
    }

    public class Player
    {
        public PlayerDeadBody? Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true) =>
            On.Celeste.Player.Run(this, direction, evenIfInvincible, registerDeathInStats, (self, dir, invincible, register) =>
            {
                if (register && SaveData.CurrentSide() is { } side)
                {
                    side.Deaths++;
                    SaveData.Instance!.TotalDeaths++;
                }
                return new PlayerDeadBody();
            });
    }

    public class PlayerDeadBody { }

    public class HeartGem
    {
        public void Collect(Player player) => On.Celeste.HeartGem.Run(this, player, (self, by) =>
        {
            if (SaveData.CurrentSide() is { } side) side.HeartGem = true;
        });
    }

    public class Oui { }

    public class OuiChapterSelect : Oui
    {
        // The menu's own transition has nothing to do here.
        public IEnumerator Enter(Oui from) => On.Celeste.OuiChapterSelect.Run(this, from, (self, previous) => Array.Empty<object>().GetEnumerator());
    }
}
