/*
 * Tests for how a round ends in each game mode: who scores, how long the round end lasts and which
 * state follows. The Mode helper builds a MatchServer with the given mode and state types in match
 * order. This lets ELM, KOTH, Kill Confirmed, MIVOBEX and CTF each run their own in-round and
 * round-end states. StartMatch brings two players into the first round, and RunUntilState waits
 * for a state within a time limit.
 */
using System;
using UnityEngine;
using Xunit;

namespace MatchFlow
{
    // A round ends, its winner is decided per mode and the next state is chosen.
    public class RoundEndTests : EngineTest
    {
        /// <summary>
        /// Fills the in-round, end-of-round and end-of-game slots of the fixed state list, using
        /// EndOfGame when no end-of-game type is given.
        /// </summary>
        private static MatchServer Mode<TMode>(GameMode.Modes mode, Type inRound, Type endOfRound, Type endOfGame = null) where TMode : GameMode =>
            new MatchServer(typeof(TMode), mode, typeof(WaitingForPlayers), typeof(CommonRoomFull), typeof(ModeLevelLoaded), typeof(FirstPreparation),
                inRound, endOfRound, typeof(Preparation), endOfGame ?? typeof(EndOfGame));

        [Fact]
        public void AnEliminatedTeamLosesTheRoundAndTheNextPreparationFollows()
        {
            var gs = MatchServer.Elm();
            var p = gs.StartMatch();

            // Killing team B's only player ends the round at once and gives team A the point.
            MatchServer.Kill(p[1], p[0]);

            Assert.IsType<EndOfRoundELM>(gs.Mode.State);
            Assert.Equal(1, gs.TeamA.WinningPoints);
            Assert.Equal(0, gs.TeamB.WinningPoints);
            Assert.Equal(1, gs.Mode.FinishedRounds);
            // The round end lasts about two seconds: it is still there at 1.9 s, and Preparation
            // follows within 0.2 s more.
            EngineHost.Run(1.9f);
            Assert.IsType<EndOfRoundELM>(gs.Mode.State);
            Assert.True(gs.RunUntilState<Preparation>(0.2f));
        }

        [Fact]
        public void APointsAdvantageEndsTheGame()
        {
            var gs = MatchServer.Elm();
            // With an advantage of 1 needed to win, the single point from this round ends the
            // game.
            gs.Info.Set("_advantageToWin", 1);
            var p = gs.StartMatch();

            MatchServer.Kill(p[1], p[0]);

            Assert.True(gs.RunUntilState<EndOfGame>(2.1f));
        }

        [Fact]
        public void WhenEveryoneIsDeadTheTeamThatDiedLastWinsTheRound()
        {
            // Built with the plain InRound and EndOfRound, where one team being wiped out does not
            // yet end the round.
            var gs = Mode<GameModeELM>(GameMode.Modes.ELM, typeof(InRound), typeof(EndOfRound));
            var p = gs.StartMatch();

            MatchServer.Kill(p[0], p[1]);
            EngineHost.Run(1f);
            Assert.IsType<InRound>(gs.Mode.State);
            MatchServer.Kill(p[1], p[0]);

            Assert.IsType<EndOfRound>(gs.Mode.State);
            Assert.Equal(0, gs.TeamA.WinningPoints);
            Assert.Equal(1, gs.TeamB.WinningPoints);
        }

        [Fact]
        public void KingOfTheHillGivesBothTeamsTheRoundAndEndsAtThePointsToWin()
        {
            // With nobody on the capture point, the 3 s round times out and each team gets a
            // point. A second round then brings both teams to the 2 points needed.
            var gs = Mode<GameModeKOTH>(GameMode.Modes.KOTH, typeof(InRound), typeof(EndOfRoundKOTH), typeof(EndOfGameKOTH));
            gs.Info.Template.Set("_capturePointInfo", ScriptableObject.CreateInstance<CapturePointInfo>());
            gs.Info.Set("_timeForRound", 3f).Set("_pointsToWin", 2);
            gs.StartMatch();

            Assert.True(gs.RunUntilState<EndOfRoundKOTH>(3.5f));
            Assert.Equal(1, gs.TeamA.WinningPoints);
            Assert.Equal(1, gs.TeamB.WinningPoints);
            Assert.True(gs.RunUntilState<Preparation>(2.1f));
            Assert.True(gs.RunUntilState<EndOfRoundKOTH>(15f));
            Assert.True(gs.RunUntilState<EndOfGameKOTH>(2.1f));
        }

