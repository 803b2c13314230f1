/*
 * Drives a rigidbody to track _target's position and rotation on each physics step while it moves
 * with the player's body. While it touches something and canPush is set, it pushes the player.
 */
using UnityEngine;

public class RigidbodyFollow : MonoBehaviour
{
    public PlayerData _data;
    public Transform _target;
    public float speed;
    public bool canPush = true;
    public Rigidbody _rb;
    public float pushForce;
    private void Start()
    {
        _rb.maxAngularVelocity = 20f;
    }

    private void FixedUpdate() 
    {
        FollowTarget();
    }

    private void OnCollisionStay(Collision collision)
    {
        if(canPush)
        {
            Vector3 forceDirection = _target.position - _rb.position;
            _data.Rb.AddForce(-forceDirection * pushForce);
            if (!_data.Rb.isKinematic)
                _data.Rb.velocity = Vector3.zero;
        }
    }
    private void FollowTarget()
    {
        Vector3 forceDirection = _target.position - _rb.position;
        _rb.MoveRotation(_target.rotation);
        // The VelocityChange force is applied during the physics step, after the velocity set
        // below. The body therefore moves at the player's velocity plus the offset times speed.
        _rb.AddForce(forceDirection * speed, ForceMode.VelocityChange);
        _rb.velocity = Vector3.zero;
        _rb.velocity += _data.Rb.velocity;
        _rb.angularVelocity = Vector3.zero;
    }
}
