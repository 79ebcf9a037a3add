// The host's part, played here because the game and its loader can't run: it loads the world file
// named by its argument, loads the mod as the loader does, and runs each typed player action through
// the stand-in's hooked game method. The end of input unloads the mod.
using System.Collections;
using System.Text.Json;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.VanillaStats;
using Microsoft.Xna.Framework;
using Monocle;

var world = JsonSerializer.Deserialize<World>(File.ReadAllText(args[0]))!;
AreaData.Areas = world.Areas;
Dialog.Names = world.Dialog;
SaveData.Instance = world.Save;
foreach (var room in world.Areas.SelectMany(area => area.Mode).SelectMany(mode => mode?.MapData?.Levels ?? []))
    foreach (var entity in room.Entities)
        entity.Level = room;

var module = new VanillaStatsModule();
module._Settings = (EverestModuleSettings)Activator.CreateInstance(module.SettingsType)!;
module._Session = (EverestModuleSession)Activator.CreateInstance(module.SessionType)!;
module._SaveData = (EverestModuleSaveData)Activator.CreateInstance(module.SaveDataType)!;
module.Load();

var player = new Player();
string? line;
while ((line = Console.ReadLine()) != null)
{
    switch (line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
        case ["level", var id, var side and ("A" or "B" or "C")] when int.TryParse(id, out var area):
            var level = new Level { Session = new Session(new AreaKey(area, (AreaMode)(side[0] - 'A'))) };
            Engine.Scene = level;
            level.Begin();
            break;
        case ["berry", var room, var id] when int.TryParse(id, out var entity):
            new Strawberry(new EntityID(room, entity)).OnCollect();
            break;
        case ["die"]:
            player.Die(Vector2.Zero, false, true);
            break;
        case ["heart"]:
            new HeartGem().Collect(player);
            break;
        case ["menu"]:
            Engine.Scene = new Scene();
            Run(new OuiChapterSelect().Enter(new Oui()));
            break;
        case ["save"]:
            world.Save.BeforeSave();
            break;
        default:
            Console.WriteLine("Actions: level <area id> <A|B|C>, berry <room> <entity id>, die, heart, menu, save");
            break;
    }
}
module.Unload();

// Runs a coroutine to its end as the engine does, stepping into what SwapImmediately wraps.
static void Run(IEnumerator routine)
{
    var running = new Stack<IEnumerator>([routine]);
    while (running.Count > 0)
    {
        if (!running.Peek().MoveNext()) running.Pop();
        else if (running.Peek().Current is SwapImmediately swap) running.Push(swap.Inner);
    }
}

/// <summary>
/// The world file: the areas the game loads, the dialog's names and the save.
/// </summary>
record World(List<AreaData> Areas, Dictionary<string, string> Dialog, SaveData Save);
