/*
 * Tests the client's connection to the in-process master. It covers the Autoconnector picking the
 * enabled region with the lowest ping and retrying while no master answers, the RegionSwitcher
 * cycling regions and accepting a typed IP, the focus handler, and the status and info views. Each
 * region is a ScriptableObject whose IP maps to a ping in Ping.Times. A master exists only once
 * new MasterWorld() runs, so creating it late gives a master that comes up after failed attempts.
 * Assertions read the connector's ServerIp and the interactor's IsConnected after simulated time
 * is stepped.
 */
using System.Collections.Generic;
using System.Linq;
using MasterServerToolkit.MasterServer;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xsolla.Core;
using Xunit;

// The client connects to the master: best region by ping, retry, region switcher and community IP, focus.
public class ConnectionTests : EngineTest
{
    public ConnectionTests() => XsollaBackend.Reset();

    /// <summary>
    /// Creates a region asset and records its ping under its IP in the shared Ping.Times table, so
    /// that region measures at the given value.
    /// </summary>
    private static RegionInfo Region(string name, string ip, int ping)
    {
        var region = MasterWorld.SO<RegionInfo>(name);
        region.Name = name;
        region.Ip = ip;
        Ping.Times[ip] = ping;
        return region;
    }

    /// <summary>
    /// Builds an Autoconnector with one toggle per region, all switched on, pairing toggle i with
    /// region i. The text view and the toggles are handed out through out parameters because they
    /// are only assigned once the Build callback has run.
    /// </summary>
    private static Autoconnector Autoconnector(LobbyClient client, out TMP_Text view, out List<Toggle> toggles, params RegionInfo[] regions)
    {
        Autoconnector auto = null;
        TMP_Text text = null;
        var list = new List<Toggle>();
        EngineHost.Build(() =>
        {
            var go = new GameObject("Regions");
            text = new GameObject("Region").AddComponent<TextMeshProUGUI>();
            foreach (var r in regions)
            {
                var toggle = new GameObject(r.Name).AddComponent<Toggle>();
                toggle.isOn = true;
                list.Add(toggle);
            }
            auto = go.AddComponent<Autoconnector>().Set("_xri", MasterWorld.SO<InputActionAsset>()).Set("_connector", client.Connector)
                .Set("_regionView", text).Set("_searchTime", 3f)
                .Set("_regions", regions.Select((r, i) => new Autoconnector.RegionToggle { Toggle = list[i], Region = r }).ToList());
        });
        view = text;
        toggles = list;
        return auto;
    }

    [Fact]
    public void AutoconnectorConnectsToTheEnabledRegionWithTheLowestPing()
    {
        var client = new LobbyClient(MasterWorld.AllModes());
        new MasterWorld();
        Autoconnector(client, out var view, out var toggles,
            Region("Europe", "127.0.0.2", 80), Region("USA", "127.0.0.3", 20), Region("Asia", "127.0.0.4", 10));

        // With Asia off, USA at 20 ms beats Europe at 80 ms.
        toggles[2].isOn = false; // Asia off: the search runs again
        EngineHost.RunUntil(() => client.Interactor.IsConnected, 1);

        // The region view shows the chosen region's name.
        Assert.Equal((true, "127.0.0.3", "USA"), (client.Interactor.IsConnected, client.Connector.ServerIp, view.text));

        // At least one region stays enabled.
        toggles[0].isOn = false;
        toggles[1].isOn = false;
        // Switching off the last enabled toggle is undone, so USA's toggle reads on again.
        Assert.True(toggles[1].isOn);
    }

    [Fact]
    public void AFailedFirstConnectionTriesTheNextBestRegionAndKeepsRetrying()
    {
        var client = new LobbyClient(MasterWorld.AllModes());
        Autoconnector(client, out _, out _, Region("Europe", "127.0.0.2", 80), Region("USA", "127.0.0.3", 20));
        // Records each distinct ServerIp the connector moves to over twenty steps. No MasterWorld
        // exists yet, so every attempt fails.
        var tried = new List<string> { client.Connector.ServerIp };
        for (int i = 0; i < 20; i++)
        {
            EngineHost.Step();
            if (tried.LastOrDefault() != client.Connector.ServerIp) tried.Add(client.Connector.ServerIp);
        }
        // The lower-ping USA is tried first, then Europe after USA fails.
        Assert.Equal(new[] { "127.0.0.3", "127.0.0.2" }, tried.Take(2));

        new MasterWorld(); // the master comes up: a retry gets through
        EngineHost.RunUntil(() => client.Interactor.IsConnected, 2);
        Assert.True(client.Interactor.IsConnected);
    }

