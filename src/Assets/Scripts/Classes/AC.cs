/*
 * Server-side check that keeps a team player near their team's start area during every preparation
 * phase except the first. InitCSI must be called to subscribe to mode-state changes. Each change
 * turns the check on or off and, if needed, looks up the team's StartArea in the registry.
 * FixedUpdate then measures the distance each physics step. When the player is too far, it sends
 * them back to TargetStartPos through a client RPC and holds off repeat sends for one second.
 */
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// AntiCheat server systems
/// </summary>
public class AC : MonoBehaviour
{
    [SerializeField] NetworkPlayer _player;
    [SerializeField] float _maxDistance;
    const string _logStart = "[AC]";
    ClientServerInteractor _csi;
    bool _startAreaCheck;
    StartArea _startArea;
    /// <summary>
    /// Stays true while a teleport is pending, so FixedUpdate doesn't resend the RPC every step; it
    /// is cleared after 1 second.
    /// </summary>
    bool _tpInProcess = false;

    private void Start()
    {
        if (Utils.IsNotServer) { enabled = false; return; }
    }

    private void FixedUpdate()
    {
        if (Utils.IsNotServer) { return; }
        if (!_startAreaCheck || _startArea == null) { return; }
        if (_tpInProcess) { return; }
        if (!_player.PreparationFinished) { return; }
        // The comparison is >=, so with _maxDistance 10 a distance of exactly 10 already counts as
        // a violation.
        if (Vector3.Distance(transform.position, _startArea.transform.position) >= _maxDistance) // Violation detected
        {
            Logger.Log($"{_logStart} [Player {_player.OwnerClientId}] Start area distance violation detected!");
            _player.MoveToPointClientRpc(_player.TargetStartPos, true, new ClientRpcParams()); // Teleport to start area
            _tpInProcess = true;
            Utils.WaitAndPerform(1f, () => { _tpInProcess = false; }, false);
        }
    }

    public void InitCSI()
    {
        if (Utils.IsNotServer) { return; }
        // Stops a second call from subscribing the handler twice.
        if (_csi != null) { return; }
        if (ObjectsRegistry.TryGetObjectOfType(typeof(ClientServerInteractor), out MonoBehaviour obj))
        {
            _csi = (ClientServerInteractor)obj;
            _csi.ModeStateChanged += OnModeStateChanged;
            Logger.Log($"{_logStart} [Player {_player.OwnerClientId}] Initialized!");
        }
    }

    private void OnDestroy()
    {
        if (_csi != null) { _csi.ModeStateChanged -= OnModeStateChanged; }
    }
    private void OnModeStateChanged(State state)
    {
        // For players not in a team, the flag keeps its last value and no area lookup happens.
        if (!_player.InTeam) { return; }
        _startAreaCheck = state is Preparation and not FirstPreparation;
        if (_startArea == null) { InitStartArea(); }
    }

    private void InitStartArea()
    {
        ObjectsRegistry.TryGetObjectsOfType(typeof(StartArea), out var list);
        // The first StartArea whose Team matches wins. If none matches, _startArea stays null and
        // FixedUpdate keeps returning early.
        for (int i = 0; i < list.Count; i++)
        {
            StartArea starea = (StartArea)list[i];
            if (starea.Team == _player.TeamName)
            {
                _startArea = starea;
                Logger.Log($"{_logStart} [Player {_player.OwnerClientId}] Start area initialized");
                return;
            }
        }
    }
}
