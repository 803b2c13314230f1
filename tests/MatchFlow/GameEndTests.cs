/*
 * Tests how a match ends, driven through the MatchServer harness: the last round, a team left
 * empty, the winner, the XBall clock and the ranked mode's revive into the rest area. Each test
 * boots a server, joins players, moves them to the mode level and runs the engine until a given
 * state, then checks Csi events, team points, player flags and logs.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace MatchFlow
{
    // The game ends: last round, a team left empty, the final winner, the XBall clock, the ranked rest; ModeStats tallies.
    public class GameEndTests : EngineTest
    {
        [Fact]
        public void TheLastRoundEndsTheGameWithTheWinnerByPointsAndEveryoneRevived()
        {
            var gs = MatchServer.Elm();
            // With one point to win, the single kill below decides the last round.
            gs.Info.Set("_pointsToWin", 1);
            var winners = new List<TeamName>();
            var p = gs.Boot().Join();
            // The winner handler is attached after the first join and before the second.
            gs.Csi.GameWinnerSet += winners.Add;
            var b = gs.Join();
            gs.ToModeLevel(p);
            MatchServer.Loaded(p);
            MatchServer.Loaded(b);
            Assert.True(gs.RunUntilState<InRoundELM>(15f));

            MatchServer.Kill(b, p);
            Assert.True(gs.Mode.LastRound());
            // The game has to reach EndOfGame within 2.1 seconds of that kill.
            Assert.True(gs.RunUntilState<EndOfGame>(2.1f));

            Assert.True(gs.Mode.GameEnded);
            Assert.Contains(TeamName.Red, winners);
            Assert.DoesNotContain(TeamName.Blue, winners);
            // Player b is alive at the end of the game; after two more seconds, b is also expected
            // to be unfrozen.
            Assert.True(b.Network.Alive);
            Assert.Contains("[ModeStats] Game finished! Game result: Winner is team Red!", gs.Logs);
            EngineHost.Run(2f);
            Assert.False(b.freeze);
        }

        [Fact]
        public void ATeamLeftEmptyBeforeTheFirstPreparationEndsTheGameOnce()
        {
            var gs = MatchServer.Elm();
            var states = new List<State>();
            var a = gs.Boot().Join();
            // States are recorded only from this subscription onward, and the last one recorded
            // must be EndOfGame.
            gs.Csi.ModeStateChanged += states.Add;
            var b = gs.Join();
            gs.ToModeLevel(a);
            // b leaves before either player has loaded the mode level, which leaves one team
            // empty.
            gs.Leave(b);
            MatchServer.Loaded(a);
            Assert.True(gs.RunUntilState<EndOfGame>(10f));

            Assert.IsType<EndOfGame>(states[^1]);
            // The game-finished log line appears exactly once, so the empty team ends the game
            // only once.
            Assert.Single(gs.Logs, l => l.Contains("[EndOfGame] Game finished!"));
        }

        [Fact]
        public void ATeamLeftEmptyLosesTheGame()
        {
            var gs = MatchServer.Elm();
            var p = gs.StartMatch();

            // The game ends during the Leave call itself, with no engine run, and the remaining
            // team gets PointsToWin, both on its team object and in Csi.
            gs.Leave(p[1]);

            Assert.IsType<EndOfGame>(gs.Mode.State);
            Assert.Equal(gs.Mode.PointsToWin, gs.TeamA.WinningPoints);
            Assert.Equal(gs.Mode.PointsToWin, gs.Csi.TeamAPoints);
        }

        [Fact]
        public void TheXBallClockRunsOnlyInRoundsAndEndsTheGame()
        {
            var gs = new MatchServer(typeof(GameModeXBall), GameMode.Modes.XBall, typeof(WaitingForPlayers), typeof(CommonRoomFull),
                typeof(ModeLevelLoaded), typeof(FirstPreparation), typeof(InRound), typeof(EndOfRound), typeof(Preparation), typeof(EndOfGame));
            // The clock is configured on the mode's template, not on the mode info itself.
            gs.Info.Template.Set("_timer", 0.1f);
            var times = new List<float>();
            var p = gs.Boot().Join();
            gs.Csi.XBallTimeChanged += times.Add;
            var b = gs.Join();
            gs.ToModeLevel(p);
            MatchServer.Loaded(p);
            MatchServer.Loaded(b);
            Assert.True(gs.RunUntilState<FirstPreparation>(6f));
            EngineHost.Run(2f);
            // Two seconds into the first preparation, the last reported clock value is still 6, so
            // the clock is not running yet.
            Assert.Equal(6f, times[times.Count - 1]);

            Assert.True(gs.RunUntilState<InRound>(4f));
            EngineHost.Run(3f);
            // After three seconds in the round, the last reported value is between 2 and 3.5, and
            // it reaches 0 when the game ends.
            Assert.InRange(times[times.Count - 1], 2f, 3.5f);
            Assert.True(gs.RunUntilState<EndOfGame>(3.5f));
            Assert.Equal(0f, times[times.Count - 1]);
        }

        [Fact]
        public void RankedModeRevivesEveryoneIntoTheRestAreaAfterANonFinalRound()
        {
            var gs = new MatchServer(typeof(GameModeRanked), GameMode.Modes.MIVOBEXRanked, typeof(WaitingForPlayers), typeof(CommonRoomFull),
                typeof(ModeLevelLoaded), typeof(FirstPreparation), typeof(InRoundELM), typeof(EndOfRoundELM), typeof(Preparation), typeof(EndOfGame));
            // The round-end phase lasts 4 seconds, longer than the 2.5 run below, so the state is
            // still EndOfRoundELM when b is checked.
            gs.Info.Set("_timeForRoundEnd", 4f);
            var p = gs.StartMatch();
            var b = p[1];
            MatchServer.Kill(b, p[0]);
            Assert.False(b.Network.Alive);

            MatchServer.AsClient(b, () => EngineHost.Run(2.5f));

            Assert.True(b.Network.Alive);
            // b is revived at area B's rest area; the check allows up to 0.01 units of distance.
            Assert.True(Vector3.Distance(gs.AreaB.RestArea.transform.position, b.transform.position) < 0.01f);
            Assert.IsType<EndOfRoundELM>(gs.Mode.State);
        }
    }
}
