/*
 * Tests for the Preparation state between rounds of an ELM match. After b is killed and the round
 * ends, b is moved to its team's first start point, frozen, revived and equipped. It is then
 * released once PreparationFinished is set. A second test checks how far a player may stray from
 * its start position before being sent back.
 */
using UnityEngine;
using Xunit;

namespace MatchFlow
{
    // Preparation between rounds: the start-position handshake, and the anti-cheat distance.
    public class PreparationTests : EngineTest
    {
        [Fact]
        public void PreparationTeleportsRevivesEquipsAndReleasesThePlayers()
        {
            var gs = MatchServer.Elm();
            var players = gs.StartMatch();
            var a = players[0];
            var b = players[1];
            // The first start point of team B, raised 0.1 units, is where b is expected to stand.
            var start = gs.TeamB.StartArea.StartPoints[0].transform.position + Vector3.up * 0.1f;
            MatchServer.Kill(b, a);
            Assert.True(gs.RunUntilState<Preparation>(3f));
            Assert.False(b.Network.PreparationFinished);
            EngineHost.Run(0.5f);
            Assert.True(Vector3.Distance(start, b.transform.position) < 0.01f);
            Assert.True(b.freeze);

            // Pushed 1 unit off. After running as b's client, b is alive and back at the start.
            b.transform.position += new Vector3(1f, 0, 0);
            MatchServer.AsClient(b, () => EngineHost.Run(1.1f));
            Assert.True(b.Network.Alive);
            Assert.True(Vector3.Distance(start, b.transform.position) < 0.01f);

            EngineHost.Run(2f);
            Assert.True(b.Network.PreparationFinished);
            Assert.False(b.freeze);
            Assert.NotNull(b.Marker);
            // The round counter reaches 1 before the in-round state follows.
            Assert.True(EngineHost.RunUntil(() => gs.Mode.Round == 1, 2f));
            Assert.True(gs.RunUntilState<InRoundELM>(3.5f));
        }

        [Fact]
        public void AntiCheatSendsAPlayerBackWhenItStraysFromItsStartAreaInPreparation()
        {
            var gs = MatchServer.Elm();
            var players = gs.StartMatch();
            var b = players[1];
            MatchServer.Kill(b, players[0]);
            Assert.True(EngineHost.RunUntil(() => gs.Mode.State is Preparation && b.Network.PreparationFinished, 8f));
            var home = b.Network.TargetStartPos;

            // 5 units off is left alone, while 30 units off is sent back, so the allowed distance
            // lies between the two.
            b.transform.position = home + new Vector3(0, 0, 5);
            MatchServer.AsClient(b, () => EngineHost.Run(0.5f));
            Assert.Equal(home + new Vector3(0, 0, 5), b.transform.position);

            b.transform.position = home + new Vector3(0, 0, 30);
            MatchServer.AsClient(b, () => EngineHost.Run(0.5f));
            Assert.True(Vector3.Distance(home, b.transform.position) < 0.01f);
        }
    }
}
