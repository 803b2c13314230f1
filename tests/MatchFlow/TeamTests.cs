/*
 * Tests for team membership in the waiting room. The red and blue team changers move a player
 * between team A and team B, and close a changer whose team is full. Team.Add refuses duplicates
 * and players past MaxPlayers. A leaving player triggers rebalancing, and the teams are named at
 * boot.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace MatchFlow
{
    // Team roster, team changers, balancing, team creation.
    public class TeamTests : EngineTest
    {
        [Fact]
        public void TeamChangerMovesThePlayerAndClosesAFullTeam()
        {
            var gs = MatchServer.Elm().Boot();
            var a = gs.Join();
            var b = gs.Join();
            var closed = new List<TeamName>();
            var opened = new List<TeamName>();
            // Events are gathered into sets below, so the test checks which teams were closed or
            // opened, not how often.
            gs.Csi.TeamChangerClosing += closed.Add;
            gs.Csi.TeamChangerOpenning += opened.Add;

            MatchServer.Enter(gs.RedChanger, a);
            Assert.True(gs.TeamA.Contains(a));
            Assert.Equal(TeamName.Red, a.TeamName);
            // With two players in the room, one red player is enough to close the red changer.
            Assert.True(gs.RedChanger.Closed);
            Assert.Equal(new[] { TeamName.Red }, new HashSet<TeamName>(closed));

            MatchServer.Enter(gs.BlueChanger, a);
            Assert.True(gs.TeamB.Contains(a));
            Assert.True(gs.TeamA.IsEmpty);
            Assert.Equal(TeamName.Blue, a.TeamName);
            Assert.False(gs.RedChanger.Closed);
            Assert.Equal(new[] { TeamName.Red }, new HashSet<TeamName>(opened));

            // Blue now holds a and is closed, so b is not placed in any team.
            MatchServer.Enter(gs.BlueChanger, b);
            Assert.False(b.InTeam);
        }

        [Fact]
        public void TeamAddRejectsDuplicatesAndFullTeams()
        {
            var gs = MatchServer.Elm().Boot();
            var a = gs.Join();
            var b = gs.Join();
            var c = gs.Join();
            var counts = new List<int>();
            gs.TeamA.TeamPlayersChanged += (team, count) => counts.Add(count);

            Assert.Equal(2, gs.TeamA.MaxPlayers);
            Assert.True(gs.TeamA.Add(a));
            Assert.False(gs.TeamA.Add(a));
            Assert.True(gs.TeamA.Add(b));
            Assert.False(gs.TeamA.Add(c));
            // The event fires only on the two successful adds, each time with the new count.
            Assert.Equal(new[] { 1, 2 }, counts);

            // Raising the required players raises the team limit, so c now fits.
            gs.Info.RequiredPlayers = 5;
            Assert.True(gs.TeamA.Add(c));
        }

        [Fact]
        public void WhenAPlayerLeavesTheLastPlayerOfAnOverfullTeamIsMoved()
        {
            var gs = MatchServer.Elm().Boot();
            var a = gs.Join();
            var b = gs.Join();
            var c = gs.Join();
            MatchServer.Enter(gs.RedChanger, a);
            MatchServer.Enter(gs.RedChanger, b);
            MatchServer.Enter(gs.BlueChanger, c);

            // After c leaves, red has two players and blue none, so b, the later of the red
            // players, is moved to blue.
            gs.Leave(c);

            Assert.Equal(new[] { a }, gs.TeamA.Players);
            Assert.Equal(new[] { b }, gs.TeamB.Players);
            Assert.Equal(TeamName.Blue, b.TeamName);
        }

        [Fact]
        public void TeamsAreCreatedInTheWaitingRoomButNeedTwoStartAreasToInit()
        {
            var gs = MatchServer.Elm().Boot();

            Assert.Equal(TeamName.Red, gs.TeamA.Name);
            Assert.Equal(TeamName.Blue, gs.TeamB.Name);
            // Initialising teams needs two start areas, which the waiting room does not have.
            Assert.Throws<ArgumentException>(() => gs.Mode.TeamDistributor.InitTeams());
        }
    }
}
