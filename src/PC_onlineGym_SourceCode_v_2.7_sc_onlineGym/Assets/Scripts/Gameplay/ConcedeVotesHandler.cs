/*
 * Tallies concede votes per team for the given interactor. AcceptVote records each client id at
 * most once, and only while the state is InRound; any client not in team A goes into team B's
 * list. TryConcede checks team A first, then team B, for a vote count above half the team.
 * ResetValues clears both lists.
 */
using System.Collections.Generic;
using Unity.Netcode;

public class ConcedeVotesHandler
{
    private const string _logStart = "[ConcedeVoting]";
    protected readonly ClientServerInteractor CSI;
    protected readonly List<ulong> TeamAVotes = new List<ulong>();
    protected readonly List<ulong> TeamBVotes = new List<ulong>();

    public ConcedeVotesHandler(ClientServerInteractor csi)
    {
        CSI = csi;
    }
    public void AcceptVote(ulong clientId)
    {
        Logger.Log($"{_logStart} In AcceptVoteServerRpc; Client id: {clientId}; Team A votes: {TeamAVotes.Count}; Team B Votes: {TeamBVotes.Count}");

        if (TeamAVotes.Contains(clientId) || TeamBVotes.Contains(clientId)) return;
        if (CSI.CurrentState is not InRound) return;

        if (CSI.TeamA.ContainsWithId(clientId))
        {
            TeamAVotes.Add(clientId);
        }
        else
        {
            TeamBVotes.Add(clientId);
        }
    }
    public virtual bool TryConcede(out Team concededTeam)
    {
        concededTeam = null;

        if (CSI.CurrentState is not InRound) return false;

        // A strict majority is needed: a team of 4 needs 3 votes, since 2 is not above 2.0.
        if (TeamAVotes.Count > (CSI.TeamA.Count * 0.5f))
        {
            concededTeam = CSI.TeamA;
            return true;
        }
        else if (TeamBVotes.Count > (CSI.TeamB.Count * 0.5f))
        {
            concededTeam = CSI.TeamB;
            return true;
        }
        else return false;
    }
    public void ResetValues()
    {
        Logger.Log($"{_logStart} [ResetValues]");

        TeamAVotes.Clear();
        TeamBVotes.Clear();
    }
}
