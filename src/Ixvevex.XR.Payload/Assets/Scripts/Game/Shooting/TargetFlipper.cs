/*
 * Rotates this object pi radians about local up on each collision.
 */
using UnityEngine;

public class TargetFlipper : MonoBehaviour
{
    private void OnCollisionEnter(Collision collision)
    {
        transform.RotateAroundLocal(Vector3.up, Mathf.PI);
    }
}
