/*
 * Each physics step, shows Models[0] when the main camera is within distance (inclusive) and
 * Models[1] beyond it, disabling the other.
 */
using UnityEngine;

public class Custom_LOD_Group : MonoBehaviour
{   public int distance;
    public MeshRenderer[] Models = new MeshRenderer[2];
    private float currentDistance;

    void FixedUpdate()
    {
        currentDistance = Vector3.Distance(Camera.main.transform.position, gameObject.transform.position);

        if(currentDistance <= distance)
        {
            Models[0].enabled = true;
            Models[1].enabled = false;
        }
        else
        {
            Models[0].enabled = false;
            Models[1].enabled = true;
        }
    }
}
