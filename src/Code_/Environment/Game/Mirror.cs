/*
 * Shows the mirror only while the local player is inside its trigger. Awake hides the mirror
 * camera and render object, and a RootCollider entering or leaving turns both on or off. Offline,
 * any player with a RootCollider counts.
 */
using UnityEngine;

public class Mirror : MonoBehaviour
{
    [SerializeField] private Camera _camera;
    [SerializeField] private GameObject _renderObj;

    private void Awake()
    {
        _camera.gameObject.SetActive(false);
        _renderObj.SetActive(false);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!other.TryGetComponent(out RootCollider collider))
            return;

        if (collider.Player.IsLocalPlayer || Utils.IsOffline)
        {
            _camera.gameObject.SetActive(true);
            _renderObj.SetActive(true);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (!other.TryGetComponent(out RootCollider collider))
            return;

        if (collider.Player.IsLocalPlayer || Utils.IsOffline)
        {
            _renderObj.SetActive(false);
            _camera.gameObject.SetActive(false);
        }
    }
}
