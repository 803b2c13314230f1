/*
 * Tests for the KOTH capture point on a ModeRig with only a parked, an in-round and an
 * end-of-round state. Start builds the point with its progress and process indicators from a
 * CapturePointInfo, enters the in-round state and activates the point. Stay and Exit send the
 * trigger messages for a player's root collider. The tests follow red and blue progress, hold
 * times, and the round ending once a team has held the point long enough.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The KOTH capture point (50 %/s, +25 %/s per extra ally, empty decays at half speed, 2 s to hold).
public class CapturePointTests : EngineTest
{
    private CapturePoint _point;
    private InRoundKOTH _inRound;
    private EndOfRound _end;

    private ModeRig Start()
    {
        // The round end leads to a parked state, so the tests stop there.
        _end = ModeRig.NewState<EndOfRound>(ModeRig.NewState<ModeRig.Parked>());
        _inRound = ModeRig.NewState<InRoundKOTH>(_end);
        var info = ScriptableObject.CreateInstance<CapturePointInfo>().Set("_captureSpeed", 50f).Set("_allySpeedBoost", 25)
            .Set("_progressDecreaseSpeedMultiplier", 0.5f).Set("_timeToHold", 2f).Set("_bottomTeamName", TeamName.Red).Set("_topTeamName", TeamName.Blue);
        var rig = ModeRig.Start<GameModeKOTH>(GameMode.Modes.KOTH, new List<State> { ModeRig.NewState<ModeRig.Parked>(), _inRound, _end },
            modeObject: r => r.Mode.Set("_capturePointInfo", info),
            areas: r =>
            {
                var go = new GameObject("CapturePoint");
                var bar = ModeRig.Child(go, "Bar");
                var progress = bar.AddComponent<ProgressIndicator>().Set("_bottomFill", ModeRig.Child(bar, "Bottom").AddComponent<Image>())
                    .Set("_topFill", ModeRig.Child(bar, "Top").AddComponent<Image>());
                var process = ModeRig.Child(go, "Icon").AddComponent<ProcessIndicator>().Set("_icon", ModeRig.Child(go, "Image").AddComponent<Image>());
                _point = go.AddComponent<CapturePoint>().Set("_progressIndicator", progress).Set("_processIndicator", process).Set("_info", info);
            });
        rig.Enter(_inRound);
        _point.Activate();
        return rig;
    }

    private void Stay(Player player) => _point.gameObject.SendMessage("OnTriggerStay", player.Data.rootCollider.SphereCollider);
    private void Exit(Player player) => _point.gameObject.SendMessage("OnTriggerExit", player.Data.rootCollider.SphereCollider);

    [Fact]
    public void ATeamCapturesThePointAndHoldsItUntilTheRoundEnds()
    {
        var rig = Start();
        var red = rig.Join(TeamName.Red);
        var watchText = new GameObject("Watch").AddComponent<TextMeshProUGUI>();
        using var watch = new WatchUpdaterKOTH(watchText, true, rig.Csi, rig.Info, Color.red, Color.blue);

        // One red player at 50 %/s fills the point in 2 s, so after 2.1 s it is captured.
        Stay(red);
        EngineHost.Run(2.1f);
        Assert.Equal(100f, _point.RedProgress);
        Assert.Equal("Red", _point.TeamCaptured);

        EngineHost.Run(1f);
        // About one second of red holding. The watch shows it as 0:01, with the colon in the red
        // colour passed to it.
        Assert.InRange(rig.Csi.TeamAHoldTime, 0.9f, 1.2f);
        Assert.Equal("0<color=#FF0000>:</color>01", watchText.text);
        Assert.Same(_inRound, rig.Mode.State);

        // 1.1 s more passes the 2 s hold, which ends the round.
        EngineHost.Run(1.1f);
        Assert.True(_point.HoldTimePassedRed);
        Assert.Same(_end, rig.Mode.State);
    }

    [Fact]
    public void AlliesSpeedUpContestedFreezesEmptyDecaysAndTheDeadDoNotCount()
    {
        var rig = Start();
        var red1 = rig.Join(TeamName.Red);
        var red2 = rig.Join(TeamName.Red);
        var blue = rig.Join(TeamName.Blue);
        var deadBlue = rig.Join(TeamName.Blue);
        ModeRig.Kill(deadBlue);

        // red1's second Stay adds nothing, and the dead blue player does not contest. Two reds
        // therefore give 50 + 25 = 75 % after 1 s.
        Stay(red1);
        Stay(red2);
        Stay(red1);
        Stay(deadBlue);
        EngineHost.Run(1f);
        Assert.InRange(_point.RedProgress, 73f, 77f);

        // A living blue player contests the point: red progress stays near 75 and blue gains none.
        Stay(blue);
        EngineHost.Run(1f);
        Assert.InRange(_point.RedProgress, 73f, 77f);
        Assert.Equal(0f, _point.BlueProgress);

        Exit(red1);
        Exit(red2);
        Exit(blue);
        Exit(deadBlue);
        // Empty, the point decays at half of 50 %/s, from 75 to about 50 in 1 s.
        EngineHost.Run(1f);
        Assert.InRange(_point.RedProgress, 48f, 52f);
        Assert.Same(_inRound, rig.Mode.State);
    }

    [Fact]
    public void OvertimeWhileTheOtherTeamHasProgressThenResetBetweenRounds()
    {
        var rig = Start();
        var red = rig.Join(TeamName.Red);
        var blue = rig.Join(TeamName.Blue);

        Stay(red);
        EngineHost.Run(2.1f);
        Exit(red);
        EngineHost.Run(1.4f);
        Assert.Equal(100f, _point.RedProgress);            // a captured point does not decay

        // Red has held for about 1.5 s when blue enters. 0.6 s later red's hold time has passed,
        // yet blue's progress keeps the round running.
        Stay(blue);
        EngineHost.Run(0.6f);
        Assert.True(_point.HoldTimePassedRed);
        Assert.True(_point.BlueProgress > 0 && _point.RedProgress > 0);
        Assert.Same(_inRound, rig.Mode.State);              // overtime

        EngineHost.Run(3.6f);
        Assert.Equal("Blue", _point.TeamCaptured);
        Assert.Same(_end, rig.Mode.State);

        // ResetValues clears progress and hold times, including the interactor's team hold time.
        _point.ResetValues();
        Assert.Equal(0f, _point.RedHoldTime);
        Assert.Equal(0f, _point.BlueProgress);
        Assert.Equal(0f, rig.Csi.TeamBHoldTime);
        Stay(red);
        EngineHost.Run(0.5f);
        Assert.Equal(0f, _point.RedProgress);               // inactive until the next round
    }
}
