/*
 * Checks Kill Confirmed tags in a mode started straight into its round state. StartInRound sets up
 * a tag prefab with a trigger collider, a renderer and a Player layer mask, and makes it the tag
 * template of the interactor template before the mode is initialised. Kill calls the victim's
 * network kill, after which a tag is expected at the victim's position. Touch sends a claimer's
 * hand collider to the tag's trigger. The tests cover placement, claiming and the win, tags lost
 * on a death, expiry and reset.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// Kill Confirmed tags (2 tags to win, tags live 10 s, 0.5 s of claim feedback).
public class PlayerTagTests : EngineTest
{
    private InRoundKillConfirmed _inRound;
    private EndOfRound _end;

    private ModeRig Start() => StartInRound(out _inRound, out _end);

    // A Kill Confirmed mode in its round, its tags spawned from the PlayerTag prefab; scene adds to the mode object's scene.
    public static ModeRig StartInRound(out InRoundKillConfirmed inRound, out EndOfRound end, System.Action<ModeRig> scene = null)
    {
        // The states are created here and handed back through the out parameters, so callers can
        // compare rig.Mode.State with them; being public and static, this helper can be used
        // outside this class.
        end = ModeRig.NewState<EndOfRound>(ModeRig.NewState<ModeRig.Parked>());
        inRound = ModeRig.NewState<InRoundKillConfirmed>(end);
        var rig = ModeRig.Start<GameModeKillConfirmed>(GameMode.Modes.KillConfirmed, new List<State> { ModeRig.NewState<ModeRig.Parked>(), inRound, end },
            modeObject: r =>
            {
                // The revive delay of 100 s is longer than any test here runs.
                r.Mode.Set("_tagsToWin", 2).Set("_reviveDelay", 100f);
                var prefab = EngineHost.CreatePrefab("PlayerTag");
                prefab.AddComponent<NetworkObject>();
                prefab.AddComponent<SphereCollider>().isTrigger = true;
                var tag = prefab.AddComponent<PlayerTag>().Set("_layerMask", (LayerMask)LayerMask.GetMask("Player"))
                    .Set("_renderer", prefab.AddComponent<MeshRenderer>()).Set("_lifetime", 10f).Set("_feedbackDuration", 0.5f);
                // The tag spawner is reached on the interactor template by field names and changed
                // during the build, before the mode is initialised.
                r.Mode.Get<ClientServerInteractor>("_clientServerInteractorTemplate").Get<TagSpawner>("_tokenSpawner").Set("_tagsTemplate", tag);
                scene?.Invoke(r);
            });
        rig.Enter(inRound);
        return rig;
    }

    /// <summary>
    /// Calls the victim's network Kill, passing the victim's own network player and null.
    /// </summary>
    private static void Kill(Player player) => player.Network.Kill(player.Network, null);

    /// <summary>
    /// FindObjectsOfType skips destroyed tags, so the array holds only the tags still alive.
    /// </summary>
    private static PlayerTag[] Tags() => Object.FindObjectsOfType<PlayerTag>();

    private static void Touch(PlayerTag tag, Player player) => tag.gameObject.SendMessage("OnTriggerEnter", ModeRig.Hand(player));

    [Fact]
    public void ATagDropsAtTheVictimAndClaimedTagsWinTheRound()
    {
        var rig = Start();
        var victim1 = rig.Join(TeamName.Red, new Vector3(3, 0, 4), connect: false);
        var victim2 = rig.Join(TeamName.Red, connect: false);
        var claimer = rig.Join(TeamName.Blue, connect: false);

        // victim1 joined at (3, 0, 4), so its tag is expected exactly there.
        Kill(victim1);
        var tag = Assert.Single(Tags());
        Assert.True(tag.IsSpawned);
        Assert.Equal(new Vector3(3, 0, 4), tag.transform.position);

        // A claim scores for the claimer's team at once; the tag is expected to be destroyed
        // within 0.9 s, while the round goes on.
        Touch(tag, claimer);
        Assert.Equal(1, rig.Mode.TeamB.Tags);
        EngineHost.Run(0.9f);
        Assert.True(tag == null);
        Assert.Same(_inRound, rig.Mode.State);

        // The second claimed tag brings blue to 2, the number needed to win, so the round ends.
        Kill(victim2);
        Touch(Tags()[0], claimer);
        Assert.Equal(2, rig.Mode.TeamB.Tags);
        Assert.Same(_end, rig.Mode.State);
    }

    [Fact]
    public void TheVictimsTeamLosesATagNotBelowZeroAndOnlyTheAliveClaimOnce()
    {
        var rig = Start();
        var red = rig.Join(TeamName.Red, connect: false);
        var redVictim = rig.Join(TeamName.Red, connect: false);
        var blueVictim1 = rig.Join(TeamName.Blue, connect: false);
        var blueVictim2 = rig.Join(TeamName.Blue, connect: false);

        Kill(blueVictim1);
        var tag = Tags()[0];
        Touch(tag, blueVictim1);                                 // the dead don't claim
        // A collider on a new object, not a player's hand, also scores nothing.
        tag.gameObject.SendMessage("OnTriggerEnter", new GameObject("Ball").AddComponent<SphereCollider>());
        Assert.Equal(0, rig.Mode.TeamA.Tags + rig.Mode.TeamB.Tags);

        // red is alive and claims blueVictim1's tag; the second touch adds nothing.
        Touch(tag, red);
        Touch(tag, red);
        Assert.Equal(1, rig.Mode.TeamA.Tags);

        // Red's 1 tag is lost when redVictim dies, and blue stays at 0 rather than going negative.
        // Three tags remain, the claimed one included, because no time has run.
        Kill(redVictim);
        Assert.Equal(0, rig.Mode.TeamA.Tags);
        Kill(blueVictim2);
        Assert.Equal(0, rig.Mode.TeamB.Tags);
        Assert.Equal(3, Tags().Length);

        EngineHost.Run(10.1f);                                   // unclaimed tags expire
        Assert.Empty(Tags());

        // After one claim, ResetTags is expected to bring TeamA back to 0.
        rig.Mode.TeamA.OnTagClaimed();
        rig.Csi.Get<TagSpawner>("_tokenSpawner").ResetTags();
        Assert.Equal(0, rig.Mode.TeamA.Tags);
    }
}
