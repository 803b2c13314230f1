/*
 * Tests how a player leaves a match and how the game they left is then excluded from matchmaking.
 * InMatch wires the client's persistent object with ModeExit and with an EventsReceiver that
 * forwards QuitHappened to both the interactor and the exclude list. It also adds a Netcode
 * NetworkManager. Play then connects to a game at the given address, loads the Match scene and
 * starts hosting. Each test triggers an exit through ModeExit, a QuitPoint trigger or the
 * PingValidator. It then checks the quit count, that the network stopped listening, the active
 * scene and the exclude list.
 */
using System.Collections.Generic;
using System.Linq;
using MasterServerToolkit.MasterServer;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Xsolla.Core;
using Xunit;

// A player leaves a match (mode exit, forced exit on high ping); the quit game is excluded from matchmaking for a while.
public class LeavingTests : EngineTest
{
    public LeavingTests() => XsollaBackend.Reset();

    /// <summary>
    /// Shared by InMatch, Play and the tests. xUnit builds a new instance for each test, so these
    /// fields never carry over between tests.
    /// </summary>
    private GameEvent _quit;
    private NetworkManager _net;
    private LobbyClient _client;

    // The client in a match: its persistent objects with ModeExit, the quit event handed to the interactor and
    // GamesToExclude (as the boot scene wires it), and NGO running.
    private void InMatch(string address)
    {
        _client = new LobbyClient(MasterWorld.AllModes());
        _quit = MasterWorld.SO<GameEvent>("QuitHappened");
        // Both scenes are registered empty so LoadScene can switch to them by name.
        EngineHost.RegisterScene("Match", () => { });
        EngineHost.RegisterScene("Network", () => { });
        EngineHost.Build(() =>
        {
            _client.Go.AddComponent<ModeExit>().Set("_quitEvent", _quit).Set("_startScene", MasterWorld.Lobby);
            var onQuit = new UnityEvent();
            onQuit.AddListener(_client.Interactor.OnQuitHappened);
            onQuit.AddListener(_client.Exclude.OnQuitHappened);
            _client.Go.AddComponent<EventsReceiver>().Set("_eventsToListen", new List<GameEvent> { _quit })
                .UnityEvents.Add(new EventsReceiver.UnityGameEvent { Name = _quit.name, Event = onQuit });
            var go = new GameObject("NetworkManager");
            _net = go.AddComponent<NetworkManager>();
            go.AddComponent<UnityTransport>().SetConnectionData(address, 7777);
        });
        // One step lets the built components start before Play connects and loads the match.
        EngineHost.Step();
        Play(address);
    }

    private void Play(string address)
    {
        // The game address uses port 7777, the same port the transport is given, so the exclude
        // list records host:7777.
        _client.Interactor.ConnectTo(new GameInfoPacket { Id = 1, Address = address + ":7777", Name = "Game" }, PlayerPrefabType.Player);
        SceneManager.LoadScene("Match");
        _net.StartHost();
    }

    [Fact]
    public void ExitRaisesQuitShutsTheNetworkDownLoadsTheStartSceneAndExcludesTheGame()
    {
        InMatch("127.0.0.5");
        var quits = 0;
        _quit.EventHappened += _ => quits++;

        ModeExit.Exit();
        EngineHost.Run(1);

        Assert.Equal((1, false, MasterWorld.Lobby, false), (quits, _net.IsListening, SceneManager.GetActiveScene().name, _client.Interactor.GameFound));
        // The exclude list renders its addresses joined by semicolons.
        Assert.Equal("127.0.0.5:7777", _client.Exclude.Addresses());
    }

    // The quit point in the match: the local player's root collider staying in it past the wait exits the match (the
    // client's own process); leaving it restarts the wait, and another player's collider counts nothing.
    [Fact]
    public void StayingInTheQuitPointExitsTheMatch()
    {
        InMatch("127.0.0.5");
        var quits = 0;
        _quit.EventHappened += _ => quits++;
        // Two remote clients are connected to the host so each player object gets its own owner
        // id.
        var id = _net.GetComponent<UnityTransport>().ConnectRemoteClient();
        var otherId = _net.GetComponent<UnityTransport>().ConnectRemoteClient();
        Player me = null, other = null;
        QuitPoint point = null;
        EngineHost.Build(() =>
        {
            me = EquipmentScene.Player(new GameObject("Me"));
            other = EquipmentScene.Player(new GameObject("Other"));
            foreach (var p in new[] { me, other })
                p.Data.blink.Set("_masterSound", new UnityEngine.Audio.AudioMixer());
            var go = new GameObject("QuitPoint");
            go.AddComponent<BoxCollider>().isTrigger = true;
            point = go.AddComponent<QuitPoint>().Set("_waitTime", 1f);
        });
        me.GetComponent<NetworkObject>().SpawnAsPlayerObject(id);
        other.GetComponent<NetworkObject>().SpawnAsPlayerObject(otherId);
        Collider mine = me.Data.rootCollider.GetComponent<Collider>(), others = other.Data.rootCollider.GetComponent<Collider>();
        // Sends OnTriggerStay once per 0.02 s step for the given time, as the physics loop would
        // while a collider stays inside.
        void Stay(Collider c, float seconds) { for (var t = 0f; t < seconds; t += 0.02f) { EngineHost.Step(); point.gameObject.SendMessage("OnTriggerStay", c); } }

        // Runs as the process of client id, so only me is the local player and the other player's
        // two seconds must not count.
        _net.ActAsClientProcess(id, () =>
        {
            Stay(others, 2);
            Stay(mine, 0.8f);
            point.gameObject.SendMessage("OnTriggerExit", mine);
            // The exit restarted the wait, so 0.8 s after it is still under the 1 s wait, although
            // 1.6 s were spent inside in total.
            Stay(mine, 0.8f);
            Assert.Equal(0, quits);
            // Another 0.3 s brings the stay since the exit to 1.1 s, past the wait.
            Stay(mine, 0.3f);
            Assert.Equal(1, quits);
            EngineHost.Run(1);
        });
        Assert.Equal((1, false, MasterWorld.Lobby), (quits, _net.IsListening, SceneManager.GetActiveScene().name));
    }

