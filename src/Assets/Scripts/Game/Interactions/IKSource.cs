/*
 * Holds the left and right source objects for other components to read.
 */
using UnityEngine;

public class IKSource : MonoBehaviour
{
    public GameObject leftSource;
    public GameObject rightSource;
}
