/*
 * Keeps a copy of _template available at the socket. When the socket holds nothing and no spawned
 * copy is pending, a new one is spawned at the socket's position, and a selection in the socket
 * clears the pending copy.
 */
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class Torba : MonoBehaviour
{
    [SerializeField] private GameObject _template;
    [SerializeField] private XRSocketInteractor _socket;

    private GameObject _pending;

    private void Update()
    {
        if (_socket.interactablesSelected.Count > 0)
        {
            _pending = null;
            return;
        }

        if (_pending != null)
            return;

        Spawn();
    }

    private void Spawn()
    {
        _pending = Instantiate(_template, _socket.transform.position, Quaternion.identity);
    }
}
