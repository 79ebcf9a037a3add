// Stand-in for the mod loader Everest (Celeste.Mod): only the members that the mod calls.
using System;
using System.Collections.Concurrent;

namespace Celeste.Mod
{
    public abstract class EverestModule
    {
        public abstract Type SettingsType { get; }
        public abstract Type SessionType { get; }
        public abstract Type SaveDataType { get; }

        // The loader makes these from the three types above before it calls Load.
        public EverestModuleSettings? _Settings { get; set; }
        public EverestModuleSession? _Session { get; set; }
        public EverestModuleSaveData? _SaveData { get; set; }

        public abstract void Load();
        public abstract void Unload();
    }

    public class EverestModuleSettings { }
    public class EverestModuleSession { }
    public class EverestModuleSaveData { }

    public enum LogLevel { Info, Warn }

    public static class Logger
    {
        private static readonly ConcurrentDictionary<string, LogLevel> levels = new();

        public static void SetLogLevel(string tag, LogLevel level) => levels[tag] = level;

        // A line below the level set for its tag is dropped; a tag with no level set keeps every line.
        public static void Log(LogLevel level, string tag, string message)
        {
            if (levels.TryGetValue(tag, out var least) && level < least) return;
            Console.WriteLine($"({level}) [{tag}] {message}");
        }
    }
}
