/*
 * Every _posSaveDelay seconds of physics time, stores the position if it is above _yThreshold and
 * the clearance check passes, keeping at most _posListCount entries. When the object is at or
 * below the threshold, it moves it back to the oldest stored position.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Saves valid player positions to bring him back on respawn.
/// </summary>
public class FallSaver : MonoBehaviour
{
    [SerializeField]
    private PlayerData _data;

    [SerializeField]
    private float _posSaveDelay;

    [SerializeField]
    private int _posListCount;

    [SerializeField]
    private float _yThreshold;

    private float _passedTime;

    private readonly List<Vector3> _validPositions = new List<Vector3>();

    private void FixedUpdate()
    {
        if (_passedTime >= _posSaveDelay)
        {
            _passedTime = 0;

            var pos = transform.position;

            if (pos.y > _yThreshold)
            {
                if (_data.ClearenceCheck.ReturnState())
                {
                    _validPositions.Add(pos);

                    if (_validPositions.Count > _posListCount)
                    {
                        _validPositions.RemoveAt(0);
                    }
                }
            }
            else if (_validPositions.Count > 0)
            {
                // The oldest entry is used, e.g. with a 0.5 s delay and 4 entries it is up to
                // about 2 s old.
                transform.position = _validPositions[0];
            }

            return;
        }

        _passedTime += Time.deltaTime;
    }
}
