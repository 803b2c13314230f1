/*
 * Tests the master's version check on connecting peers, the lobby's version view and the port
 * choice of the connector helper. Every test sets the ValidateVersion argument, then builds a
 * client and a master with given versions and runs the engine long enough for the check to finish.
 * An outdated client is expected to lose its master connection, with its connector destroyed and
 * its view showing the version in red.
 */
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using TMPro;
using UnityEngine;
using Xsolla.Core;
using Xunit;

// The master checks each new peer's game version; outdated clients are told and disconnected.
public class VersionCheckTests : EngineTest
{
    public VersionCheckTests()
    {
        XsollaBackend.Reset();
        Mst.Args.Set(Mst.Args.Names.ValidateVersion, "");
    }

    [Fact]
    public void OutdatedClientIsToldDisconnectedAndShowsOutdated()
    {
        // The client reports version 99 to a master at version 100.
        var client = new LobbyClient(MasterWorld.AllModes(), version: "99");
        var world = new MasterWorld(version: "100");
        TMP_Text version = null;
        client.EnterLobby();
        // The peer id is read while still connected, so the test can later check that the master
        // dropped that peer.
        var peer = Mst.Connection.Peer.Id;
        EngineHost.Build(() =>
        {
            var go = new GameObject("Status");
            version = new GameObject("Version").AddComponent<TextMeshProUGUI>();
            version.text = "Version_";
            go.AddComponent<GameVersionView>().Set("_buildInfo", MasterWorld.BuildInfo("99")).Set("_view", version);
        });
        EngineHost.Run(3);

        Assert.False(client.Validator.UpToDate);
        Assert.False(Mst.Connection.IsConnected);
        Assert.Null(world.Server.GetPeer(peer));
        // This uses == null rather than Assert.Null because Unity's overloaded equality reports a
        // destroyed object as null.
        Assert.True(client.Connector == null);
        // The view appends the build version to "Version" and marks it Outdated in red.
        Assert.Equal("Version99 - <color=#FF0000>Outdated</color>!", version.text);
    }

    // Spawners always pass; others pass with the master's version, or the VersionOverride argument.
    [Theory]
    [InlineData("100", null, true)]
    [InlineData("99", "99", true)]
    [InlineData("99", null, false)]
    public void VersionMustEqualTheMastersOrItsOverrideWhileSpawnersAlwaysPass(string clientVersion, string overrideVersion, bool upToDate)
    {
        // The override argument is set before the client or master is built.
        if (overrideVersion != null) Mst.Args.Set(Mst.Args.Names.VersionOverride, overrideVersion);
        var client = new LobbyClient(MasterWorld.AllModes(), version: clientVersion);
        var world = new MasterWorld(version: "100");
        // The spawner reports version "1", which matches neither the master nor the override, yet
        // it still passes.
        var spawner = world.AddSpawner(_ => { }, version: "1");
        client.EnterLobby();
        EngineHost.Run(3);

        Assert.Equal(upToDate, client.Validator.UpToDate);
        Assert.Equal(upToDate, Mst.Connection.IsConnected);
        Assert.True(spawner.GetComponent<GameVersionValidator>().UpToDate);
        Assert.True(spawner.GetComponent<ClientToMasterConnector>().Connection.IsConnected);
    }

    // The client's connector takes the dev or the release master port from the build info.
    [Theory]
    [InlineData(true, 5421)]
    [InlineData(false, 5420)]
    public void ConnectorHelperPicksThePortOfTheBuild(bool development, int port)
    {
        var info = MasterWorld.BuildInfo("100");
        info.DevelopmentBuild = development;
        ClientToMasterConnector connector = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("MasterConnection");
            connector = go.AddComponent<ClientToMasterConnector>().Set("connectOnStart", false);
            go.AddComponent<MasterConnectorHelper>().Set("_setupPortActive", true).Set("_connector", connector)
                .Set("_releasePort", 5420).Set("_devPort", 5421).Set("_buildInfo", info);
        });
        // The port is checked right after Build without running the engine: 5421 for a development
        // build and 5420 for a release.
        Assert.Equal(port, connector.ServerPort);
    }
}
