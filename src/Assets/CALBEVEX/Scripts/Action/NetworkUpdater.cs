/*
 * Each physics step, the local player's copy sends its transform to the server through an RPC, and
 * the server writes it onto its own copy. Offline play and copies not owned by the local player
 * send nothing.
 */
using Unity.Netcode;
using UnityEngine;

public class NetworkUpdater : NetworkBehaviour
{
    [SerializeField] bool _inLocalSpace;

    void FixedUpdate()
    {
        if (Utils.IsOffline) return;

        if (!IsLocalPlayer) return;

        // The serialized flag chooses local or world space both when reading here and when
        // applying on the server, so a parent's offset is never mixed into the pose.
        Vector3 position = _inLocalSpace ? transform.localPosition : transform.position;
        Quaternion rotation = _inLocalSpace ? transform.localRotation : transform.rotation;
        UpdateTransformServerRpc(position, rotation);
    }

    [ServerRpc]
    void UpdateTransformServerRpc(Vector3 position, Quaternion rotation)
    {
        var networkManager = NetworkManager;
        if (networkManager == null || !networkManager.IsListening) return;

        if (networkManager.IsServer || networkManager.IsHost)
        {
            if (_inLocalSpace)
                transform.SetLocalPositionAndRotation(position, rotation);
            else
                transform.SetPositionAndRotation(position, rotation);
        }
    }
}
