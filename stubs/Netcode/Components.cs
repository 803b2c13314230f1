// Stand-in for Unity Netcode for GameObjects (Unity.Netcode.Components): NetworkTransform, NetworkAnimator, NetworkRigidbody (one process: the state is the local transform/animator).
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        public bool SyncPositionX = true, SyncPositionY = true, SyncPositionZ = true;
        public bool SyncRotAngleX = true, SyncRotAngleY = true, SyncRotAngleZ = true;
        public bool SyncScaleX = true, SyncScaleY = true, SyncScaleZ = true;
        public bool InLocalSpace;
        public bool Interpolate = true;

        protected virtual bool OnIsServerAuthoritative() => true;

        /// <summary>
        /// Here the transform is set at once whatever teleportDisabled or Interpolate say, with no
        /// spawn or authority check; in NGO, non-teleport state is interpolated on the other
        /// instances.
        /// </summary>
        public void SetState(Vector3? posIn = null, Quaternion? rotIn = null, Vector3? scaleIn = null, bool teleportDisabled = true)
        {
            if (posIn.HasValue)
            {
                if (InLocalSpace) transform.localPosition = posIn.Value;
                else transform.position = posIn.Value;
            }
            if (rotIn.HasValue)
            {
                if (InLocalSpace) transform.localRotation = rotIn.Value;
                else transform.rotation = rotIn.Value;
            }
            if (scaleIn.HasValue) transform.localScale = scaleIn.Value;
        }

        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale) => SetState(newPosition, newRotation, newScale, false);

        protected void TryCommitTransformToServer(Transform transformToCommit, double dirtyTime)
        {
            if (transformToCommit != transform) SetState(InLocalSpace ? transformToCommit.localPosition : transformToCommit.position,
                InLocalSpace ? transformToCommit.localRotation : transformToCommit.rotation, transformToCommit.localScale);
        }
    }

    public class NetworkAnimator : NetworkBehaviour
    {
        public Animator Animator;

        protected virtual bool OnIsServerAuthoritative() => true;

        public void SetTrigger(string triggerName) => Animator.SetTrigger(triggerName);
    }

    public class NetworkRigidbody : NetworkBehaviour
    {
    }
}
