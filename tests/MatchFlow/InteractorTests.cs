/*
 * Drives match flow through a MatchServer helper and checks what the ClientServerInteractor
 * relays. Tests subscribe to the interactor's change events before players join, then play through
 * states with joins, team changers, level loads and kills. Afterwards they request an init
 * snapshot and compare its values with what was relayed. One test sets up a client without a
 * signed-in user before it asks the server to spawn its player, another builds a KillConfirmed
 * match from explicit state types, and the last maps state names to game events for
 * ClientGameStateSync.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

namespace MatchFlow
{
    // The ClientServerInteractor relays the game state to the clients; ClientGameStateSync raises the mode's events per state.
    public class InteractorTests : EngineTest
    {
        [Fact]
        public void TheInteractorRelaysTheMatchAndGivesAJoiningClientASnapshot()
        {
            var gs = MatchServer.Elm().Boot();
            var csi = gs.Csi;
            var states = new List<string>();
            var teamPlayers = new Dictionary<TeamName, int>();
            var points = new Dictionary<TeamName, int>();
            var connected = new List<int>();
            int round = 0;
            // Each state's type name is recorded once, in the order first seen, so repeated state
            // changes do not disturb the expected sequence.
            csi.ModeStateChanged += s => { if (!states.Contains(s.GetType().Name)) states.Add(s.GetType().Name); };
            csi.TeamPlayersChanged += (t, n) => teamPlayers[t] = n;
            csi.WinningPointsChanged += (t, n) => points[t] = n;
            csi.ConnectedPlayersChanged += connected.Add;
            csi.ModeRoundChanged += r => round = r;
            var a = gs.Join();
            var b = gs.Join();
            Assert.Equal(2, csi.ConnectedPlayers);
            Assert.Contains(2, connected);

            // Player a enters the red team changer; the mode level is then loaded for both players
            // and the test waits up to 15 s for InRoundELM.
            MatchServer.Enter(gs.RedChanger, a);
            Assert.Equal(1, teamPlayers[TeamName.Red]);
            gs.ToModeLevel(a);
            MatchServer.Loaded(a);
            MatchServer.Loaded(b);
            Assert.True(gs.RunUntilState<InRoundELM>(15f));
            // The kill ends the round: within 2.1 s the match reaches Preparation, and within 6 s
            // the round counter reaches 1, with one point to Red.
            MatchServer.Kill(b, a);
            Assert.True(gs.RunUntilState<Preparation>(2.1f));
            Assert.True(EngineHost.RunUntil(() => round == 1, 6f));

            Assert.Equal(new[] { "CommonRoomFull", "ModeLevelLoaded", "FirstPreparation", "InRoundELM", "EndOfRoundELM", "Preparation" }, states);
            Assert.Equal(1, points[TeamName.Red]);
            Assert.Equal(1, teamPlayers[TeamName.Blue]);

            // The snapshot request raises InitHappened straight away, and the interactor's fields
            // then hold Red 1, Blue 0, round 1 and the ELM mode.
            bool init = false;
            csi.InitHappened += () => init = true;
            csi.RequestInitServerRpc();
            Assert.True(init);
            Assert.Equal((1, 0, 1, GameMode.Modes.ELM), (csi.TeamAPoints, csi.TeamBPoints, csi.Round, csi.Mode));
        }

        // A client with no signed-in user (no Auth) still sets up its own player: the owner's side runs through.
        [Fact]
        public void AClientWithoutAuthSetsUpItsOwnPlayer()
        {
            var gs = MatchServer.Elm();
            // The player template sits in the interactor template's private fields; the Killstreak
            // and the two events are added to it before boot so the spawned player carries them.
            var prefab = gs.Info.Template.Get<ClientServerInteractor>("_clientServerInteractorTemplate").Get<GameObject>("_playerTemplate");
            var data = prefab.GetComponent<PlayerData>();
            data.Killstreak = prefab.AddComponent<Killstreak>().Set("_data", data);
            data.RoomAdminChanged = MatchServer.Event("RoomAdminChanged");
            data.PlayerConnected = MatchServer.Event("PlayerConnected");
            bool connected = false;
            data.PlayerConnected.EventHappened += _ => connected = true;
            gs.Boot();
            var net = Unity.Netcode.NetworkManager.Singleton;
            var id = gs.Transport.ConnectRemoteClient();
            // Client-only components, including an MstUserID joined to the client master
            // interactor, are built as that client's process before it asks to spawn.
            net.ActAsClientProcess(id, () => EngineHost.Build(() =>
            {
                var client = new GameObject("Client");
                client.AddComponent<Violations>();
                client.AddComponent<Skins>().Set("_allSkins", ScriptableObject.CreateInstance<AllSkins>());
                client.AddComponent<PlayerLayout>();
                ClientMasterInteractor.Instance.Set("_mstUserId", client.AddComponent<MstUserID>()
                    .Set("_masterConnector", ClientMasterInteractor.Instance.Connector).Set("_mstUserIdChanged", MatchServer.Event("MstUserIdChanged")));
            }));

            net.ActAsClient(id, () => gs.Csi.RequestSpawnServerRpc(id, PlayerPrefabType.Player));

            // PlayerConnected firing shows the owner's setup ran through without a user.
            Assert.True(connected);
        }

        [Fact]
        public void HoldTimesTagsAndTheWaitingTimeAreRelayedAndInTheSnapshot()
        {
            // The state types for a KillConfirmed match are registered explicitly.
            var gs = new MatchServer(typeof(GameModeKillConfirmed), GameMode.Modes.KillConfirmed, typeof(WaitingForPlayers), typeof(CommonRoomFull),
                typeof(ModeLevelLoaded), typeof(FirstPreparation), typeof(InRound), typeof(EndOfRoundKillConfirmed), typeof(Preparation), typeof(EndOfGame));
            gs.Boot();
            var csi = gs.Csi;
            var waiting = new List<float>();
            // Every relayed waiting time is collected; after two joins and one second the latest
            // is expected near 29.
            csi.CommonRoomWaitingTimeChanged += waiting.Add;
            gs.Join();
            gs.Join();
            EngineHost.Run(1f);
            Assert.InRange(waiting[waiting.Count - 1], 28.9f, 29.1f);

            gs.ToModeLevel(gs.Join());
            // Two tag claims by team B and a red hold time of 4.5 are relayed at once, and the
            // snapshot then reports tags 0 and 2 with 50 tags to win.
            gs.TeamB.OnTagClaimed();
            gs.TeamB.OnTagClaimed();
            gs.TeamA.OnTeamHoldTimeChanged(TeamName.Red, 4.5f);

            Assert.Equal(2, csi.TeamBTags);
            Assert.Equal(4.5f, csi.TeamAHoldTime);
            csi.RequestInitServerRpc();
            Assert.Equal((0, 2, 50), (csi.TeamATags, csi.TeamBTags, csi.TagsToWinKC));
        }

        [Fact]
        public void ClientGameStateSyncRaisesTheModesEventsForEachState()
        {
            var gs = MatchServer.Elm();
            var shootingOn = MatchServer.Event("ShootingOn");
            var shootingOff = MatchServer.Event("ShootingOff");
            var events = ScriptableObject.CreateInstance<ModeEvents>();
            // ShootingOn is mapped to InRoundELM and ShootingOff to EndOfRoundELM, keyed by the
            // state's type name.
            events.StatesEvents.Add(new StateEvents { TypeName = "InRoundELM", Events = new List<GameEvent> { shootingOn } });
            events.StatesEvents.Add(new StateEvents { TypeName = "EndOfRoundELM", Events = new List<GameEvent> { shootingOff } });
            gs.Info.Set("_events", events);
            var allModes = ScriptableObject.CreateInstance<AllGameModes>().Set("_gameModes", new List<GameModeInfo> { gs.Info });
            var raised = new List<string>();
            // MapBuilt builds the client sync once the map exists. The sync is initialised when
            // the interactor becomes available, and each event is listened for and recorded by
            // name.
            gs.MapBuilt = () =>
            {
                var client = new GameObject("ClientGameStateSync");
                var sync = client.AddComponent<ClientGameStateSync>().Set("_allModes", allModes).Set("_startAreaA", gs.AreaA).Set("_startAreaB", gs.AreaB);
                MatchServer.Receiver(client, gs.InteractorAvailable, sync, nameof(ClientGameStateSync.Init));
                var receiver = client.GetComponent<EventsReceiver>();
                foreach (var e in new[] { shootingOn, shootingOff })
                {
                    receiver.Get<List<GameEvent>>("_eventsToListen").Add(e);
                    var unityEvent = new UnityEvent();
                    unityEvent.AddListener(() => raised.Add(e.name));
                    receiver.UnityEvents.Add(new EventsReceiver.UnityGameEvent { Name = e.name, Event = unityEvent });
                }
            };

            var p = gs.StartMatch();
            Assert.Contains("ShootingOn", raised);
            Assert.DoesNotContain("ShootingOff", raised);
            // The kill ends the round, so ShootingOff must be the last event raised.
            MatchServer.Kill(p[1], p[0]);
            Assert.Equal("ShootingOff", raised[raised.Count - 1]);
        }
    }
}