    [Fact]
    public void RegionSwitcherCyclesConnectsAndSavesTheRegionAndTakesACommunityIp()
    {
        var client = new LobbyClient(MasterWorld.AllModes());
        new MasterWorld();
        var regions = MasterWorld.SO<RegionsInfo>().Set("_regions", new List<RegionInfo> { Region("Europe", "127.0.0.2", 0), Region("USA", "127.0.0.3", 0) });
        RegionSwitcher switcher = null;
        TMP_InputField community = null;
        TMP_Text view = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("RegionSwitcher");
            view = new GameObject("Region").AddComponent<TextMeshProUGUI>();
            community = new GameObject("CommunityIp").AddComponent<TMP_InputField>();
            var dot = new GameObject("Dot").AddComponent<TextMeshProUGUI>();
            switcher = go.AddComponent<RegionSwitcher>().Set("_regions", regions).Set("_xri", MasterWorld.SO<InputActionAsset>())
                .Set("_regionView", view).Set("_statusView", go.AddComponent<StatusViewDot>().Set("_text", dot))
                .Set("_regionPointers", new List<TMP_Text> { new GameObject("P0").AddComponent<TextMeshProUGUI>(), new GameObject("P1").AddComponent<TextMeshProUGUI>() })
                .Set("_switchDelay", 1f).Set("_switchAnimDuration", 0.2f).Set("_switchScaleMultiplier", 1.2f)
                .Set("_switchCurve", AnimationCurve.Linear(0, 0, 1, 1)).Set("_communityIp", community);
        });
        // The switcher starts on Europe, the first region in the list. The 1.5 s run covers the
        // one-second switch delay.
        EngineHost.Run(1.5f);
        Assert.Equal(("127.0.0.2", true, "Europe"), (client.Connector.ServerIp, client.Interactor.IsConnected, view.text));

        switcher.OnActionTriggered();
        EngineHost.Step();
        // One step after switching, the old connection is already dropped.
        Assert.False(client.Interactor.IsConnected);
        EngineHost.Run(1.5f);
        Assert.Equal(("127.0.0.3", true, "USA"), (client.Connector.ServerIp, client.Interactor.IsConnected, view.text));
        // The chosen region name is saved under GeneralSettings.RegionName.
        Assert.True(DataSerializer.TryLoadValue(GeneralSettings.RegionName, out string saved) && saved == "USA");

        switcher.OnActionTriggered(); // wraps around
        EngineHost.Run(1.5f);
        Assert.Equal("127.0.0.2", client.Connector.ServerIp);

        // Submitting an IP in the community field connects to that address instead of a region's.
        community.onSubmit.Invoke("127.0.0.9");
        EngineHost.Run(1.5f);
        Assert.Equal(("127.0.0.9", true), (client.Connector.ServerIp, client.Interactor.IsConnected));
    }

    // Focus loss disconnects unless a search is running; focus gain reconnects.
    [Fact]
    public void FocusLossDisconnectsUnlessMatchmakingAndFocusGainReconnects()
    {
        var client = LobbyClient.InLobby(out _, MasterWorld.Mode(GameMode.Modes.CTF));
        GameObject handler = null;
        EngineHost.Build(() =>
        {
            new GameObject("NetworkManager").AddComponent<NetworkManager>();
            handler = new GameObject("Focus");
            handler.AddComponent<ConnectionFocusHandler>();
        });
        EngineHost.Step();

        // SendMessage calls the handler's OnApplicationFocus the way the engine does on a focus
        // change.
        handler.SendMessage("OnApplicationFocus", false);
        EngineHost.Step();
        Assert.False(client.Interactor.IsConnected);

        handler.SendMessage("OnApplicationFocus", true);
        EngineHost.RunUntil(() => client.Interactor.IsConnected, 1);
        Assert.True(client.Interactor.IsConnected);

        // Searching for a private room that no process registered keeps the search running. That
        // is the case in which losing focus must not disconnect.
        ClientMasterInteractor.FindGame(new RoomInfo("9999", client.Interactor.AllModesInfo.First(), false), true); // a private room nobody has
        EngineHost.Run(1);
        Assert.True(client.Interactor.SearchInProgress);
        handler.SendMessage("OnApplicationFocus", false);
        EngineHost.Step();
        Assert.True(client.Interactor.IsConnected);
    }

    // The status views follow the connection; a connection that fails every attempt shows the info text.
    [Fact]
    public void StatusViewsShowConnectedNotConnectedAndFailure()
    {
        var client = new LobbyClient(MasterWorld.AllModes());
        TMP_Text status = null, info = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("Status");
            status = new GameObject("Text").AddComponent<TextMeshProUGUI>();
            info = new GameObject("Info").AddComponent<TextMeshProUGUI>();
            go.AddComponent<ConnectionStatus>().Set("_statusViews", new List<StatusView> { go.AddComponent<StatusViewText>().Set("_text", status) });
            info.gameObject.AddComponent<InfoView>().Set("_text", info).Set("_infoOnMasterConnectionFailed", "Master unreachable");
        });
        EngineHost.Step();
        Assert.Equal("Not Connected", status.text);

        client.Connector.StartConnection();
        // No master exists, so every attempt fails. Six seconds gives the attempts time to run out
        // and the info view time to show its failure text.
        EngineHost.Run(6);
        Assert.Equal("Master unreachable", info.text);

        // A master now exists, so a fresh StartConnection succeeds and the status view switches to
        // Connected.
        new MasterWorld();
        client.Connector.StartConnection();
        EngineHost.RunUntil(() => client.Interactor.IsConnected, 1);
        Assert.Equal("Connected", status.text);
    }
}
