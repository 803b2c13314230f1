/*
 * Forwards EventSystem pointer down and up events to two public delegates. They are plain fields,
 * not events, so any holder can replace other subscribers or invoke them directly.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class PointerEventsProvider : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    public UnityAction<PointerEventData> PointerDown;
    public UnityAction<PointerEventData> PointerUp;

    public void OnPointerDown(PointerEventData eventData)
    {
        PointerDown?.Invoke(eventData);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        PointerUp?.Invoke(eventData);
    }
}
