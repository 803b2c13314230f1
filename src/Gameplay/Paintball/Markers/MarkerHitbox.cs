/*
 * Turns the player's marker hitbox colliders on only while the marker is within _workDistance of
 * the head. Each physics step, it either copies the marker's pose or disables the colliders and
 * parks the object at the world origin. The colliders are gathered once in Awake.
 */
using UnityEngine;

public class MarkerHitbox : MonoBehaviour
{
    [SerializeField]
    private PlayerData _data;

    [SerializeField]
    private float _workDistance = 2;

    private Collider[] _hitboxes;

    /// <summary>
    /// _state starts true so that UpdateState(false) in Awake passes the early-out and really
    /// disables the colliders.
    /// </summary>
    private bool _state = true;

    private void Awake()
    {
        _hitboxes = GetComponentsInChildren<Collider>();
        UpdateState(false);
    }

    private void FixedUpdate()
    {
        if (_data.Player.Marker == null)
        {
            return;
        }

        var head = _data.headConstraint.transform;
        // The check is inclusive: exactly _workDistance (default 2) still counts as near.
        if (Utils.DistanceTo(_data.Player.Marker.transform, head) <= _workDistance)
        {
            UpdateState(true);
            SnapToMarker();
        }
        else
        {
            UpdateState(false);
            transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        }
    }

    private void SnapToMarker()
    {
        transform.position = _data.Player.Marker.transform.position;
        transform.rotation = _data.Player.Marker.transform.rotation;
    }

    private void UpdateState(bool state)
    {
        // Returning early when nothing changed skips the collider loop on every unchanged step.
        if (_state == state)
        {
            return;
        }

        _state = state;
        for (var i = 0; i < _hitboxes.Length; i++)
        {
            _hitboxes[i].enabled = state;
        }
    }
}
