/*
 * Tests for the ModeLevelLoaded state of an ELM match. Two players join and are sent to the mode
 * level. Each then reports loading through MatchServer.Loaded while EngineHost.Run advances
 * simulated seconds. The first test checks that no player is set up until all have loaded, and
 * what each holds once FirstPreparation begins. The second checks that a player still not loaded
 * after ten seconds is kicked and the match goes on without it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MatchFlow
{
    // The mode level is loaded: wait for every client, kick slow loaders, set up the teams.
    public class ModeLevelLoadedTests : EngineTest
    {
        [Fact]
        public void WaitsForEveryPlayerThenPlacesFreezesAndEquipsTheTeams()
        {
            var gs = MatchServer.Elm().Boot();
            var a = gs.Join();
            var b = gs.Join();
            gs.ToModeLevel(a);
            Assert.NotEqual(a.TeamName, b.TeamName);
            Assert.True(a.InTeam && b.InTeam);

            // Only a has loaded. Five seconds later the state has not moved on and a has no marker
            // yet, so setup waits for every player.
            MatchServer.Loaded(a);
            EngineHost.Run(5f);
            Assert.IsType<ModeLevelLoaded>(gs.Mode.State);
            Assert.Null(a.Marker);

            MatchServer.Loaded(b);
            EngineHost.Run(2.5f);
            // 2.5 s after b loads, b is frozen. The loop below shows that players are unfrozen
            // once FirstPreparation is reached.
            Assert.True(b.freeze);
            Assert.True(gs.RunUntilState<FirstPreparation>(3f));
            foreach (var p in new[] { a, b })
            {
                var team = p.TeamName == TeamName.Red ? gs.TeamA : gs.TeamB;
                Assert.Equal(team.StartArea.StartPoints[0].transform.position, p.Network.TargetStartPos);
                Assert.Equal(p.OwnerClientId, p.Marker.OwnerClientId);
                Assert.False(p.freeze);
            }
            EngineHost.Run(2f);
            // Two seconds into FirstPreparation, b owns three paintball pods.
            Assert.Equal(3, Object.FindObjectsOfType<Paintball_Pod>().Count(pod => pod.OwnerClientId == b.OwnerClientId));
            Assert.False(gs.Options.CustomOptions.AsBool("inTransition"));
        }

        [Fact]
        public void APlayerWhoHasNotLoadedInTenSecondsIsKicked()
        {
            var gs = MatchServer.Elm().Boot();
            var a = gs.Join();
            var b = gs.Join();
            var kicked = new List<NetworkPlayer>();
            gs.Csi.PlayerKicked += kicked.Add;
            gs.ToModeLevel(a);
            MatchServer.Loaded(a);

            // At 9.5 s b has not been kicked. One more second passes the ten-second limit.
            EngineHost.Run(9.5f);
            Assert.Empty(kicked);
            Assert.IsType<ModeLevelLoaded>(gs.Mode.State);

            EngineHost.Run(1f);
            Assert.Equal(new[] { b.Network }, kicked);
            Assert.True(gs.RunUntilState<FirstPreparation>(6f));
        }
    }
}