    // At most the set amount (oldest dropped), for the set minutes; a quit from the network scene adds nothing.
    [Fact]
    public void ExcludedGamesAreCappedOldestFirstAndExpire()
    {
        InMatch("127.0.0.5");
        ModeExit.Exit();
        EngineHost.Run(1);
        // Time passes before each further game, so the entries have different ages.
        foreach (var address in new[] { "127.0.0.6", "127.0.0.7", "127.0.0.8" })
        {
            EngineHost.Run(60, 0.5f);
            Play(address);
            ModeExit.Exit();
            EngineHost.Run(1);
        }
        // Four games were quit but only the last three remain, so the first game, the oldest, was
        // dropped by the cap.
        Assert.Equal("127.0.0.6:7777;127.0.0.7:7777;127.0.0.8:7777", _client.Exclude.Addresses());

        Play("127.0.0.9");
        SceneManager.LoadScene("Network");
        // ForceExit while the Network scene is active adds no entry.
        ModeExit.ForceExit();
        EngineHost.Run(1);
        Assert.Equal("127.0.0.6:7777;127.0.0.7:7777;127.0.0.8:7777", _client.Exclude.Addresses());

        EngineHost.Run(180, 0.5f); // the first one added 5 minutes ago expires
        Assert.Equal("127.0.0.7:7777;127.0.0.8:7777", _client.Exclude.Addresses());
        // After more time the remaining entries expire too, leaving an empty string.
        EngineHost.Run(150, 0.5f);
        Assert.Equal("", _client.Exclude.Addresses());
    }

    // The averaged ping at or over the kick threshold force-exits the match and tells the player; the hit ping is published
    // and warned about.
    [Theory]
    [InlineData(300, true)]
    [InlineData(250, true)]
    [InlineData(100, false)]
    public void HighPingForcesTheExit(int ping, bool kicked)
    {
        InMatch("127.0.0.5");
        // Sets the measured ping for the match host before the validator is built.
        Ping.Times["127.0.0.5"] = ping;
        var hitPings = new List<float>();
        GameObject warning = null;
        TMPro.TMP_Text label = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("PingValidator");
            // The _ in the kick message is replaced by the 250 ms threshold, as the expected
            // notice shows.
            var validator = go.AddComponent<PingValidator>().Set("_data", go.AddComponent<PlayerData>().Set("_pingKickMsg", "Your ping is over _ ms"))
                .Set("_sampleDurationS", 1f).Set("_hitSampleDurationS", 0.5f).Set("_kickThresholdMS", 250);
            validator.HitPingChanged += hitPings.Add;
            var follow = new GameObject("Follow").AddComponent<Smooth_Follow>();
            follow.to = new GameObject("Show").transform;
            warning = new GameObject("Warning");
            label = new GameObject("PingLabel").AddComponent<TMPro.TextMeshProUGUI>();
            label.gameObject.AddComponent<PingCalculator>().Set("_label", label).Set("_updateDelay", 0.5f);
            new GameObject("PingWarning").AddComponent<PingWarningView>().Set("_follow", follow).Set("_hidePoint", new GameObject("Hide").transform)
                .Set("_visuals", warning).Set("_pingValidator", validator);
        });
        EngineHost.Run(2);

        // 300 and 250 are at or over the 250 ms threshold and get kicked; 100 is under it and does
        // not.
        Assert.Equal(kicked, !_net.IsListening);
        Assert.Equal(kicked ? MasterWorld.Lobby : "Match", SceneManager.GetActiveScene().name);
        Assert.Equal((float)ping, hitPings[0]);
        Assert.Equal(ping >= 240, warning.activeSelf); // the warning view shows from 240 ms
        Assert.Equal($"Ping: {ping}", label.text);
        // Reads the notifier's private notifications queue directly to see what the player was
        // told.
        var notices = PlayerNotifier.Instance.Get<Queue<MasterServerToolkit.Networking.IIncomingMessage>>("_notifications").Select(m => m.AsString());
        Assert.Equal(kicked ? new[] { "Your ping is over 250 ms" } : new string[0], notices);
    }
}
