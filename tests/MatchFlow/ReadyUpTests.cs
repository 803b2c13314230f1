/*
 * Tests for readying up in the waiting room. A player counts as ready only by jumping while inside
 * one of the team counters. Once every connected player is ready, the room closes and the custom
 * room options mark a transition to the map scene. About five seconds later the mode level loads.
 * Leaving and late joining change who must be ready.
 */
using UnityEngine;
using Xunit;

namespace MatchFlow
{
    // Players ready up by jumping inside a team area; the match starts.
    public class ReadyUpTests : EngineTest
    {
        [Fact]
        public void JumpingInTheTeamAreasReadiesThePlayersAndStartsTheMatch()
        {
            var gs = MatchServer.Elm().Boot();
            var a = gs.Join();
            var b = gs.Join();

            MatchServer.Enter(gs.CounterA, a);
            MatchServer.Jump(a);
            Assert.True(a.Network.NetworkReadyToPlay.Value);
            // One ready player out of two is not enough to close the room.
            Assert.False(gs.Server.RoomClosed);

            MatchServer.Enter(gs.CounterB, b);
            MatchServer.Jump(b);
            Assert.True(gs.Server.RoomClosed);
            Assert.True(gs.Options.CustomOptions.AsBool("inTransition"));
            Assert.Equal(MatchServer.MapScene, gs.Options.CustomOptions.AsString("roomLevel"));

            // 4.8 s after the room closed the state is still WaitingForPlayers. Within half a
            // second more it moves to ModeLevelLoaded.
            EngineHost.Run(4.8f);
            Assert.IsType<WaitingForPlayers>(gs.Mode.State);
            Assert.True(gs.RunUntilState<ModeLevelLoaded>(0.5f));
            EngineHost.Run(1.2f);
            // The ready flag is cleared once the level has loaded.
            Assert.False(a.Network.NetworkReadyToPlay.Value);
            Assert.Empty(gs.Errors);
        }

        [Fact]
        public void OnlyAJumpInsideCountsAndEveryConnectedPlayerMustStillBeReadyAfterFiveSeconds()
        {
            var gs = MatchServer.Elm().Boot();
            var a = gs.Join();
            var b = gs.Join();
            var c = gs.Join();

            // Entering and leaving the counter before jumping does not count. The jump must happen
            // inside.
            MatchServer.Enter(gs.CounterA, a);
            MatchServer.Exit(gs.CounterA, a);
            MatchServer.Jump(a);
            Assert.False(a.Network.NetworkReadyToPlay.Value);

            MatchServer.Enter(gs.CounterA, a);
            MatchServer.Jump(a);
            MatchServer.Enter(gs.CounterB, b);
            MatchServer.Jump(b);
            Assert.True(b.Network.NetworkReadyToPlay.Value);
            Assert.False(gs.Server.RoomClosed);

            MatchServer.Enter(gs.CounterB, c);
            MatchServer.Jump(c);
            Assert.True(gs.Server.RoomClosed);

            // A fourth player joins after the room closed and is not ready, so six seconds later
            // the match has not started.
            gs.Join();
            EngineHost.Run(6f);
            Assert.IsType<WaitingForPlayers>(gs.Mode.State);
        }

        [Fact]
        public void AReadyPlayerWhoLeavesNoLongerCountsAsReady()
        {
            var gs = MatchServer.Elm().Boot();
            var a = gs.Join();
            var b = gs.Join();
            var c = gs.Join();
            MatchServer.Enter(gs.CounterA, a);
            MatchServer.Jump(a);
            MatchServer.Enter(gs.CounterB, b);
            MatchServer.Jump(b);

            // a leaves while ready. The room closes once b and c are ready, so a's ready neither
            // counts nor is waited for.
            gs.Leave(a);
            MatchServer.Enter(gs.CounterA, c);
            MatchServer.Jump(c);
            Assert.True(gs.Server.RoomClosed);
        }
    }
}
