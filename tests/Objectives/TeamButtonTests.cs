/*
 * Checks the team button placed in area A, red's area, with a Hands layer mask, audio, an animator
 * and an objective-completed event. Each test joins players, enters the round and presses the
 * button by sending OnTriggerEnter with a collider. A press is expected to count only after the
 * area's banks are reset and activated, only from an alive enemy's hand, and once per reset. A
 * counted press ends the round, and in XBall it also raises the interactor's buzzer event.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

// The MIVOBEX buzzer in a team's start area.
public class TeamButtonTests : EngineTest
{
    private TeamButton _button;
    private EndOfRound _end;
    private InRoundMIVOBEX _inRound;

    private ModeRig Start() => Start<GameModeMIVOBEX>(GameMode.Modes.MIVOBEX);

    /// <summary>
    /// There is no Preparation state, so tests enter InRoundMIVOBEX straight from Parked; the XBall
    /// test reuses the same states.
    /// </summary>
    private ModeRig Start<TMode>(GameMode.Modes mode) where TMode : GameMode
    {
        _end = ModeRig.NewState<EndOfRound>(ModeRig.NewState<ModeRig.Parked>());
        _inRound = ModeRig.NewState<InRoundMIVOBEX>(_end);
        var rig = ModeRig.Start<TMode>(mode, new List<State> { ModeRig.NewState<ModeRig.Parked>(), _inRound, _end },
            areas: r =>
            {
                var go = ModeRig.Child(r.AreaA.gameObject, "TeamButton");
                _button = go.AddComponent<TeamButton>().Set("_startArea", r.AreaA).Set("_layerMask", (LayerMask)LayerMask.GetMask("Hands"))
                    .Set("_audioSource", go.AddComponent<AudioSource>()).Set("_animator", go.AddComponent<Animator>())
                    .Set("_localObjectiveCompleted", ModeRig.Event("LocalObjectiveCompleted"));
                r.AreaA.TeamButton = _button;
            });
        return rig;
    }

    /// <summary>
    /// SendMessage calls the button's OnTriggerEnter directly with the given collider.
    /// </summary>
    private void Press(Collider collider) => _button.gameObject.SendMessage("OnTriggerEnter", collider);

    [Fact]
    public void AnAliveEnemyHandPressesTheButtonAndTheRoundEnds()
    {
        var rig = Start();
        // The button is in red's area, so blue players are the enemies.
        var enemy = rig.Join(TeamName.Blue);
        rig.Enter(_inRound);
        rig.AreaA.ResetBanksValues();
        rig.AreaA.ActivateBanks();

        Press(ModeRig.Hand(enemy));

        Assert.True(_button.PressedThisRound);
        Assert.Same(_end, rig.Mode.State);
    }

    [Fact]
    public void OnlyAnActiveUnpressedButtonAndAnAliveEnemyHandCount()
    {
        var rig = Start();
        var enemy = rig.Join(TeamName.Blue);
        var deadEnemy = rig.Join(TeamName.Blue);
        var own = rig.Join(TeamName.Red);
        rig.Enter(_inRound);
        int pressed = 0;
        _button.Pressed += () => pressed++;

        Press(ModeRig.Hand(enemy));
        Assert.Equal(0, pressed);                      // not reset for the round yet

        rig.AreaA.ResetBanksValues();
        Press(ModeRig.Hand(enemy));
        Assert.Equal(0, pressed);                      // not active

        rig.AreaA.ActivateBanks();
        // The dead enemy is marked hit and killed before pressing; neither its hand, an own-team
        // hand nor an enemy's root collider may count.
        ModeRig.Kill(deadEnemy);
        Press(ModeRig.Hand(deadEnemy));
        Press(ModeRig.Hand(own));
        Press(enemy.Data.rootCollider.SphereCollider);  // not a hand
        Assert.Equal(0, pressed);
        Assert.Same(_inRound, rig.Mode.State);

        Press(ModeRig.Hand(enemy));
        Press(ModeRig.Hand(enemy));
        Assert.Equal(1, pressed);                      // once a round

        // Resetting again re-arms the button without a second call to ActivateBanks.
        rig.AreaA.ResetBanksValues();
        Press(ModeRig.Hand(enemy));
        Assert.Equal(2, pressed);
    }

    [Fact]
    public void InXBallThePressIsAnnounced()
    {
        var rig = Start<GameModeXBall>(GameMode.Modes.XBall);
        var enemy = rig.Join(TeamName.Blue);
        rig.Enter(_inRound);
        rig.AreaA.ResetBanksValues();
        rig.AreaA.ActivateBanks();
        int announced = 0;
        // The buzzer event is found on the interactor by its field name and counted.
        rig.Csi.Get<GameEvent>("_xBallBuzzerPressed").EventHappened += _ => announced++;

        Press(ModeRig.Hand(enemy));

        Assert.Equal(1, announced);
        Assert.Same(_end, rig.Mode.State);
    }
}
