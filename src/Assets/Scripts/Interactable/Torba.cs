using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class Torba : MonoBehaviour
{
    [SerializeField] private GameObject _template;
    [SerializeField] private XRSocketInteractor _socket;

    private void Update()
    {
        if (_socket.interactablesSelected.Count > 0)
            return;

        Spawn();
    }

    private void Spawn()
    {
        Instantiate(_template, _socket.transform.position, Quaternion.identity);
    }
}
