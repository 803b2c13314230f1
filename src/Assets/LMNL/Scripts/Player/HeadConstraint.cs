/*
 * Each frame places this transform at the target's position plus a world-space offset and copies
 * the target's pitch and roll. It copies yaw only while its own pitch is more than 20 degrees from
 * both _xAngleRange and 360 − _xAngleRange.
 */
using UnityEngine;

public class HeadConstraint : MonoBehaviour
{
    [SerializeField] private Transform _target;
    [SerializeField] private Vector3 _positionOffset;
    [SerializeField] private float _xAngleRange;

    private bool _trackYRot = false;

    private void Update()
    {
        TrackPosition();
        TrackRotation();
    }

    private void TrackPosition()
    {
        transform.position = _positionOffset + _target.position;
    }

    private void TrackRotation()
    {
        // The check reads last frame's pitch, since rot.x isn't updated until after it.
        _trackYRot = CheckRotation();
        Vector3 rot = transform.rotation.eulerAngles;
        rot.x = _target.rotation.eulerAngles.x;
        if (_trackYRot)
        {
            rot.y = _target.rotation.eulerAngles.y;
        }
        rot.z = _target.rotation.eulerAngles.z;
        transform.rotation = Quaternion.Euler(rot);
    }

    private bool CheckRotation()
    {
        float x = Mathf.Abs(transform.rotation.eulerAngles.x);
        float range = Mathf.Abs(x - _xAngleRange);
        // Example: _xAngleRange 90 and pitch 80 give range 10, which is within 20, so yaw stays
        // frozen.
        float oppRange = Mathf.Abs(x - (360-_xAngleRange));
        float limit = 20;
        if (range <= limit || oppRange <= limit)
        {
            return false;
        }
        return true;
    }
}
