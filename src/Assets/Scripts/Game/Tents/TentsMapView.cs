/*
 * Turns off the _rtCamera object at start when running offline.
 */
using UnityEngine;

public class TentsMapView : MonoBehaviour
{
    [SerializeField] private Camera _rtCamera;

    private void Start()
    {
        if (Utils.IsOffline)
            _rtCamera.gameObject.SetActive(false);
    }
}
