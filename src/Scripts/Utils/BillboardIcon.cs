/*
 * Makes an icon face the main camera, hide past a distance and grow with distance, on clients
 * only; servers skip all work.
 */
using NaughtyAttributes;
using UnityEngine;
using UnityEngine.UI;

public class BillboardIcon : MonoBehaviour
{
    [SerializeField, MinMaxSlider(0.01f, 5f)] private Vector2 _minMaxScale;
    public GameObject _iconObject;
    public GameObject _container;
    private Camera _mainCamera;
    private float _curScale = 1;

    public bool hideOnDistance;
    public int hideDistance;
    public int spectatorHideDistance;

    public bool _useLookAt;
    public bool _inverseLookAt;

    void Start()
    {
        if (Utils.IsServer)
        {
            return;
        }

        InitCamera();
    }

    void InitCamera()
    {
        _mainCamera = Camera.main;
    }

    void LateUpdate()
    {
        if (Utils.IsServer)
        {
            return;
        }

        // Camera.main may not exist yet, so it is looked up again each frame until found.
        if (_mainCamera == null)
        {
            InitCamera();
            return;
        }

        if (_useLookAt)
        {
            _container.transform.LookAt(_mainCamera.transform.position);
            if (_inverseLookAt)
            {
                _container.transform.forward = -_container.transform.forward;
            }
        }

        if (hideOnDistance)
        {
            // Non-player local types use spectatorHideDistance, and the chosen value is stored
            // back into hideDistance.
            hideDistance = PlayerUtils.LocalPlayerType == PlayerPrefabType.Player ? hideDistance : spectatorHideDistance;
            if (Vector3.Distance(transform.position, _mainCamera.transform.position) > hideDistance)
            {
                if (_iconObject.activeInHierarchy)
                {
                    _iconObject.SetActive(false);
                }
            }
            else
            {
                if (!_iconObject.activeInHierarchy)
                {
                    _iconObject.SetActive(true);
                }
            }
        }

        // Scale grows with distance, reaching the maximum at ten times the maximum scale in world
        // units. Example: range 0.5..2 at 10 units gives t 0.5 and scale 1.25; beyond 20 units
        // Mathf.Lerp clamps to 2.
        float tInt = (Vector3.Distance(transform.position, _mainCamera.transform.position) / (_minMaxScale.y * 10f));
        _curScale = Mathf.Lerp(_minMaxScale.x, _minMaxScale.y, tInt);

        if (_curScale < _minMaxScale.x)
        {
            _curScale = _minMaxScale.x;
        }

        _container.transform.localScale = Vector3.one * _curScale;
    }
}
