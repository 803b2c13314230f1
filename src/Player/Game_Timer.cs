/*
 * Client-side holder for the match timer that picks an updater by game mode. XBall and XBallRanked
 * get TimerUpdaterXBall, and every other mode gets TimerUpdater. Init must be called from outside;
 * until it succeeds, Update does nothing. The updater is disposed with the component.
 */
using TMPro;
using UnityEngine;

public class Game_Timer : MonoBehaviour
{
    [SerializeField] private TMP_Text _timerOne;
    [SerializeField] private TMP_Text _timerTwo;

    private bool _initialized;
    private TimerUpdater _updater;

    #region Methods
    public void Init()
    {
        // On a server no updater is ever created, so Update stays idle.
        if (Utils.IsServer) return;
        if (_initialized) return;

        // If the interactor isn't registered yet, _initialized stays false and a later Init call
        // can retry.
        if (ObjectsRegistry.TryGetObjectOfType(typeof(ClientServerInteractor), out var value))
        {
            var clientServerInter = (ClientServerInteractor)value;
            var modeInfo = ClientMasterInteractor.Instance.ModeInfo;
            if (clientServerInter.Mode == GameMode.Modes.XBall || 
                clientServerInter.Mode == GameMode.Modes.XBallRanked)
            {
                _updater = new TimerUpdaterXBall(_timerOne, _timerTwo, clientServerInter, modeInfo);
                Logger.Log("[Game_Timer] TimerUpdaterXBall created!");
            }
            else
            {
                _updater = new TimerUpdater(_timerOne, _timerTwo, clientServerInter, modeInfo);
                Logger.Log("[Game_Timer] TimerUpdater created!");
            }
            _initialized = true;
            Logger.Log($"Timer {gameObject.name} is initialized");
        }
    }
    private void OnDestroy()
    {
        if(_updater!=null)
            _updater.Dispose();
    }
    #endregion

    #region UnityCallbacks
    private void Update()
    {
        if (_updater == null) return;
        // Advances the timer by the frame time each frame.
        _updater.Update(Time.deltaTime);
    }
    #endregion
}