        [Theory]
        [InlineData(2, 1)]
        [InlineData(1, 0)]
        public void KillConfirmedRoundGoesToTheTeamWithMoreTagsAndATieToNoOne(int teamBTags, int teamBPoints)
        {
            var gs = Mode<GameModeKillConfirmed>(GameMode.Modes.KillConfirmed, typeof(InRound), typeof(EndOfRoundKillConfirmed));
            gs.Info.Set("_timeForRound", 3f);
            gs.StartMatch();
            // Team A claims one tag. Team B claims 2 in the first case and wins the point, or 1 in
            // the second, a tie that scores for no one.
            gs.TeamA.OnTagClaimed();
            for (int i = 0; i < teamBTags; i++)
                gs.TeamB.OnTagClaimed();

            Assert.True(gs.RunUntilState<EndOfRoundKillConfirmed>(3.5f));
            Assert.Equal(0, gs.TeamA.WinningPoints);
            Assert.Equal(teamBPoints, gs.TeamB.WinningPoints);
        }

        [Fact]
        public void PressingTheEnemyButtonWinsTheMivobexRound()
        {
            var gs = Mode<GameModeMIVOBEX>(GameMode.Modes.MIVOBEX, typeof(InRoundMIVOBEX), typeof(EndOfRoundMIVOBEX));
            var p = gs.StartMatch();

            // Team A's player presses team B's button.
            gs.AreaB.TeamButton.Play(p[0], true);

            Assert.IsType<EndOfRoundMIVOBEX>(gs.Mode.State);
            Assert.Equal(1, gs.TeamA.WinningPoints);
            Assert.Equal(0, gs.TeamB.WinningPoints);
        }

        [Fact]
        public void ACtfRoundGoesToTheTeamWhoseBankGotAFlagAndAnUnbankedRoundToNoOne()
        {
            var gs = Mode<GameModeCTF>(GameMode.Modes.CTF, typeof(InRoundCTF), typeof(EndOfRoundCTF));
            gs.Info.Set("_timeForRound", 3f);
            // Runs once the map is built and before the match starts, giving each area a flags
            // bank that raises a local objective event.
            gs.MapBuilt = () =>
            {
                foreach (var area in new[] { gs.AreaA, gs.AreaB })
                    area.FlagsBank = new GameObject("FlagsBank").AddComponent<FlagsBank>().Set("_localObjectiveCompleted", MatchServer.Event("LocalObjectiveCompleted"));
            };
            gs.StartMatch();
            gs.AreaB.ActivateBanks();
            var flag = new GameObject("Flag");
            flag.AddComponent<BoxCollider>();
            flag.AddComponent<Flag>().Set("_rb", flag.AddComponent<Rigidbody>());

            // Sends the flag into team B's bank as a trigger entry. 1.1 s later the round is over
            // with the point for team B.
            gs.AreaB.FlagsBank.gameObject.SendMessage("OnTriggerEnter", flag.GetComponent<Collider>());
            EngineHost.Run(1.1f);

            Assert.IsType<EndOfRoundCTF>(gs.Mode.State);
            Assert.Equal(0, gs.TeamA.WinningPoints);
            Assert.Equal(1, gs.TeamB.WinningPoints);
            // The next round times out after 3 s with no flag banked, and the scores stay as they
            // were.
            Assert.True(gs.RunUntilState<InRoundCTF>(10f));
            Assert.True(gs.RunUntilState<EndOfRoundCTF>(3.5f));
            Assert.Equal(0, gs.TeamA.WinningPoints);
            Assert.Equal(1, gs.TeamB.WinningPoints);
        }
    }
}
