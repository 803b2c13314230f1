/*
 * Enables the collider only while this object is within distance of the player's camera, checked
 * every physics step.
 */
using UnityEngine;

public class HandsCollisionBoundary : MonoBehaviour
{
    public PlayerData data;
    public Collider col;
    public float distance;
    
    void FixedUpdate()
    {
        if (Vector3.Distance(data.camera.transform.position, transform.position) > distance)
            col.enabled = false;
        else
            col.enabled = true;
    }
}
