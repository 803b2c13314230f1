/*
 * Gives clients the server's voice channel name over Netcode. Each instance makes its own name in
 * Awake. A client calls the server RPC with its client id. The server answers only that client
 * through a targeted client RPC, and the receiving instance replaces its name and raises
 * ChannelNameInitialized.
 */
using Unity.Netcode;
using UnityEngine.Events;

public class VoiceChatNetwork : NetworkBehaviour
{
    private string _channelName;
    public event UnityAction<string> ChannelNameInitialized;

    private void Awake()
    {
        // The "N" format yields 32 hex digits with no hyphens, and Substring keeps the first 29 of
        // them.
        _channelName = System.Guid.NewGuid().ToString("N").Substring(0, 29);
    }

    [ServerRpc(RequireOwnership = false)]
    public void RequestChannelNameServerRpc(ulong requesterId)
    {
        if (NetworkManager == null || !NetworkManager.IsListening)
            return;

        if (IsServer || IsHost) 
        {
            // TargetClientIds limits the reply to the requester, so other clients do not receive
            // it.
            var clientRpcParams = new ClientRpcParams
            {
                Send = new ClientRpcSendParams { TargetClientIds = new[] { requesterId } }
            };
            
            if(Utils.HasClients)
                InitChannelNameClientRpc(_channelName, clientRpcParams);
        }
    }

    [ClientRpc]
    private void InitChannelNameClientRpc(string channelName, ClientRpcParams clientRpcParams = default)
    {
        if (NetworkManager == null || !NetworkManager.IsListening)
            return;
        
        if (IsClient || IsHost) 
        {
            _channelName = channelName;
            ChannelNameInitialized?.Invoke(_channelName);
        }
    }
}
