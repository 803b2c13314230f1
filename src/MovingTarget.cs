/*
 * Swings the object along local X or Z on a sine wave. Its speed is scaled by a random factor
 * picked once per instance.
 */
using NaughtyAttributes;
using System;
using UnityEngine;

public class MovingTarget : MonoBehaviour
{
    [SerializeField] private bool _active;
    [SerializeField] private Axis _axis;
    [SerializeField] private float _speed;
    [SerializeField] private float _amplitude;

    [SerializeField, MinMaxSlider(0, 2)]
    private Vector2 _speedMultiplier;

    private void Start()
    {
        // With a slider of 0.5 to 1.5 and a speed of 2, the final speed lands between 1 and 3.
        _speed *= UnityEngine.Random.Range(_speedMultiplier.x, _speedMultiplier.y);
    }

    private void FixedUpdate()
    {
        if (!_active) return;

        Vector3 newAxis = transform.localPosition;
        // At sin = 1 with amplitude 0.5, the chosen axis becomes 0.5. The other coordinates keep
        // their values.
        float value = Mathf.Sin(Time.time * _speed) * _amplitude;

        if (_axis == Axis.X)
        {
            newAxis.x = value;
        }
        else
        {
            newAxis.z = value;
        }

        transform.localPosition = newAxis;
    }
}
