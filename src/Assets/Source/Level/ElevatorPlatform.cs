/*
 * Each physics step reads this object's position, retargets to the other end when it equals point
 * A or B (Unity's approximate Vector3 equality), and moves the platform rigidbody toward the
 * target at one unit per second.
 */
using UnityEngine;

public class ElevatorPlatform : MonoBehaviour
{
    public Transform pointA;
    public Transform pointB;
    public Rigidbody platform;

    private Vector3 targetPos;

    private void Start()
    {
        targetPos = pointB.position;
    }

    private void FixedUpdate()
    {
        Vector3 pos = transform.position;

        if (pos == pointA.position)
        {
            targetPos = pointB.position;
        }
        else if (pos == pointB.position)
        {
            targetPos = pointA.position;
        }

        platform.MovePosition(Vector3.MoveTowards(pos, targetPos, Time.deltaTime));
    }
}
