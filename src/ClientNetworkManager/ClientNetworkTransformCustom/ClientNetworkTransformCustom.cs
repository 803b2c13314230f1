using Unity.Netcode.Components;
using UnityEngine;

/// <summary>
/// Client authoritative NetworkTransform
/// </summary>
[DisallowMultipleComponent]
public class ClientNetworkTransformCustom : NetworkTransform
{
    protected override bool OnIsServerAuthoritative()
    {
        return false;
    }

    /// <summary>
    /// Used to update the client's position and rotation if the client has
    /// authority while also taking into account if the transform has changed
    /// and should have the server mirror the transform's state.
    /// </summary>
    public void UpdateState()
    {
        // Non-owners do nothing here.
        if (!IsOwner) { return; }
        SetState();
        
        // The current state is committed right away, with 0 passed as the time.
        TryCommitTransformToServer(transform, 0);
    }

    /// <summary>
    /// Only axis groups with at least one synced axis are filled in; null means that group is left
    /// out. Position and rotation follow InLocalSpace, while scale is always local.
    /// </summary>
    private void SetState()
    {
        Vector3? posToSync = null;
        if (SyncPositionX || SyncPositionY || SyncPositionZ)
        {
            posToSync = InLocalSpace ? transform.localPosition : transform.position;
        }
        Quaternion? rotToSync = null;
        if (SyncRotAngleX || SyncRotAngleY || SyncRotAngleZ)
        {
            rotToSync = InLocalSpace ? transform.localRotation : transform.rotation;
        }

        Vector3? scaleToSync = null;
        if (SyncScaleX || SyncScaleY || SyncScaleZ)
        {
            scaleToSync = transform.localScale;
        }

        SetState(posToSync, rotToSync, scaleToSync, true);
    }
}
