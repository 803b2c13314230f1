/*
 * Shows the status bar and scoreboard while an XR select is held on this object, and hides both on
 * release.
 */
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;


public class StatusBarInteractor : MonoBehaviour
{
    [SerializeField] private Player _player;
    [SerializeField] private StatusBar _barHUD;
    [SerializeField] private Scoreboard _scoreboard;

    private bool _inRoundState = true;


    #region Public Methods
    public void OnSelectEntered(SelectEnterEventArgs args)
    {
        // Opening is blocked only when all four hold: the mode has started, death particles are
        // off, the player is in the round state, and the player is alive. Failing any one of them
        // lets the panels open.
        if (_player.Network.ModeStarted && !ClientMasterInteractor.Instance.ModeInfo.UseDeathParticles && _inRoundState && _player.AliveInRound) 
            return;
        
        _barHUD.Show();
        _scoreboard.Show();
    }

    public void OnSelectExited(SelectExitEventArgs args)
    {
        // Release always hides, whatever the state.
        _barHUD.Hide();
        _scoreboard.Hide();
    }

    public void UpdateInRoundState(bool state)
    {
        _inRoundState = state;
    }
    #endregion
}
