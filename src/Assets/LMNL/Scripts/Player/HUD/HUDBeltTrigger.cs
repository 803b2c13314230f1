/*
 * Tracks objects on the "Hands" layer inside this trigger. It raises HandEntered on each entry and
 * AllHandsExited when the list becomes empty.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class HUDBeltTrigger : MonoBehaviour
{
    public event UnityAction HandEntered;
    public event UnityAction AllHandsExited;
    public int HandsCount => _enteredHands.Count;
    private List<GameObject> _enteredHands = new List<GameObject>();

    private void OnTriggerEnter(Collider other)
    {
        if (other.gameObject.layer == LayerMask.NameToLayer("Hands"))
        {
            Logger.Log("HUD belt trigger OnTriggerEnter " + other.gameObject.name);
            // An object that enters twice is stored twice; each exit removes one copy.
            _enteredHands.Add(other.gameObject);
            HandEntered?.Invoke();
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.gameObject.layer == LayerMask.NameToLayer("Hands"))
        {
            Logger.Log("HUD belt trigger OnTriggerExit " + other.gameObject.name);
            _enteredHands.Remove(other.gameObject);
            // This also fires when an unrecorded hand exits while the list is already empty.
            if (_enteredHands.Count == 0)
            {
                AllHandsExited?.Invoke();
            }
        }
    }
}
