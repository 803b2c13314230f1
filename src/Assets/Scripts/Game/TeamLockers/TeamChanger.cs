/*
 * Gate trigger that, on the server, moves a player who walks in into the team named by _target,
 * unless the gate is Closed. The team is resolved lazily from TeamsRegistry on the first trigger,
 * Red to TeamA and anything else to TeamB, so both teams must be registered before players can
 * reach the gate. Open and Close only flip the flag and log; TeamChangeValidator decides when to
 * call them.
 */
using System.Collections.Generic;
using UnityEngine;

public class TeamChanger : MonoBehaviour
{
    [SerializeField] private TeamName _target;
    private ClientServerInteractor _interactor;
    private Team _team;
    private bool _closed;

    public bool Closed => _closed;

    #region ServerLogic

    public void InitInteractor()
    {
        if (Utils.IsNotServer)
            return;

        if (_interactor != null)
            return;

        if (ObjectsRegistry.TryGetObjectOfType(typeof(ClientServerInteractor), out MonoBehaviour scene))
        {
            _interactor = (ClientServerInteractor)scene;
        }
    }
    private void OnTriggerEnter(Collider other)
    {
        if (Utils.IsNotServer)
            return;

        if (_team == null)
            _team = _target == TeamName.Red ? TeamsRegistry.TeamA : TeamsRegistry.TeamB;

        if (_closed)
            return;

        if (other.TryGetComponent(out RootCollider player))
        {
            Player netPlayer = player.Player;

            // A player already in the target team is left alone. A player in the other team is
            // removed from it before being added here.
            if (netPlayer.InTeam && netPlayer.TeamName == _target)
                return;

            if (netPlayer.InTeam)
            {
                Team team = netPlayer.TeamName == TeamName.Red ? TeamsRegistry.TeamA : TeamsRegistry.TeamB;
                team.Remove(netPlayer);
            }

            _team.Add(netPlayer);
        }
    }
    #endregion

    #region ClientLogic

    public void Open()
    {
        Logger.Log($"[{nameof(TeamChanger)}] {_target} is opened!");
        _closed = false;
    }

    public void Close()
    {
        Logger.Log($"[{nameof(TeamChanger)}] {_target} is closed!");
        _closed = true;
    }

    #endregion
}
