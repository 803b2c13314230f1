/*
 * Each physics step casts a ray from origin along this object's forward axis and, on a hit, places
 * the point marker on the surface, lifted by SurfaceOffset and turned to face along the surface
 * normal.
 */
using UnityEngine;

public class Laser_Sight : MonoBehaviour
{
    public GameObject point;
    public Transform origin;
    public float SurfaceOffset;
    public float Distance;
    public LayerMask layerMask;

    private void FixedUpdate()
    {
        RaycastHit hit;

        if (Physics.Raycast(origin.transform.position, transform.forward, out hit, Distance, layerMask))
        {
            // Hit distance becomes the marker's uniform scale: a hit at 0.4 gives 1, one at 5
            // gives 3.
            float clampedDistance = Mathf.Clamp(hit.distance, 1, 3);
            point.transform.localScale = new Vector3(clampedDistance, clampedDistance, clampedDistance);
            point.transform.position = hit.point;
            point.transform.position += hit.normal * SurfaceOffset;
            point.transform.forward = hit.normal;
        }
    }
}
