/*
 * Copies the followed camera's position and rotation each frame, but only while its pitch lies
 * inside _rotationXBounds. Pitch is mapped to -90..90 by subtracting 360 when it is above 90;
 * outside the bounds this object stays frozen.
 */
using UnityEngine;

public class CameraDummy : MonoBehaviour
{
    [SerializeField] private Camera _cameraToFollow;
    [SerializeField] private Vector2 _rotationXBounds;
    private void Update()
    {
        Vector3 camRot = _cameraToFollow.transform.rotation.eulerAngles;
        if (camRot.x > 90)
        {
            camRot.x -= 360;
        }

        if (camRot.x < _rotationXBounds.x || camRot.x > _rotationXBounds.y) return;

        transform.position = _cameraToFollow.transform.position;
        transform.rotation = _cameraToFollow.transform.rotation;
    }
}
