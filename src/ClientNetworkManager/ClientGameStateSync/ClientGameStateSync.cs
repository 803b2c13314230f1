/*
 * Hooks into the ClientServerInteractor found in ObjectsRegistry and turns its mode-state changes
 * into a StateChanged notification, then raises the GameEvents configured for that state in the
 * current mode. Init must succeed before states arrive, because OnModeStateChanged reads
 * _curModeEvents. EnableShooting and DisableShooting toggle the local player's marker plug.
 * Enabling can be delayed by the team's start-area touch box, a wait the interactor can switch off
 * for good through CoverFeatureDisabled.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Linq;

public class ClientGameStateSync : SingletonBehaviour<ClientGameStateSync>
{
    [SerializeField] AllGameModes _allModes;
    [SerializeField] StartArea _startAreaA;
    [SerializeField] StartArea _startAreaB;

    #region NonInspectorFields

    public event UnityAction<State> StateChanged;

    ClientServerInteractor _interactor;
    State _modeState;
    bool _initialized = false;
    ModeEvents _curModeEvents;

    bool _coverFeatureDisabled;
    #endregion

    #region MonoBehaviour

    /// <summary>
    /// The empty body means the base implementation does not run for this object.
    /// </summary>
    protected override void ApplyDontDestroyOnLoad()
    {
    }

    #endregion

    #region PublicMethods

    public void Init()
    {
        // Only a fully successful setup sets _initialized. If no interactor is registered, nothing
        // changes and a later call can try again.
        if (_initialized) return;

        if (ObjectsRegistry.TryGetObjectOfType(typeof(ClientServerInteractor), out MonoBehaviour result))
        {
            _interactor = (ClientServerInteractor)result;
            _interactor.ModeStateChanged += OnModeStateChanged;
            _interactor.CoverFeatureDisabled += OnCoverFeatureDisabled;
            _curModeEvents = _allModes.GetEventsByEnum(_interactor.Mode);
            // With no event set for the interactor's mode, setup stops here and the object stays
            // uninitialized.
            if (_curModeEvents == null)
            {
                Logger.LogError($"{_logStart} Couldn't find events for mode: {_interactor.Mode}!");
                return;
            }
            _initialized = true;
            Logger.Log($"{gameObject.name} is initialized");

            for (int ind = 0; ind < _curModeEvents.StatesEvents.Count; ind++)
            {
                var curEvents = _curModeEvents.StatesEvents[ind];
                Logger.Log($"{_logStart} curEvents.TypeName: {curEvents.TypeName}");
                for (int i = 0; i < curEvents.Events.Count; i++)
                {
                    Logger.Log($"{_logStart} [Event {i + 1}]: {curEvents.Events[i].name}");
                }
            }
        }
    }

    void OnDisable()
    {
        if (_interactor != null)
        {
            _interactor.ModeStateChanged -= OnModeStateChanged;
            _interactor.CoverFeatureDisabled -= OnCoverFeatureDisabled;
        }
    }

    void OnModeStateChanged(State state)
    {
        var stateName = state.GetType().ToString();
        Logger.Log($"{_logStart} [OnModeStateChanged] State is: {stateName}");

        _modeState = state;
        // Subscribers are notified before the per-state GameEvents are raised.
        StateChanged?.Invoke(state);
        // The entry is matched on the state's runtime type name from GetType().ToString(), which
        // includes any namespace, so TypeName must be written the same way.
        StateEvents stateEvents = _curModeEvents.StatesEvents.FirstOrDefault(k => k.TypeName == stateName);
        if (!string.IsNullOrEmpty(stateEvents.TypeName))
        {
            foreach (var gameEvent in stateEvents.Events)
            {
                if (gameEvent != null)
                {
                    gameEvent.Raise(true);
                }
            }
        }
    }

    public void EnableShooting()
    {
        Player player = PlayerUtils.LocalPlayer;
        if (player != null && player.Marker != null)
        {
            // Area A is used only when the team names match. Any other team falls back to area B.
            StartArea myArea = (player.TeamName == _startAreaA.Team) ? _startAreaA : _startAreaB;
            float disablePlugDelay = 0f;
            // The delay comes from the touch box only while the cover feature is on, the box
            // exists and it is not active. Example: an inactive box with DisablePlugDelay 3 turns
            // the plug off after 3 s and skips BreakOff. In every other case the delay is 0,
            // BreakOff is applied at once and the plug goes off right away.
            if (!_coverFeatureDisabled && myArea.TouchBox != null && !myArea.TouchBox.Active)
            {
                disablePlugDelay = myArea.TouchBox.DisablePlugDelay;
            }
            if (disablePlugDelay == 0f && myArea.BreakOff != null)
            {
                myArea.BreakOff.Apply();
            }
            Utils.WaitAndPerform(disablePlugDelay, () => { Logger.Log($"{_logStart} Changing marker networkPlugEnabled to: false"); player.Marker.ChangePlugState(false); }, false);
        }
    }

    public void DisableShooting()
    {
        Player player = PlayerUtils.LocalPlayer;
        if (player != null && player.Marker != null)
        {
            Logger.Log($"{_logStart} Changing marker networkPlugEnabled to: true");
            // Turning the plug on is the inverse of EnableShooting and always happens at once,
            // with no delay.
            player.Marker.ChangePlugState(true);
        }
    }

    public void OnCoverFeatureDisabled()
    {
        // The flag is one-way. Nothing resets it, so every later EnableShooting skips the
        // touch-box delay.
        _coverFeatureDisabled = true;
    }

    #endregion

    #region PrivateMethods

    const string _logStart = "[ClientGameStateSync]";

    #endregion
}
