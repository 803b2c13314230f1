/*
 * Client RPC part of PlayerTag that passes the team name to InitClient.
 */
using Unity.Netcode;

public partial class PlayerTag
{
    [ClientRpc]
    private void InitClientRpc(TeamName teamName)
    {
        InitClient(teamName);
    }
}
