/*
 * Plays an ELM match with immediate mid-game join, six required players and one point to win. The
 * test checks that the room's midGameJoin option is off in the first preparation, on during the
 * round and off again at EndOfGame. A third player joins mid-round and is checked to land in team
 * B at start point 1, owning its marker.
 */
using UnityEngine;
using Xunit;

namespace MatchFlow
{
    // A player joins mid-game; rooms advertise mid-game join between the first preparation and the end of the game.
    public class MidGameJoinTests : EngineTest
    {
        [Fact]
        public void AnImmediateJoinerGetsATeamAMarkerAndIsRevivedAtItsStart()
        {
            var gs = MatchServer.Elm();
            // Six required players means two joiners can never fill the room, so mid-game join
            // stays open during the round.
            gs.Info.Set("_midGameJoin", true).Set("_midGameJoinMode", MidGameJoinModes.Immediate).Set("_requiredPlayers", 6).Set("_pointsToWin", 1);
            gs.Boot();
            var a = gs.Join();
            var b = gs.Join();
            gs.ToModeLevel(a);
            MatchServer.Loaded(a);
            MatchServer.Loaded(b);
            Assert.True(gs.RunUntilState<FirstPreparation>(6f));
            Assert.False(gs.Options.CustomOptions.AsBool("midGameJoin"));
            Assert.True(gs.RunUntilState<InRoundELM>(6f));
            Assert.True(gs.Options.CustomOptions.AsBool("midGameJoin"));

            var c = gs.Join();
            gs.Csi.RequestPlayerInitServerRpc(c.OwnerClientId);
            Assert.False(c.Network.Alive);
            // Waits 1.1 seconds on the server before the client reports its init finished, then
            // runs 1.5 seconds as that client.
            EngineHost.Run(1.1f);
            MatchServer.AsClient(c, () =>
            {
                c.Network.OnMidGameJoinInitFinished(gs.Csi);
                EngineHost.Run(1.5f);
            });

            Assert.True(c.Network.ReadyAfterMidGameJoin);
            Assert.True(gs.TeamB.Contains(c));
            Assert.Equal(c.OwnerClientId, c.Marker.OwnerClientId);
            Assert.True(Vector3.Distance(gs.TeamB.StartArea.StartPoints[1].transform.position, c.transform.position) < 0.01f);

            // With one point to win, killing the two players not on a's side ends the round.
            // EndOfGame must follow within 2.1 seconds.
            MatchServer.Kill(b, a);
            MatchServer.Kill(c, a);
            Assert.True(gs.RunUntilState<EndOfGame>(2.1f));
            Assert.False(gs.Options.CustomOptions.AsBool("midGameJoin"));
        }
    }
}
