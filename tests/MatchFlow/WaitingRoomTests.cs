/*
 * Tests for the waiting room countdown in ELM. The countdown runs only with at least two players
 * and is relayed through CommonRoomWaitingTimeChanged. It closes the room when 20 % of the time
 * remains, and the mode level loads when it ends. The second test covers the reset to -1 when
 * players drop below two, the time a party join request adds, and the start waiting for the join
 * queue.
 */
using System.Collections.Generic;
using MasterServerToolkit.Networking;
using UnityEngine;
using Xunit;

namespace MatchFlow
{
    // Waiting room countdown, room closing, start.
    public class WaitingRoomTests : EngineTest
    {
        [Fact]
        public void CountdownRunsWithTwoPlayersClosesTheRoomAtTwentyPercentAndStarts()
        {
            var gs = MatchServer.Elm().Boot();
            var waiting = gs.State<WaitingForPlayers>();
            var relayed = new List<float>();
            gs.Csi.CommonRoomWaitingTimeChanged += relayed.Add;
            gs.Join();
            // With one player the countdown stays at its full 30 s and nothing is relayed.
            EngineHost.Run(3f);
            Assert.Equal(30f, waiting.WaitingTime);
            Assert.Empty(relayed);

            gs.Join();
            // From 30 s, 23.5 s leaves about 6.5 s. The room closes at 20 %, which is 6 s, reached
            // after 0.5 s more.
            EngineHost.Run(23.5f);
            Assert.InRange(waiting.WaitingTime, 6.2f, 6.6f);
            Assert.False(gs.Server.RoomClosed);
            Assert.InRange(relayed[relayed.Count - 1], 6.2f, 6.6f);

            EngineHost.Run(0.5f);
            Assert.True(gs.Server.RoomClosed);
            Assert.True(gs.Options.CustomOptions.AsBool("gameInProgress"));
            Assert.IsType<WaitingForPlayers>(gs.Mode.State);
            Assert.True(gs.RunUntilState<ModeLevelLoaded>(6.5f));
        }

        [Fact]
        public void TimerResetsWhenPlayersDropPartyJoinsAddTimeAndTheStartWaitsForTheJoinQueue()
        {
            var gs = MatchServer.Elm();
            gs.Info.Set("_inRoomWaitingTime", 10f);
            gs.Boot();
            var waiting = gs.State<WaitingForPlayers>();
            gs.Join();
            var b = gs.Join();
            EngineHost.Run(3f);
            float before = waiting.WaitingTime;

            // A party of two asks to join. Both are queued, and about 10 s, the in-room waiting
            // time, is added.
            Assert.Equal(ResponseStatus.Success, gs.JoinRequest(11, 2));
            Assert.Equal(2, gs.Server.JoinQueueCount);
            Assert.InRange(waiting.WaitingTime - before, 9.9f, 10f);

            gs.Leave(b);
            Assert.Equal(-1f, waiting.WaitingTime);
            EngineHost.Run(1f);
            Assert.Equal(-1f, waiting.WaitingTime);

            // With b's place refilled, the countdown restarts from about 10 s, and one queued
            // entry is left.
            gs.Join();
            Assert.InRange(waiting.WaitingTime, 9.9f, 10f);
            Assert.Equal(1, gs.Server.JoinQueueCount);
            EngineHost.Run(10.5f);
            // The countdown has ended, but the level loads only once the queue is empty, within 5
            // s more.
            Assert.Equal(-1f, waiting.WaitingTime);
            Assert.IsType<WaitingForPlayers>(gs.Mode.State);
            Assert.True(gs.RunUntilState<ModeLevelLoaded>(5f));
            Assert.Equal(0, gs.Server.JoinQueueCount);
        }
    }
}
