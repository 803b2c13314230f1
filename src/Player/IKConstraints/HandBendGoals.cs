/*
 * Each frame, places the left-hand IK target at one of two local offsets. The choice depends on
 * whether the left controller sits in front of a depth plane relative to the player's camera.
 */
using UnityEngine;

public class HandBendGoals : MonoBehaviour
{
    public GameObject leftHandController;
    public GameObject rightHandController;
    public GameObject leftHandTarget;
    public GameObject rightHandTarget;
    public Player _player;
    
    public Vector3 leftFrontOffset;
    public Vector3 leftBackOffset;
    public float cameraPlaneForwardOffset;

    private void Update()
    {
        var localPosition 
            = _player.Data.camera.transform.InverseTransformPoint(leftHandController.transform.position);
        // z in camera space is the depth along the camera's forward axis. With
        // cameraPlaneForwardOffset 0.1, a controller at z 0.3 uses leftFrontOffset and one at z
        // 0.05 uses leftBackOffset.
        if (localPosition.z > cameraPlaneForwardOffset)
            leftHandTarget.transform.localPosition = leftFrontOffset;
        else
            leftHandTarget.transform.localPosition = leftBackOffset;
    }
}
