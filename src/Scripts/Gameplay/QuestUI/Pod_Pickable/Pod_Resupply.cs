/*
 * A MonoBehaviour whose Start and Update callbacks contain no statements.
 */
using UnityEngine;

public class Pod_Resupply : MonoBehaviour
{
    private void Start()
    {
    }

    private void Update()
    {
    }
}
