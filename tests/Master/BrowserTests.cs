/*
 * Tests the server browser and the spectator rooms list against rooms registered on an in-process
 * master. Each test puts a lobby client in place, registers room processes, builds the UI inside
 * EngineHost.Build with private fields injected via Set, and advances simulated time. It then
 * reads the texts of the views created under the list container. Joins are checked through the
 * interactor's GameInfo name and PlayerPrefabType, which tells a player join from a spectator
 * join.
 */
using System.Collections.Generic;
using System.Linq;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xsolla.Core;
using Xunit;

// The server browser pages through public games and joins one; the spectator list shows games with players and their ping.
public class BrowserTests : EngineTest
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the Xsolla backend is reset before each one.
    /// </summary>
    public BrowserTests() => XsollaBackend.Reset();

    private static TMP_Text Text(string name, Transform parent)
    {
        var text = new GameObject(name).AddComponent<TextMeshProUGUI>();
        text.transform.SetParent(parent);
        return text;
    }

    /// <summary>
    /// Registers one room process per tuple with that many players. Ports count up from 8400 by
    /// index, so three rooms take 8400, 8401 and 8402.
    /// </summary>
    private static void Rooms(params (string Name, int Players)[] rooms)
    {
        for (int i = 0; i < rooms.Length; i++) new RoomProcess(MasterWorld.Room(rooms[i].Name, GameMode.Modes.CTF, port: 8400 + i), rooms[i].Players);
    }

    [Fact]
    public void BrowserListsPublicGamesInPagesAndJoinsTheChosenOne()
    {
        var client = LobbyClient.InLobby(out var world, MasterWorld.Mode(GameMode.Modes.CTF));
        Rooms(("A", 1), ("B", 2), ("C", 0));
        Xsolla.Demo.UserAttributes.Instance.AddNewAttribute("Matches", "20", out _, false); // not a newbie: all public games
        // A non-public room, which the listing below must leave out.
        new RoomProcess(MasterWorld.Room("Private", GameMode.Modes.CTF, isPublic: false, port: 8499));
        Transform container = null;
        EngineHost.Build(() =>
        {
            var template = EngineHost.CreatePrefab("ServerView");
            var view = template.AddComponent<ServerView>().Set("_mode", Text("Mode", template.transform))
                .Set("_name", Text("Name", template.transform)).Set("_players", Text("Players", template.transform));
            var go = new GameObject("ServersBrowser");
            container = new GameObject("Content").transform;
            container.SetParent(go.transform);
            go.AddComponent<ServersBrowser>().Set("_refreshAvailableDelay", 3f).Set("_refreshBtn", go.AddComponent<Button>())
                .Set("_container", container).Set("_serverViewTemplate", view).Set("_filters", client.Filters).Set("_allModes", client.Interactor.AllModesInfo)
                .Set("_serversPerRequest", 2).Set("_nextRequestDelay", 0.5f);
        });
        // With two servers per request, the three public rooms need two requests half a second
        // apart. Two seconds leaves time for both pages.
        EngineHost.Run(2);

        var views = container.GetComponentsInChildren<ServerView>().ToList();
        Assert.Equal(new[] { "A", "B", "C" }, views.Select(v => v.Get<TMP_Text>("_name").text));
        // Player counts read online/max, with a maximum of 10 per room.
        Assert.Equal(new[] { "1/10", "2/10", "0/10" }, views.Select(v => v.Get<TMP_Text>("_players").text));
        Assert.Equal("CTF", views[0].Get<TMP_Text>("_mode").text);

        // Joins room B. RunUntil waits up to two seconds for GameFound.
        views[1].Join();
        EngineHost.RunUntil(() => client.Interactor.GameFound, 2);
        Assert.Equal(("B", PlayerPrefabType.Player), (client.Interactor.GameInfo.Name, client.Interactor.PlayerPrefabType));
    }

    [Fact]
    public void SpectatorListShowsGamesWithPlayersWithPingAndJoinsAsSpectator()
    {
        var client = LobbyClient.InLobby(out _, MasterWorld.Mode(GameMode.Modes.CTF));
        Rooms(("Empty", 0), ("Busy", 3));
        RectTransform list = null;
        RoomsListView view = null;
        EngineHost.Build(() =>
        {
            var label = EngineHost.CreatePrefab("Label");
            Text("Text", label.transform);
            var button = EngineHost.CreatePrefab("Button");
            Text("Text", button.transform);
            var go = new GameObject("RoomsList");
            list = new GameObject("List").AddComponent<RectTransform>();
            view = go.AddComponent<RoomsListView>().Set("refreshDelay", 10f).Set("uiLablePrefab", label.AddComponent<UILable>())
                .Set("uiColLablePrefab", label.GetComponent<UILable>()).Set("uiButtonPrefab", button.AddComponent<UIButton>())
                .Set("listContainer", list).Set("statusInfoText", Text("Status", go.transform)).Set("targetLayer", "UI");
        });
        EngineHost.Step();

        Mst.Events.Invoke(MstEventKeys.showGamesListView);
        EngineHost.Run(0.5f);

        var texts = list.GetComponentsInChildren<UILable>().Select(l => l.Text).ToList();
        // Column headers come first, then one row for each room that has players. Empty has none,
        // so it gets no row.
        Assert.Equal(new[] { "Name", "Game Mode", "Ping", "Players", "#", "Busy", "CTF", "0 ms.", "3 / 10" }, texts);
        list.GetComponentInChildren<Button>().onClick.Invoke();
        // No step runs between the click and this check, so the spectator join has to be recorded
        // by the click handler itself.
        Assert.Equal(("Busy", PlayerPrefabType.Spectator), (client.Interactor.GameInfo?.Name, client.Interactor.PlayerPrefabType));
    }
}
