/*
 * Puts the player back at a start point and start scale. This happens when the player's scale
 * differs from _startScale and the camera stays pitched above _resetAngle for _timeToReset seconds
 * without a break. Init must run first; until it finds PlayerData on the root, Update does
 * nothing. Any frame the view check fails sets the timer back to zero.
 */
using UnityEngine;

public class LayoutEditorPlayerReset : MonoBehaviour
{
    private Transform _startPoint;
    private float _startScale;
    private float _resetAngle;
    private float _timeToReset;

    private PlayerData _data;
    private float _passedTime;

    public void Init(Transform startPoint, float startScale, float resetAngle, float timeToReset)
    {
        _startPoint = startPoint;
        _startScale = startScale;
        _resetAngle = resetAngle;
        _timeToReset = timeToReset;
        _data = transform.root.GetComponent<PlayerData>();
    }

    private void Update()
    {
        if (_data == null) return;

        if (ResetRequired())
        {
            if (CheckView())
            {
                if (_passedTime >= _timeToReset)
                {
                    _passedTime = 0;
                    PerformReset();
                }
                else
                {
                    _passedTime += Time.deltaTime;
                }
            }
            else _passedTime = 0;
        }
    }

    private bool ResetRequired()
    {
        // Compares only the x scale, and exactly, so any tiny difference counts as needing a
        // reset.
        if (_data.transform.localScale.x == _startScale) return false;
        return true;
    }

    private void PerformReset()
    {
        _data.transform.localScale = Vector3.one * _startScale;
        _data.transform.position = _startPoint.position;
    }

    private bool CheckView()
    {
        Vector3 forTarget = _data.camera.transform.forward;

        Vector3 forTarget2d = forTarget;
        forTarget2d.y = 0;

        // This is the angle between the camera forward and its horizontal projection, in degrees.
        // For example, looking up at 60° gives 60, which passes a _resetAngle of 45. Looking
        // straight up or down gives a zero-length projection, the result is NaN, and the check
        // returns false.
        float angle = Mathf.Acos(Vector3.Dot(forTarget, forTarget2d) / (forTarget2d.magnitude * forTarget.magnitude)) * Mathf.Rad2Deg;

        // Looking down makes the angle negative, so a positive _resetAngle is passed only when
        // looking up.
        if (forTarget.y < 0) angle *= -1;

        return angle > _resetAngle;
    }
}
