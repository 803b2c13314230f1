using Unity.Netcode;
using UnityEngine;

public class NetworkUpdater : NetworkBehaviour
{
    [SerializeField] bool _inLocalSpace;

    void FixedUpdate()
    {
        if (Utils.IsOffline) return;

        if (!IsLocalPlayer) return;

        Vector3 position = _inLocalSpace ? transform.position : transform.localPosition;
        Quaternion rotation = _inLocalSpace ? transform.rotation : transform.localRotation;
        UpdateTransformServerRpc(position, rotation);
    }

    [ServerRpc]
    void UpdateTransformServerRpc(Vector3 position, Quaternion rotation)
    {
        var networkManager = NetworkManager;
        if (networkManager == null || !networkManager.IsListening) return;

        if (networkManager.IsServer || networkManager.IsHost)
        {
            transform.SetPositionAndRotation(position, rotation);
        }
    }
}
