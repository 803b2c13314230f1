/*
 * Checks how eliminated players come back. A match needing one hit lets a single MatchScene.Hit
 * eliminate blue. The tests then either move the mode to its end-of-game state or call the revive
 * methods directly, and read the NetworkPlayer flags Alive, Dead and KilledInRound along with
 * blue's UI and hand collider.
 */
using UnityEngine;
using Xunit;

public class ReviveTests : EngineTest
{
    [Fact]
    public void EndOfGameRevivesTheEliminated()
    {
        var match = MatchScene.Start(hitCount: 1);
        var red = match.SpawnPlayer(TeamName.Red, Vector3.zero);
        var blue = match.SpawnPlayer(TeamName.Blue, new Vector3(10, 0, 0));
        // A second Blue player means Blue still has a living member after the first is eliminated.
        match.SpawnPlayer(TeamName.Blue, new Vector3(20, 0, 0));
        match.EnterRound();
        MatchScene.Hit(red, blue, new Vector3(10, 1, 0));
        Assert.True(blue.Network.KilledInRound);
        // Elimination hides blue's external UI; the end-of-game revive is expected to show it
        // again.
        Assert.False(blue.Data.ExternalUI.activeSelf);
        NetworkPlayer revived = null;
        blue.Network.Revived += p => revived = p;

        // The mode is forced from its current state into end of game, and one step lets the
        // transition run. Revived must then fire with blue's NetworkPlayer, and blue must be
        // alive, not eliminated, with its hit count at 0 and its UI and left hand collider back
        // on.
        match.Mode.MakeTransitionTo(match.Mode.State, match.EndOfGame);
        EngineHost.Step();

        Assert.Same(blue.Network, revived);
        Assert.True(blue.Network.Alive);
        Assert.False(blue.Network.KilledInRound);
        Assert.Equal(0, blue.Network.NetworkHitCount.Value);
        Assert.True(blue.Data.ExternalUI.activeSelf);
        Assert.True(blue.Data.leftHandCollider.enabled);
    }

    [Fact]
    public void RespawnKeepsTheRoundEliminationAndSpawnKillMarksIt()
    {
        var match = MatchScene.Start(hitCount: 1);
        var red = match.SpawnPlayer(TeamName.Red, Vector3.zero);
        var blue = match.SpawnPlayer(TeamName.Blue, new Vector3(10, 0, 0));
        match.SpawnPlayer(TeamName.Blue, new Vector3(20, 0, 0));
        match.EnterRound();
        MatchScene.Hit(red, blue, new Vector3(10, 1, 0));

        // With these flags, ReviveNonLocal makes blue alive and shows its UI but leaves
        // KilledInRound set, so a respawn does not undo the round's elimination.
        blue.Network.ReviveNonLocal(blue.OwnerClientId, true, false);
        Assert.True(blue.Network.Alive);
        Assert.True(blue.Network.KilledInRound);
        Assert.True(blue.Data.ExternalUI.activeSelf);

        // A revive for another id changes nothing; a full revive clears the round's elimination.
        red.Network.Revive(blue.OwnerClientId, true, true);
        Assert.True(blue.Network.KilledInRound);
        blue.Network.Revive(blue.OwnerClientId, true, true);
        Assert.False(blue.Network.KilledInRound);

        // SpawnKill marks red as dead and as eliminated in the round at once.
        red.Network.SpawnKill();
        Assert.True(red.Network.Dead);
        Assert.True(red.Network.KilledInRound);
    }
}
