/*
 * Hooks game events and after each one recomputes a single shared CurrentMapStats object from the
 * save data, then sends it to WebSocket clients through StatsServer. Load installs the hooks and
 * starts the server, and Unload removes the same hooks and stops it. UpdateCurrentMapStats first
 * totals figures across all saved areas, then fills the chapter fields from the session when one
 * is given. The stats object is changed in place and read by client threads when they serialize
 * it, so updates and the module's BroadcastStats share one lock.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Monocle;
using Celeste;
using Microsoft.Xna.Framework;
using System.Runtime.CompilerServices;

namespace Celeste.Mod.VanillaStats
{
    /// <summary>
    /// Serialized by System.Text.Json with default options, so the JSON keys are these property
    /// names as written.
    /// </summary>
    public class CurrentMapStats
    {
        /// <summary>
        /// The chapter fields change only when UpdateCurrentMapStats gets a session with known area
        /// data. Otherwise they keep the previous chapter's values or stay at their defaults.
        /// </summary>
        public string ChapterId { get; set; } = "";
        public string ChapterName { get; set; } = "";
        public string ChapterSide { get; set; } = "";
        public int ChapterDeaths { get; set; }
        public int ChapterStrawberries { get; set; }
        public int TotalDeaths { get; set; }
        public int GoldenStrawberries { get; set; }
        public int TotalStrawberries { get; set; }
        public int TotalCassettes { get; set; }
        public int TotalHearts { get; set; }
        public int AHearts { get; set; }
        public int BHearts { get; set; }
        public int CHearts { get; set; }
        public bool Farewell { get; set; }
        public bool MoonBerry { get; set; }
        public bool WingedGoldBerry { get; internal set; }
    }

    public class VanillaStatsModule : EverestModule
    {
        /// <summary>
        /// Set by the constructor, and Settings, Session and SaveDataInstance all read through it.
        /// </summary>
        public static VanillaStatsModule Instance { get; private set; }

        public override Type SettingsType => typeof(VanillaStatsModuleSettings);
        public static VanillaStatsModuleSettings Settings => (VanillaStatsModuleSettings) Instance._Settings;

        public override Type SessionType => typeof(VanillaStatsModuleSession);
        public static VanillaStatsModuleSession Session => (VanillaStatsModuleSession) Instance._Session;

        public override Type SaveDataType => typeof(VanillaStatsModuleSaveData);
        public static VanillaStatsModuleSaveData? SaveDataInstance => (VanillaStatsModuleSaveData?)Instance._SaveData;
        /// <summary>
        /// The single snapshot, overwritten in place by every update and sent by every broadcast.
        /// </summary>
        private static readonly CurrentMapStats stats = new();

        public VanillaStatsModule()
        {
            Instance = this;
            Logger.SetLogLevel("VanillaStatsMod", LogLevel.Info);
        }

        public override void Load()
        {
            Logger.Log(LogLevel.Info, "VanillaStatsMod", "Mod loaded!");

            // Every hook added here is removed in Unload with the same delegate.
            On.Celeste.Level.Begin += OnLevelBegin;
            On.Celeste.Strawberry.OnCollect += OnStrawberryCollected;
            On.Celeste.Player.Die += OnPlayerDie;
            On.Celeste.HeartGem.Collect += OnHeartCollected;

            On.Celeste.OuiChapterSelect.Enter += OnChapterSelectEnter;
            On.Celeste.SaveData.BeforeSave += OnSave;

            // The server starts after the hooks are in place.
            StatsServer.Start();
        }

        public override void Unload()
        {
            Logger.Log(LogLevel.Info, "VanillaStatsMod", "Mod unloaded!");

            On.Celeste.Level.Begin -= OnLevelBegin;
            On.Celeste.Strawberry.OnCollect -= OnStrawberryCollected;
            On.Celeste.Player.Die -= OnPlayerDie;
            On.Celeste.HeartGem.Collect -= OnHeartCollected;

            On.Celeste.OuiChapterSelect.Enter -= OnChapterSelectEnter;
            On.Celeste.SaveData.BeforeSave -= OnSave;

            StatsServer.Stop();
        }

        // Synchronized with UpdateCurrentMapStats, so a client thread never serializes a half-updated
        // snapshot.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void BroadcastStats()
        {
            // Called from StatsServer.HandleClient on a client thread when a client connects.
            StatsServer.BroadcastStats(stats);
        }

        /// <summary>
        /// The original save runs first, so the counts come from the updated save data. Nothing is
        /// sent unless the scene is a Level with a session.
        /// </summary>
        private static void OnSave(On.Celeste.SaveData.orig_BeforeSave orig, Celeste.SaveData self)
        {
            orig(self);

            if (Engine.Scene is not Level level || level.Session is not { } session) return;

            UpdateCurrentMapStats(session);
            StatsServer.BroadcastStats(stats);
        }

        private static System.Collections.IEnumerator OnChapterSelectEnter(On.Celeste.OuiChapterSelect.orig_Enter orig, OuiChapterSelect self, Oui from)
        {
            // The original Enter coroutine finishes before the update. A null session refreshes
            // only the totals and leaves the chapter fields unchanged.
            yield return new SwapImmediately(orig(self, from));
            UpdateCurrentMapStats(null);
            StatsServer.BroadcastStats(stats);
        }

        private static void OnLevelBegin(On.Celeste.Level.orig_Begin orig, Level self)
        {
            // Runs the original first so the session is set up before it is read.
            orig(self);
            UpdateCurrentMapStats(self.Session);
            StatsServer.BroadcastStats(stats);
        }

        private static void OnStrawberryCollected(On.Celeste.Strawberry.orig_OnCollect orig, Strawberry self)
        {
            orig(self);

            if (Engine.Scene is not Level level || level.Session is not { } session) return;

            UpdateCurrentMapStats(session);
            StatsServer.BroadcastStats(stats);
        }

        /// <summary>
        /// The original result, which may be null, is returned unchanged on every path. Stats are
        /// sent only when a level session, save data and area data are all present.
        /// </summary>
        private static PlayerDeadBody? OnPlayerDie(On.Celeste.Player.orig_Die orig, Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats)
        {
            PlayerDeadBody? result = orig(self, direction, evenIfInvincible, registerDeathInStats);

            if (Engine.Scene is not Level level || level.Session is not { } session) return result;
            if (Celeste.SaveData.Instance is null) return result;
            if (AreaData.Get(session.Area.SID) is null) return result;

            UpdateCurrentMapStats(session);

            StatsServer.BroadcastStats(stats);

            return result;
        }

        /// <summary>
        /// Unlike the other hooks this is an instance method, so += and -= both bind to this module
        /// instance.
        /// </summary>
        private void OnHeartCollected(On.Celeste.HeartGem.orig_Collect orig, HeartGem self, Player player)
        {
            orig(self, player);

            if (Engine.Scene is not Level level || level.Session is not { } session) return;

            UpdateCurrentMapStats(session);
            StatsServer.BroadcastStats(stats);
        }

        /// <summary>
        /// Synchronized on a static method takes the type-wide lock, so this method and the
        /// module's BroadcastStats never run at the same time. Without save data it returns and
        /// changes nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void UpdateCurrentMapStats(Session session)
        {
            if (Celeste.SaveData.Instance is null) return;

            int totalStrawberries = 0;
            int totalGoldenStrawberry = 0;
            int hearts = 0;

            int AHearts = 0;
            int BHearts = 0;
            int CHearts = 0;
            int totalCassettes = 0;

            // Modes indexes 0, 1 and 2 feed AHearts, BHearts and CHearts. For example, an area
            // with heart gems in modes 0 and 1 adds 1 to AHearts, 1 to BHearts and 2 to hearts.
            foreach (var area in Celeste.SaveData.Instance.Areas_Safe)
            {
                if (area.Modes[0]?.HeartGem == true)
                    AHearts++;
                if (area.Modes[1]?.HeartGem == true)
                    BHearts++;
                if (area.Modes[2]?.HeartGem == true)
                    CHearts++;
                if (area.Cassette)
                    totalCassettes++;

                foreach (var mode in area.Modes)
                {
                    if (mode == null) continue;
                    // Every collected strawberry counts here, goldens included, and null modes are
                    // skipped.
                    totalStrawberries += mode.Strawberries.Count;

                    if (mode.HeartGem)
                        hearts++;
                }

                // An area without AreaData is still counted above but adds no goldens.
                var mapAreaData = AreaData.Get(area.ID_Safe);
                if (mapAreaData is null) continue;
                
                
                for (int i = 0; i < area.Modes.Length; i++)
                {
                    var modeStats = area.Modes[i];
                    if (modeStats is null) continue;

                    var mapMode = mapAreaData.Mode.ElementAtOrDefault(i);
                    if (mapMode?.MapData is null) continue;

                    
                    // Builds IDs from the level name and entity ID, in the same form the save uses
                    // for collected strawberries. Example: a mode with 20 collected berries, one
                    // of them matching, adds 20 to the total and 1 to goldens.
                    var goldenIDs = new HashSet<EntityID>(
                        mapMode.MapData.Levels
                            .SelectMany(level => level.Entities)
                            .Where(e => e.Name == "goldenBerry" || e.Name == "memorialTextController")
                            .Select(e => new EntityID(e.Level.Name, e.ID))
                    );

                    totalGoldenStrawberry += modeStats.Strawberries.Count(id => goldenIDs.Contains(id));
                }

                
            }

            // Each helper checks the save data again on its own.
            stats.Farewell = GetFarewellCompleted();
            stats.MoonBerry = GetMoonBerryCollected();
            stats.WingedGoldBerry = GetWingedGoldBerryCollected();
            stats.TotalDeaths = Celeste.SaveData.Instance.TotalDeaths;
            stats.GoldenStrawberries = totalGoldenStrawberry;
            stats.TotalStrawberries = totalStrawberries;
            stats.TotalCassettes = totalCassettes;
            stats.TotalHearts = hearts; //this is the count, not a string of which hearts are actually collected.
            stats.AHearts = AHearts;
            stats.BHearts = BHearts;
            stats.CHearts = CHearts;

            // With a null session or unknown area, the chapter fields keep their previous values.
            if (session == null || AreaData.Get(session.Area) is not { } areaData) return;

            stats.ChapterId = areaData.Name;
            stats.ChapterName = Dialog.Clean(areaData.Name);
            // Any mode besides Normal, BSide and CSide shows as "?".
            stats.ChapterSide = session.Area.Mode switch
            {
                AreaMode.Normal => "A",
                AreaMode.BSide => "B",
                AreaMode.CSide => "C",
                _ => "?"
            };

            // The session's mode is cast to an index into the saved area's Modes, and a null mode
            // gives 0 strawberries and 0 deaths.
            if (Celeste.SaveData.Instance.Areas_Safe.FirstOrDefault(area => { return area.ID_Safe == areaData.ID; }) is { } saveArea)
            {

                var saveMode = saveArea.Modes[(int)session.Area.Mode];

                stats.ChapterStrawberries = saveMode?.Strawberries.Count ?? 0;
                stats.ChapterDeaths = saveMode?.Deaths ?? 0;

            }


        }

        /// <summary>
        /// True only when mode 0 of saved area ID 10 is marked Completed, and false when that area
        /// is missing.
        /// </summary>
        public static bool GetFarewellCompleted()
        {
            if (Celeste.SaveData.Instance is null) return false;

            var farewellArea = Celeste.SaveData.Instance.Areas_Safe
                .FirstOrDefault(a => { return a.ID_Safe == 10; });

            return farewellArea?.Modes[0]?.Completed == true;
        }

        /// <summary>
        /// Finds the first "strawberry" entity whose "moon" attribute is true in mode 0 of area 10.
        /// It returns true only when the saved strawberries for that mode contain its ID.
        /// </summary>
        public static bool GetMoonBerryCollected()
        {
            if (Celeste.SaveData.Instance is null) return false;

            var farewellMode = AreaData.Get(10)?.Mode[0];
            if (farewellMode?.MapData is not { } mapData) return false;

            // Trouver l'ID de la baie de lune dans les données de la map
            var moonBerryEntity = mapData.Levels
                .SelectMany(l => l.Entities)
                .FirstOrDefault(e => e.Name == "strawberry" && e.Bool("moon", false));

            if (moonBerryEntity == null) return false;

            var farewellSaveStats = Celeste.SaveData.Instance.Areas_Safe
                .FirstOrDefault(a =>{ return a.ID_Safe == 10; });

            var entityID = new EntityID(moonBerryEntity.Level.Name, moonBerryEntity.ID);

            return farewellSaveStats?.Modes[0]?.Strawberries.Contains(entityID) == true;
        }

        /// <summary>
        /// Takes the first "memorialTextController" entity in mode 0 of area 1 and checks whether
        /// its ID is among that mode's saved strawberries.
        /// </summary>
        public static bool GetWingedGoldBerryCollected()
        {
            if (Celeste.SaveData.Instance is null) return false;

            var chapter1Mode = AreaData.Get(1)?.Mode[0];
            if (chapter1Mode?.MapData is not { } mapData) return false;

            // Trouver l'ID de la baie winged dans les données de la map
            var goldenBerryEntity = mapData.Levels
                .SelectMany(l => l.Entities)
                .FirstOrDefault(e => e.Name == "memorialTextController");

            if (goldenBerryEntity == null) return false;

            var chapter1SaveStats = Celeste.SaveData.Instance.Areas_Safe
                .FirstOrDefault(a =>{ return a.ID_Safe == 1; }); 

            var entityID = new EntityID(goldenBerryEntity.Level.Name, goldenBerryEntity.ID);

            return chapter1SaveStats?.Modes[0]?.Strawberries.Contains(entityID) == true;
        }
    }
}
