/*
 * Invokes `enter` after an object whose root layer is in the mask has stayed inside the trigger
 * for waitSeconds. Any masked object leaving cancels the timer.
 */
using UnityEngine;
using UnityEngine.Events;

public class PointTrigger : MonoBehaviour
{
    public LayerMask mask;
    public int waitSeconds;
    public UnityEvent enter;

    private bool _timerActive;
    private float _nextTimeThreshold;

    private void OnTriggerEnter(Collider other)
    {
        // The root object's layer is tested, so child colliders count by their root's layer.
        if (!Utils.HasLayer(mask, other.transform.root.gameObject.layer))
        {
            return;
        }

        if (_timerActive)
        {
            // A second entry does not restart a running timer.
            return;
        }

        _timerActive = true;
        _nextTimeThreshold = Time.time + waitSeconds;
    }

    private void Update()
    {
        if (!_timerActive)
        {
            return;
        }

        // The strict comparison fires on the first frame after the threshold, then turns the timer
        // off, so an object that stays inside does not trigger again.
        if (Time.time > _nextTimeThreshold)
        {
            _timerActive = false;
            enter.Invoke();
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (!Utils.HasLayer(mask, other.transform.root.gameObject.layer))
        {
            return;
        }

        // Any masked exit cancels the timer, even while other masked objects remain inside.
        _timerActive = false;
    }
}
