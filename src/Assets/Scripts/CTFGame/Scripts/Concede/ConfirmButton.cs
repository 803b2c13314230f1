/*
 * Implements a hold-to-confirm button. Pointer down starts a timer in Update that fills the
 * indicator from 0 to 1 over `_timeToInteract` seconds. Releasing early resets the timer and fill.
 * Reaching the time invokes InteractionHappened once, then resets.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class ConfirmButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    [SerializeField]
    private float _timeToInteract;

    [SerializeField]
    private Image _interactionIndicator;

    public UnityEvent InteractionHappened;

    private float _timePassed;
    private bool _pressed = false;

    public void OnPointerDown(PointerEventData data)
    {
        _pressed = true;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        ResetValues();
        _pressed = false;
    }

    private void Update()
    {
        if(!_pressed)
        {
            return;
        }
        // The check runs before the increment, so the event fires on the frame after the time is
        // reached. With `_timeToInteract` of 0, it fires on the first Update after the press.
        if(_timePassed >= _timeToInteract)
        {
            InteractionHappened?.Invoke();
            ResetValues();
            _pressed = false;
        }
        else
        {
            _timePassed += Time.deltaTime;
            // Example: 0.5 s into a 2 s hold gives a fill of 0.25.
            _interactionIndicator.fillAmount = _timePassed / _timeToInteract;
        }
    }

    private void ResetValues()
    {
        _timePassed = 0;
        _interactionIndicator.fillAmount = 0;
    }
}
