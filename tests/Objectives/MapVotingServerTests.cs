/*
 * Checks the server side of next-map voting on a rig with one Parked state and a set number of
 * maps, 8 by default. Start subscribes to the voting component's events and records the latest
 * offer string, the vote count per map and the shuffle vote count. Offered calls RequestSync and
 * turns the offer string back into Map objects. The tests cover several cases: picking the map
 * with most votes, ignoring duplicate votes and votes for maps not on offer, withdrawing a vote, a
 * disconnect dropping a player's votes, ties, a shuffle that needs sixty percent, and an uploaded
 * custom layout added in a reshuffle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine;
using Xunit;

// The vote for the next map (3 maps offered; maps 3 and 7 are CTF-only, the others MIVOBEX).
public class MapVotingServerTests : EngineTest
{
    private ModeRig _rig;
    private MapVotingServer _voting;
    private string _maps;
    /// <summary>
    /// Keyed by map id and holding the last count reported for each map; a map that never had a
    /// VotesChanged event has no entry.
    /// </summary>
    private readonly Dictionary<int, int> _votes = new Dictionary<int, int>();
    /// <summary>
    /// Stays -1 until the first ShuffleVotesChanged event arrives.
    /// </summary>
    private int _shuffleVotes = -1;

    private void Start(int maps = 8)
    {
        _rig = ModeRig.Start<GameModeMIVOBEX>(GameMode.Modes.MIVOBEX, new List<State> { ModeRig.NewState<ModeRig.Parked>() }, maps: maps);
        _voting = _rig.Csi.MapVotingServer;
        _voting.CurrentMapsChanged += m => _maps = m;
        _voting.VotesChanged += (m, v) => _votes[m.Id] = v;
        _voting.ShuffleVotesChanged += v => _shuffleVotes = v;
    }

    private List<Map> Offered()
    {
        // RequestSync is expected to raise CurrentMapsChanged so that _maps holds the current
        // offer. The string is made of colon-separated map ids with empty parts dropped, and each
        // id indexes AllMaps, so "0:2:5" gives maps 0, 2 and 5.
        _voting.RequestSync();
        return _maps.Split(':', StringSplitOptions.RemoveEmptyEntries).Select(id => _rig.Scenes.AllMaps[int.Parse(id)]).ToList();
    }

    [Fact]
    public void PlayersVoteAndTheMapWithMostVotesIsPicked()
    {
        Start();
        ulong p1 = _rig.Spawn(), p2 = _rig.Spawn(), p3 = _rig.Spawn();
        var offered = Offered();
        Assert.Equal(3, offered.Distinct().Count());
        // Every offered map lists MIVOBEX, so the CTF-only maps 3 and 7 are never offered in this
        // mode.
        Assert.All(offered, m => Assert.Contains(GameMode.Modes.MIVOBEX, m.Modes));

        _voting.VoteClient(p1, offered[1], true);
        _voting.VoteClient(p2, offered[1], true);
        _voting.VoteClient(p3, offered[2], true);

        Assert.Equal(2, _votes[offered[1].Id]);
        Assert.Equal(1, _votes[offered[2].Id]);
        // Map offered[1] has 2 votes against 1, so it is the pick.
        Assert.Same(offered[1], _voting.PickedMap);
    }

    [Fact]
    public void DuplicateAndUnknownVotesAreIgnoredAndADisconnectRemovesThePlayersVotes()
    {
        Start();
        ulong p1 = _rig.Spawn(), p2 = _rig.Spawn();
        var offered = Offered();
        // This map is in AllMaps but not on offer; a vote for it must not create an entry.
        var unknown = _rig.Scenes.AllMaps.First(m => !offered.Contains(m));

        _voting.VoteClient(p1, offered[0], true);
        // p1's repeated vote still counts once.
        _voting.VoteClient(p1, offered[0], true);
        _voting.VoteClient(p1, unknown, true);
        Assert.Equal(1, _votes[offered[0].Id]);
        Assert.False(_votes.ContainsKey(unknown.Id));

        _voting.VoteClient(p2, offered[1], true);
        // A false vote withdraws p2's vote and takes the count to 0; p2 then votes again, so
        // offered[1] has 1 vote.
        _voting.VoteClient(p2, offered[1], false);
        Assert.Equal(0, _votes[offered[1].Id]);
        _voting.VoteClient(p2, offered[1], true);

        // p1's disconnect takes offered[0] back to 0, which leaves offered[1] as the only map with
        // a vote.
        _rig.Transport.DisconnectRemoteClient(p1);
        Assert.Equal(0, _votes[offered[0].Id]);
        Assert.Same(offered[1], _voting.PickedMap);
    }

    [Fact]
    public void ATieIsDecidedAmongTheTiedMaps()
    {
        Start();
        ulong p1 = _rig.Spawn(), p2 = _rig.Spawn();
        var offered = Offered();
        _voting.VoteClient(p1, offered[0], true);
        _voting.VoteClient(p2, offered[2], true);

        // Each tied map has one vote; the pick may be either of them but never offered[1], which
        // has none.
        Assert.Contains(_voting.PickedMap, new[] { offered[0], offered[2] });
    }

    [Fact]
    public void ShuffleNeedsSixtyPercentAndOffersOtherMaps()
    {
        Start();
        // With five players, sixty percent is three shuffle votes.
        var players = Enumerable.Range(0, 5).Select(_ => _rig.Spawn()).ToList();
        var before = Offered();
        _voting.VoteClient(players[0], before[0], true);

        // players[1] votes twice but counts once, so 2 of 5 players is 40 percent and the offer
        // stays the same.
        _voting.VoteClient(players[1], true);
        _voting.VoteClient(players[1], true);
        _voting.VoteClient(players[2], true);
        Assert.Equal(2, _shuffleVotes);
        Assert.Equal(before, Offered());

        // The third voter makes 3 of 5, which is 60 percent. The offer is replaced by three maps
        // that were not offered before, the shuffle count resets to 0, and every new map reports 0
        // votes.
        _voting.VoteClient(players[3], true);
        Assert.Equal(0, _shuffleVotes);
        var after = Offered();
        Assert.Equal(3, after.Count);
        Assert.Empty(after.Intersect(before));
        Assert.All(after, m => Assert.Equal(0, _votes[m.Id]));
        Assert.Contains(_voting.PickedMap, after);                // nobody voted: any offered map
    }

    [Fact]
    public void AnUploadedCustomLayoutsMapIsOfferedAfterTheReshuffle()
    {
        // With four maps, maps 0 to 2 are MIVOBEX and map 3 is CTF-only, so the first offer is
        // exactly maps 0, 1 and 2.
        Start(maps: 4);
        _rig.Spawn();
        var before = Offered();

        // The saved layout names Scene3, which is map 3's scene, and PerformShuffle is passed as
        // the callback; afterwards map 3 is expected in the offer together with two of the earlier
        // maps.
        _rig.Server.GetComponent<CustomLayoutServer>().Save("{\"Environment\":\"Scene3\",\"Units\":[{\"Type\":\"Can\"}]}",
            new FixedString4096Bytes[0], _voting.PerformShuffle);

        var after = Offered();
        Assert.Equal(3, after.Distinct().Count());
        Assert.Contains(_rig.Scenes.AllMaps[3], after);
        Assert.Equal(2, after.Intersect(before).Count());
    }
}
