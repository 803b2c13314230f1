/// <summary>
/// Vote check that concedes at half of a team or more instead of a strict majority, so a team of 4
/// concedes with 2 votes and a team of 1 with 1.
/// </summary>
public class ConcedeVotesHandlerXBall : ConcedeVotesHandler
{
    public ConcedeVotesHandlerXBall(ClientServerInteractor csi) : base(csi)
    {
    }
    public override bool TryConcede(out Team concededTeam)
    {
        concededTeam = null;

        if (CSI.CurrentState is not InRound) return false;

        if (TeamAVotes.Count >= (CSI.TeamA.Count * 0.5f))
        {
            concededTeam = CSI.TeamA;
            return true;
        }
        else if (TeamBVotes.Count >= (CSI.TeamB.Count * 0.5f))
        {
            concededTeam = CSI.TeamB;
            return true;
        }
        else return false;
    }
}
