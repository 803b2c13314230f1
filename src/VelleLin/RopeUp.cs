/*
 * DragUp only writes "up" to the Unity console.
 */
using UnityEngine;

public class RopeUp : MonoBehaviour
{
    private Rigidbody rb;

    public void DragUp()
    {
        Debug.Log("up");
    }
}
