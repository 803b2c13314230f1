/*
 * Runs concede voting on the server. InitInteractor must be called first: it subscribes to the
 * interactor and picks the XBall vote handler or the base handler based on the game mode.
 * AcceptVote forwards a vote to the server by RPC, where it is recorded and the handler is asked
 * whether a team now concedes. Player disconnects trigger the same check. A concede notifies the
 * interactor, raises TeamConceded and clears the votes. Votes are also cleared whenever the mode
 * enters Preparation.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public class ConcedeVoting : NetworkBehaviour
{
    public event UnityAction<Team> TeamConceded;

    private const string _logStart = "[ConcedeVoting]";

    private ClientServerInteractor _interactor;

    private ConcedeVotesHandler _votesHandler;

    public void InitInteractor(ClientServerInteractor interactor)
    {
        _interactor = interactor;
        _interactor.ModeStateChanged += OnModeStateChanged;
        _interactor.PlayerDisconnected += OnSomeoneDisconnected;
        if (_interactor.GameMode is GameModeXBall)
        {
            _votesHandler = new ConcedeVotesHandlerXBall(interactor);
        }
        else
        {
            _votesHandler = new ConcedeVotesHandler(interactor);
        }

        Logger.Log($"{_logStart} Initialized!");
    }

    public override void OnDestroy()
    {
        // InitInteractor may never have run, so unsubscribing is guarded.
        if (_interactor != null)
        {
            _interactor.ModeStateChanged -= OnModeStateChanged;
            _interactor.PlayerDisconnected -= OnSomeoneDisconnected;
        }

        base.OnDestroy();
    }

    private void OnModeStateChanged(State state)
    {
        if (state is Preparation)
        {
            _votesHandler.ResetValues();
        }
    }

    public void AcceptVote(ulong clientId)
    {
        AcceptVoteServerRpc(clientId);
    }

    /// <summary>
    /// RequireOwnership is false, so any client can send a vote, not just this object's owner.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void AcceptVoteServerRpc(ulong clientId, ServerRpcParams serverRpcParams = default)
    {
        if (NetworkManager == null) return;
        if (!NetworkManager.IsListening) return;

        ulong senderId = serverRpcParams.Receive.SenderClientId;
        // Only the server's own calls may vote on behalf of `clientId`. A remote client always
        // votes as itself: if client 3 passes 7, the vote is recorded for 3.
        ulong voterId = senderId == NetworkManager.ServerClientId ? clientId : senderId;

        _votesHandler.AcceptVote(voterId);

        if (_votesHandler.TryConcede(out var team))
        {
            Concede(team);
        }
    }

    /// <summary>
    /// Re-evaluates the handler's concede condition after a player leaves, without recording any
    /// vote.
    /// </summary>
    private void OnSomeoneDisconnected(ulong id)
    {
        if (_votesHandler.TryConcede(out var team))
        {
            Concede(team);
        }
    }

    private void Concede(Team team)
    {
        Logger.Log($"{_logStart} Team {team.Name} conceded!");
        _interactor.OnTeamConceded();
        TeamConceded?.Invoke(team);
        // Clearing after a concede stops the same votes from conceding again on a later check.
        _votesHandler.ResetValues();
    }
}
