/*
 * Each physics step drives the rigidbody to the hand object's world position and rotation through
 * MovePosition and MoveRotation.
 */
using UnityEngine;

public class HandTracker : MonoBehaviour
{
    [SerializeField] private GameObject _handObject;
    [SerializeField] private Rigidbody _rb;

    private void FixedUpdate()
    {
        _rb.MovePosition(_handObject.transform.position);
        _rb.MoveRotation(_handObject.transform.rotation);
    }
}
