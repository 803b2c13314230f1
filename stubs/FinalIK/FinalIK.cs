// Stand-in for Final IK (RootMotion.FinalIK): the VRIK component and its solver as plain values; no IK is solved.
using UnityEngine;

namespace RootMotion.FinalIK
{
    public class IKSolver
    {
        private float _positionWeight = 1f;

        public void SetIKPositionWeight(float weight) => _positionWeight = Mathf.Clamp01(weight);

        public float GetIKPositionWeight() => _positionWeight;
    }

    public class IKSolverVR : IKSolver
    {
        public class VirtualBone
        {
            /// <summary>
            /// This stub never updates it, while Final IK refills it from the bones on every solver
            /// update.
            /// </summary>
            public Vector3 readPosition;
            public Quaternion readRotation = Quaternion.identity;
        }

        public class Spine
        {
            public VirtualBone[] bones = { new VirtualBone(), new VirtualBone(), new VirtualBone(), new VirtualBone() };
        }

        public class Locomotion
        {
            public float weight = 1f;
        }

        public Spine spine = new Spine();
        public Locomotion locomotion = new Locomotion();
    }

    public class VRIK : MonoBehaviour
    {
        public IKSolverVR solver = new IKSolverVR();
    }
}
