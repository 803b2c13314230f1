/*
 * Copies the read position and rotation of the first spine bone of the VRIK solver onto this
 * transform. It does this in every callback it defines: fixed step, update, late update, post
 * render and animator IK. This keeps the transform matching that bone at each of those stages.
 * OnPostRender only runs on a camera's object, and OnAnimatorIK only runs with an Animator whose
 * IK pass is enabled. The solver's spine must have at least one bone.
 */
using RootMotion.FinalIK;
using UnityEngine;

public class CustomConstraint : MonoBehaviour
{
    [SerializeField]
    private VRIK _vrIK;

    private void FixedUpdate()
    {
        Vector3 position = _vrIK.solver.spine.bones[0].readPosition;
        Quaternion rotation = _vrIK.solver.spine.bones[0].readRotation;

        transform.SetPositionAndRotation(position, rotation);
    }

    private void Update()
    {
        Vector3 position = _vrIK.solver.spine.bones[0].readPosition;
        Quaternion rotation = _vrIK.solver.spine.bones[0].readRotation;

        transform.SetPositionAndRotation(position, rotation);
    }

    private void LateUpdate()
    {
        Vector3 position = _vrIK.solver.spine.bones[0].readPosition;
        Quaternion rotation = _vrIK.solver.spine.bones[0].readRotation;

        transform.SetPositionAndRotation(position, rotation);
    }

    private void OnPostRender()
    {
        Vector3 position = _vrIK.solver.spine.bones[0].readPosition;
        Quaternion rotation = _vrIK.solver.spine.bones[0].readRotation;

        transform.SetPositionAndRotation(position, rotation);
    }

    private void OnAnimatorIK(int layerIndex)
    {
        Vector3 position = _vrIK.solver.spine.bones[0].readPosition;
        Quaternion rotation = _vrIK.solver.spine.bones[0].readRotation;

        transform.SetPositionAndRotation(position, rotation);
    }
}
