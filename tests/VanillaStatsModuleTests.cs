/*
 * Checks the stats module end to end. The constructor builds two chapters and their save records,
 * creates the module's settings, session and save data, and loads the module. Each test then calls
 * game methods that carry the module's hooks and reads the JSON that is pushed over a WebSocket.
 * Connect always consumes the snapshot that arrives on connecting, so later Receive calls see only
 * messages caused by the test's own events. Play makes a fresh Level the current scene, and a
 * plain Scene marks the case of being outside a level.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.VanillaStats;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace VanillaStats.Tests;

/// <summary>
/// Each test loads the module as the loader does and plays the game's events through the stand-in.
/// The server is static on one port, so the tests of this one class run one at a time.
/// </summary>
public class VanillaStatsModuleTests : IDisposable
{
    private static readonly Uri Server = new("ws://localhost:4526/");
    private readonly VanillaStatsModule module = new();
    private readonly List<ClientWebSocket> clients = new();

    public VanillaStatsModuleTests()
    {
        // Chapter 1 has a plain strawberry (ID 1) and a goldenBerry (ID 2) in a-00, plus a
        // memorialTextController (ID 3) in end. Chapter 10 has a moon strawberry (ID 4) and a
        // plain one (ID 5) in j-19. Only A sides get map data.
        AreaData.Areas =
        [
            Area(1, "ForsakenCity", Room("a-00", Entity("strawberry", 1), Entity("goldenBerry", 2)), Room("end", Entity("memorialTextController", 3))),
            Area(10, "Farewell", Room("j-19", Entity("strawberry", 4, moon: true), Entity("strawberry", 5))),
        ];
        Dialog.Names = new() { ["ForsakenCity"] = "Forsaken City" };
        // Each chapter gets three empty side records, which Side finds by ID.
        SaveData.Instance = new SaveData { Areas_Safe = [Saved(1), Saved(10)] };
        // Game state is static and shared, so the scene is cleared before every test.
        Engine.Scene = null;

        // The module's own types are created by reflection before Load, as the test class summary
        // says the loader does.
        module._Settings = (EverestModuleSettings)Activator.CreateInstance(module.SettingsType)!;
        module._Session = (EverestModuleSession)Activator.CreateInstance(module.SessionType)!;
        module._SaveData = (EverestModuleSaveData)Activator.CreateInstance(module.SaveDataType)!;
        module.Load();
    }

    public void Dispose()
    {
        module.Unload();
        clients.ForEach(client => client.Dispose());
    }

    [Fact]
    public async Task ConnectingClientGetsSnapshotAtOnceAndPlainHttpGets400()
    {
        // The level is begun before connecting, so the snapshot sent on connecting already shows
        // chapter 10 B side.
        Play(10, AreaMode.BSide).Begin();

        var (_, snapshot) = await Connect();

        // The snapshot's keys must equal CurrentMapStats' public property names exactly, so a
        // property that is added but not sent fails here.
        Assert.Equal(typeof(CurrentMapStats).GetProperties().Select(p => p.Name).Order(), snapshot.AsObject().Select(p => p.Key).Order());
        Assert.Equal("B", (string?)snapshot["ChapterSide"]);
        using var http = new HttpClient();
        // A plain HTTP request on the same port gets 400 instead of a WebSocket upgrade.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync("http://localhost:4526/")).StatusCode);
    }

    [Fact]
    public async Task LevelBeginSendsChapterAndTotals()
    {
        // TotalStrawberries counts every chapter and side: one berry in chapter 1 A plus one in
        // chapter 10 B gives 2, while ChapterStrawberries for chapter 1 A stays 1.
        Side(1).Strawberries.Add(new("a-00", 1));
        Side(1).Deaths = 3;
        Side(10, AreaMode.BSide).Strawberries.Add(new("j-19", 5));
        SaveData.Instance!.Areas_Safe[0].Cassette = true;
        // TotalDeaths comes from the save's own total, 7, not from the side's 3.
        SaveData.Instance.TotalDeaths = 7;
        var (client, _) = await Connect();

        Play(1).Begin();

        var sent = await Receive(client);
        Assert.Equal("ForsakenCity", (string?)sent["ChapterId"]);
        Assert.Equal("Forsaken City", (string?)sent["ChapterName"]);
        Assert.Equal("A", (string?)sent["ChapterSide"]);
        Assert.Equal(1, (int)sent["ChapterStrawberries"]!);
        Assert.Equal(3, (int)sent["ChapterDeaths"]!);
        Assert.Equal(2, (int)sent["TotalStrawberries"]!);
        Assert.Equal(7, (int)sent["TotalDeaths"]!);
        Assert.Equal(1, (int)sent["TotalCassettes"]!);
    }

    [Fact]
    public async Task StrawberryInLevelSendsAndGoldensComeOnlyFromGoldenEntities()
    {
        var (client, _) = await Connect();
        Play(1);

        // Berry 1 is a plain strawberry, so the chapter count rises while goldens stay 0.
        new Strawberry(new("a-00", 1)).OnCollect();
        var sent = await Receive(client);
        Assert.Equal(1, (int)sent["ChapterStrawberries"]!);
        Assert.Equal(0, (int)sent["GoldenStrawberries"]!);

        // Each collect sends one message, and the first of these two is skipped. ID 2 is the
        // goldenBerry and ID 3 the memorialTextController, so both count as goldens and the
        // chapter reaches 3.
        new Strawberry(new("a-00", 2)).OnCollect();
        new Strawberry(new("end", 3)).OnCollect();
        await Receive(client);
        sent = await Receive(client);
        Assert.Equal(3, (int)sent["ChapterStrawberries"]!);
        Assert.Equal(2, (int)sent["GoldenStrawberries"]!);
    }

    [Fact]
    public async Task DeathInLevelSendsAndOutsideStillReturnsTheBodyAndSendsNothing()
    {
        var (client, _) = await Connect();
        Play(1);

        // The original Die result must still come back, and inside a level both the chapter and
        // total deaths become 1.
        Assert.IsType<PlayerDeadBody>(new Player().Die(Vector2.Zero, false, true));
        var sent = await Receive(client);
        Assert.Equal(1, (int)sent["ChapterDeaths"]!);
        Assert.Equal(1, (int)sent["TotalDeaths"]!);

        // Outside a level nothing is sent, which is shown by a receive that must time out after
        // 500 ms.
        Engine.Scene = new Scene();
        Assert.IsType<PlayerDeadBody>(new Player().Die(Vector2.Zero, false, true));
        await Assert.ThrowsAsync<TimeoutException>(() => Receive(client, TimeSpan.FromMilliseconds(500)));
    }

    [Fact]
    public async Task HeartRaisesTotalHeartsAndItsSideCount()
    {
        // The chapter 10 C heart is already saved, so collecting a heart in chapter 1 B gives a
        // total of 2 and one heart each for B and C.
        Side(10, AreaMode.CSide).HeartGem = true;
        var (client, _) = await Connect();
        Play(1, AreaMode.BSide);

        new HeartGem().Collect(new Player());

        var sent = await Receive(client);
        Assert.Equal(2, (int)sent["TotalHearts"]!);
        Assert.Equal(0, (int)sent["AHearts"]!);
        Assert.Equal(1, (int)sent["BHearts"]!);
        Assert.Equal(1, (int)sent["CHearts"]!);
    }

    [Fact]
    public async Task ChapterSelectRefreshesTotalsAndKeepsTheLastChapter()
    {
        var (client, _) = await Connect();
        Play(1, AreaMode.CSide).Begin();
        await Receive(client);
        Engine.Scene = new Scene();
        SaveData.Instance!.TotalDeaths = 9;

        // The enumerator is stepped to its end, and the Inner enumerator of any yielded
        // SwapImmediately is run through as well, so all of Enter finishes before the receive.
        var enter = new OuiChapterSelect().Enter(new Oui());
        while (enter.MoveNext())
            if (enter.Current is SwapImmediately swap) while (swap.Inner.MoveNext()) { }

        // Totals are read again (deaths 9), while the chapter fields keep the last level begun,
        // Forsaken City C, even though the scene is no longer a Level.
        var sent = await Receive(client);
        Assert.Equal(9, (int)sent["TotalDeaths"]!);
        Assert.Equal("C", (string?)sent["ChapterSide"]);
        Assert.Equal("Forsaken City", (string?)sent["ChapterName"]);
    }

    [Fact]
    public async Task SaveInLevelSendsAndOutsideSendsNothing()
    {
        var (client, _) = await Connect();
        Play(1);
        SaveData.Instance!.TotalDeaths = 4;

        // Inside a level, BeforeSave sends the totals with the new death count.
        SaveData.Instance.BeforeSave();
        Assert.Equal(4, (int)(await Receive(client))["TotalDeaths"]!);

        Engine.Scene = new Scene();
        SaveData.Instance.BeforeSave();
        await Assert.ThrowsAsync<TimeoutException>(() => Receive(client, TimeSpan.FromMilliseconds(500)));
    }

    [Fact]
    public async Task FarewellMoonBerryAndWingedGoldenNeedTheirOwnSideAndEntity()
    {
        // Farewell needs chapter 10 A completed, not B. The moon berry needs ID 4, not the plain
        // ID 5. The winged golden needs ID 3 in end, not the golden ID 2, so all three start
        // false.
        Side(10, AreaMode.BSide).Completed = true;
        Side(10).Strawberries.Add(new("j-19", 5));
        Side(1).Strawberries.Add(new("a-00", 2));
        var (client, _) = await Connect();

        Play(10).Begin();
        var sent = await Receive(client);
        Assert.False((bool)sent["Farewell"]!);
        Assert.False((bool)sent["MoonBerry"]!);
        Assert.False((bool)sent["WingedGoldBerry"]!);

        // Adding exactly these records turns all three flags true on the next Begin.
        Side(10).Completed = true;
        Side(10).Strawberries.Add(new("j-19", 4));
        Side(1).Strawberries.Add(new("end", 3));
        Play(10).Begin();
        sent = await Receive(client);
        Assert.True((bool)sent["Farewell"]!);
        Assert.True((bool)sent["MoonBerry"]!);
        Assert.True((bool)sent["WingedGoldBerry"]!);
    }

    [Fact]
    public async Task ClosedClientIsDroppedWhileAnotherStillReceives()
    {
        var (first, _) = await Connect();
        var (second, _) = await Connect();
        // The first client gets one more message after the second connects, and it is consumed
        // here.
        await Receive(first);

        // The close is bounded to 5 s so a stuck handshake fails the test instead of hanging it.
        await first.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));
        Play(1, AreaMode.BSide).Begin();

        // The broadcast that follows the close must skip the closed client and still reach the
        // open one.
        Assert.Equal(WebSocketState.Closed, first.State);
        Assert.Equal("B", (string?)(await Receive(second))["ChapterSide"]);
    }

    [Fact]
    public async Task UnloadRemovesTheHooksAndStopsTheServer()
    {
        Play(1).Begin();

        module.Unload();

        // After Unload nothing listens on the port, so connecting fails.
        await Assert.ThrowsAnyAsync<WebSocketException>(() => new ClientWebSocket().ConnectAsync(Server, CancellationToken.None));
        // The Begin hook is gone, so this C side level is never seen, and the restarted server
        // still reports the A side from before.
        Play(1, AreaMode.CSide).Begin();
        StatsServer.Start();
        var (_, snapshot) = await Connect();
        Assert.Equal("A", (string?)snapshot["ChapterSide"]);
    }

    /// <summary>
    /// Every client is kept in clients so that Dispose frees it, even when a test fails.
    /// </summary>
    private async Task<(ClientWebSocket, JsonNode)> Connect()
    {
        var client = new ClientWebSocket();
        clients.Add(client);
        await client.ConnectAsync(Server, CancellationToken.None);
        return (client, await Receive(client));
    }

    /// <summary>
    /// Frames are gathered until EndOfMessage, so a message larger than the 4096-byte buffer is
    /// joined before parsing. Each frame wait defaults to 5 s and throws TimeoutException once it
    /// runs out.
    /// </summary>
    private static async Task<JsonNode> Receive(WebSocket client, TimeSpan? timeout = null)
    {
        var buffer = new byte[4096];
        var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await client.ReceiveAsync(buffer, CancellationToken.None).WaitAsync(timeout ?? TimeSpan.FromSeconds(5));
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return JsonNode.Parse(message.ToArray())!;
    }

    /// <summary>
    /// Only sets the scene and does not call Begin, so only hooks that check the current scene
    /// notice the level.
    /// </summary>
    private static Level Play(int area, AreaMode side = AreaMode.Normal)
    {
        var level = new Level { Session = new Session(new AreaKey(area, side)) };
        Engine.Scene = level;
        return level;
    }

    /// <summary>
    /// Finds the saved chapter by ID and indexes Modes by side: A is 0, B is 1, C is 2.
    /// </summary>
    private static AreaModeStats Side(int area, AreaMode side = AreaMode.Normal) =>
        SaveData.Instance!.Areas_Safe.Find(stats => stats.ID_Safe == area)!.Modes[(int)side]!;

    /// <summary>
    /// For chapter 1 the SID becomes Celeste/1-ForsakenCity, and the B and C modes are left null.
    /// </summary>
    private static AreaData Area(int id, string name, params LevelData[] aSide) => new()
    {
        ID = id,
        SID = $"Celeste/{id}-{name}",
        Name = name,
        Mode = [new ModeProperties { MapData = new MapData { Levels = [.. aSide] } }, null, null],
    };

    /// <summary>
    /// Each entity's Level points back to its room, so a room name can be reached from an entity.
    /// </summary>
    private static LevelData Room(string name, params EntityData[] entities)
    {
        var room = new LevelData { Name = name, Entities = [.. entities] };
        foreach (var entity in entities) entity.Level = room;
        return room;
    }

    /// <summary>
    /// The moon value is always stored, false unless asked for.
    /// </summary>
    private static EntityData Entity(string name, int id, bool moon = false) =>
        new() { Name = name, ID = id, Values = { ["moon"] = moon } };

    private static AreaStats Saved(int id) => new() { ID_Safe = id, Modes = [new(), new(), new()] };
}
