/*
 * Places this socket holder around the player each LateUpdate, using the root collider position,
 * the target's height and the target's heading. The percent sliders become fractions of player
 * height in OnValidate and Start: height 1.8 with 20 % gives 0.36.
 */
using UnityEngine;

public class Sockets : MonoBehaviour
{
    [SerializeField] private PlayerData _data;
    [SerializeField] private Transform _target;
    [SerializeField] private AnimationCurve _curve;
    [SerializeField, Range(0, 100), Tooltip("Percent from player height")] private float _maxZOffset;
    [SerializeField, Range(0, 100), Tooltip("Percent from player height")] private float _maxYOffset;

    private float _maxZ;
    private float _maxY;
    
    private void OnValidate() 
    {
        _maxZ = _maxZOffset / 100f;
        _maxY = _maxYOffset / 100f;
    }
    
    private void Start()
    {
        _maxZ = _maxZOffset / 100f;
        _maxY = _maxYOffset / 100f;
    }

    private void LateUpdate()
    {
        var rootPos = _data.rootCollider.transform.position;
        var maxZ = _data.Player.playerHeight * _maxZ;
        var maxY = _data.Player.playerHeight * _maxY;
        // Order matters. UpdateZ rewrites the whole position, then UpdateY may replace y, then
        // UpdateX replaces x. The facing is set last, so UpdateZ uses last frame's forward.
        if (transform.position.y < _target.transform.position.y)
        {
            UpdateZ(rootPos, maxZ);
        }
        // Compares the target's local height with the world-length maxY.
        if (_target.transform.localPosition.y > maxY)
        {
            UpdateY(maxY);
        }
        UpdateX(rootPos);
        UpdateForward();
    }

    private void UpdateForward()
    {
        var forward = _target.transform.forward;
        forward.y = 0;
        transform.forward = forward;
    }
    
    private void UpdateX(Vector3 rootPos)
    {
        var targetPos = _target.transform.position;
        targetPos.y = transform.position.y;
        targetPos.z = transform.position.z;
        var diff = targetPos - transform.position;
        var magnitude = diff.magnitude;
        // dx is 0.3 when own x is 1 and the target's x is 1.3; the sign flips it, so x becomes
        // root x − 0.3.
        if (diff.x > 0)
        {
            magnitude *= -1;
        }

        var pos = transform.position;
        pos.x = rootPos.x + magnitude;
        transform.position = pos;
    }

    private void UpdateY(float maxY)
    {
        var pos = transform.position;
        // Holds the socket maxY below the target's world height.
        pos.y = _target.transform.position.y - maxY;
        transform.position = pos;
    }

    private void UpdateZ(Vector3 rootPos, float maxZ)
    {
        // Target height as a fraction of player height feeds the curve, and the remap arguments
        // run from 0..1 to maxZ..0.
        var f = _target.transform.localPosition.y / _data.Player.playerHeight;
        var z = _curve.Evaluate(f);
        z = Utils.Remap(z, 0, 1, maxZ, 0);
        // Sets all three axes from the root, so y also drops to the root's height unless UpdateY
        // follows.
        transform.position = rootPos - transform.forward * z;
    }
}
