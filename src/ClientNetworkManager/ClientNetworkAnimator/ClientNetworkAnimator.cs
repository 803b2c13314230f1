using Unity.Netcode.Components;
/// <summary>
/// Owner authoritative NetworkAnimator: clients send animation updates to the server
/// and then the server will synchronize those client changes with all remote clients.
/// </summary>
public class ClientNetworkAnimator : NetworkAnimator
{
    /// <summary>
    /// Returning false lets the owning client drive animation instead of the server.
    /// </summary>
    protected override bool OnIsServerAuthoritative()
    {
        return false;
    }
}
