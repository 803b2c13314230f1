/*
 * Checks concede voting. Each test builds a mode whose states run from Preparation to InRound to
 * EndOfRound, joins red and blue players, enters InRound and sends votes to the interactor's
 * ConcedeVoting by client id. The assertions expect several things: the round ends with a point to
 * blue once enough red players vote; votes cast outside the round or repeated by one client do not
 * count; entering Preparation clears the votes; and a disconnect re-checks the tally. In XBall,
 * one red vote out of two is expected to be enough and to raise the conceded event once.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// A team votes to concede the round.
public class ConcedeVotingTests : EngineTest
{
    /// <summary>
    /// Kept in fields so tests can enter these states and compare rig.Mode.State against them by
    /// reference.
    /// </summary>
    private InRound _inRound;
    private EndOfRound _end;
    private Preparation _preparation;

    /// <summary>
    /// NewState takes a state's successors, so the chain is built back to front: EndOfRound leads
    /// to a fresh Parked, InRound to EndOfRound, and Preparation to InRound. The mode's list starts
    /// with a Parked state, where the mode rests until a test calls Enter.
    /// </summary>
    private ModeRig Start<TMode>(GameMode.Modes mode) where TMode : GameMode
    {
        _end = ModeRig.NewState<EndOfRound>(ModeRig.NewState<ModeRig.Parked>());
        _inRound = ModeRig.NewState<InRound>(_end);
        _preparation = ModeRig.NewState<Preparation>(_inRound);
        return ModeRig.Start<TMode>(mode, new List<State> { ModeRig.NewState<ModeRig.Parked>(), _preparation, _inRound, _end });
    }

    /// <summary>
    /// Votes are keyed by OwnerClientId, so two votes from the same Player count as one client
    /// voting twice.
    /// </summary>
    private static void Vote(ModeRig rig, Player player) => rig.Csi.ConcedeVoting.AcceptVote(player.OwnerClientId);

    [Fact]
    public void OverHalfOfATeamConcedesAndTheOtherTeamWinsTheRound()
    {
        var rig = Start<GameModeMIVOBEX>(GameMode.Modes.MIVOBEX);
        var red = new[] { rig.Join(TeamName.Red), rig.Join(TeamName.Red), rig.Join(TeamName.Red) };
        rig.Join(TeamName.Blue);
        rig.Enter(_inRound);

        // With three red players, one vote is not over half (1 of 3) and the round goes on; the
        // second vote makes 2 of 3 and ends it.
        Vote(rig, red[0]);
        Assert.Same(_inRound, rig.Mode.State);
        Vote(rig, red[1]);

        // Blue is TeamB because Join adds red players to TeamA and all others to TeamB.
        Assert.Equal(1, rig.Mode.TeamB.WinningPoints);
        Assert.Equal(0, rig.Mode.TeamA.WinningPoints);
        Assert.Same(_end, rig.Mode.State);
    }

    [Fact]
    public void OneVotePerClientOnlyInRoundAndVotesResetAtPreparation()
    {
        var rig = Start<GameModeMIVOBEX>(GameMode.Modes.MIVOBEX);
        // With connect: false these players get offline ids from 100 upward, so no client RPCs are
        // sent while votes are cast.
        var red1 = rig.Join(TeamName.Red, connect: false);
        var red2 = rig.Join(TeamName.Red, connect: false);
        rig.Join(TeamName.Blue, connect: false);

        Vote(rig, red1);                                  // not in round yet
        rig.Enter(_inRound);
        Vote(rig, red2);
        Vote(rig, red2);                                  // the same client twice
        // red2 counts at most once, and 1 of 2 red players is not over half, so the state is
        // unchanged.
        Assert.Same(_inRound, rig.Mode.State);

        // Enter moves from the current state, here from InRound to Preparation and then back to
        // InRound.
        rig.Enter(_preparation);
        rig.Enter(_inRound);
        Vote(rig, red1);                                  // red2's vote was reset
        Assert.Same(_inRound, rig.Mode.State);
        Assert.Equal(0, rig.Mode.TeamB.WinningPoints);
    }

    [Fact]
    public void ADisconnectReChecksTheVotes()
    {
        var rig = Start<GameModeMIVOBEX>(GameMode.Modes.MIVOBEX);
        var red = new[] { rig.Join(TeamName.Red), rig.Join(TeamName.Red), rig.Join(TeamName.Red), rig.Join(TeamName.Red) };
        rig.Join(TeamName.Blue);
        rig.Enter(_inRound);
        // Two votes out of four red players is exactly half, which is not enough.
        Vote(rig, red[0]);
        Vote(rig, red[1]);
        Assert.Same(_inRound, rig.Mode.State);

        // Dropping a red client that has not voted leaves 2 voters out of 3 players, which is over
        // half; the test expects the disconnect alone, with no new vote, to end the round.
        rig.Transport.DisconnectRemoteClient(red[3].OwnerClientId);

        // The team count confirms the disconnected player was removed from TeamA.
        Assert.Equal(3, rig.Mode.TeamA.Count);
        Assert.Equal(1, rig.Mode.TeamB.WinningPoints);
        Assert.Same(_end, rig.Mode.State);
    }

    [Fact]
    public void InXBallHalfOfTheTeamIsEnoughAndTheConcessionIsAnnounced()
    {
        var rig = Start<GameModeXBall>(GameMode.Modes.XBall);
        var red1 = rig.Join(TeamName.Red, connect: false);
        rig.Join(TeamName.Red, connect: false);
        rig.Join(TeamName.Blue, connect: false);
        rig.Enter(_inRound);
        int announced = 0;
        // The conceded event is fetched from the interactor by its field name and counted, so the
        // test can check it fires exactly once.
        rig.Csi.Get<GameEvent>("_xBallTeamConceded").EventHappened += _ => announced++;

        // One vote out of two red players is exactly half; XBall is expected to accept this, where
        // MIVOBEX needs over half.
        Vote(rig, red1);

        Assert.Equal(1, announced);
        Assert.Equal(1, rig.Mode.TeamB.WinningPoints);
        Assert.Same(_end, rig.Mode.State);
    }
}
