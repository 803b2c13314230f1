/*
 * Sways an object by tilting it around x and z with the same sine wave while keeping its starting
 * yaw. A random factor from 0.5 to 1.5 per object keeps objects out of step, and with amplitude 5
 * the tilt stays within plus or minus 5 degrees.
 */
using UnityEngine;

public class Tree_Sway : MonoBehaviour
{
    public float swaySpeed;
    public float swayAmplitude;

    private float randomness;

    Quaternion initialRotation;
    void Start()
    {
        randomness = Random.RandomRange(0.5f, 1.5f);
        initialRotation = transform.rotation;
    }

    void FixedUpdate()
    {
        transform.rotation = Quaternion.Euler(Mathf.Sin(Time.time * swaySpeed * randomness) * swayAmplitude, 
            initialRotation.eulerAngles.y, Mathf.Sin(Time.time * swaySpeed * randomness) * swayAmplitude);
    }
}
