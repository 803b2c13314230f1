using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.XR.Interaction.Toolkit;

/// <summary>
/// This class creates an option menu for the player with a range of customization options and tools.
/// </summary>
public class Options_UI : MonoBehaviour
{
    [SerializeField] private PlayerData _data;

    [SerializeField] private GameObject _optionsTemplate;
    [SerializeField] private GameObject _goProTemplate;
    [SerializeField] private GameObject _debugView;

    // LCK Service helper template
    [SerializeField] private GameObject _lckServiceHelperTemplate;

    private GameObject _goPro;
    private GameObject _options;

    private XRGrabInteractable _goProInteractable;

    private void Awake()
    {
        // Disabling stops FixedUpdate on the server, so the menu logic runs only on clients.
        if (Utils.IsServer)
            enabled = false;
    }

    private void FixedUpdate()
    {
        if (Utils.IsServer)
            return;

        TryDestroyOptions();
    }

    /// <summary>
    /// Try to destroy _options if the camera is too far from it.
    /// </summary>
    private void TryDestroyOptions()
    {
        // The menu is removed once the camera is more than 2 units away.
        if (_options != null && Vector3.Distance(_options.transform.position, _data.camera.transform.position) > 2f)
        {
            Destroy(_options);
        }
    }

    /// <summary>
    /// Create the options menu by instantiating a new options object at the current position, 
    /// and making it look at the player's camera.
    /// </summary>
    /// <remarks>
    /// If the options object already exists, simply update its position and orientation.
    /// </remarks>
    public void CreateOptionsMenu()
    {
        if (_options == null)
        {
            _options = Instantiate(_optionsTemplate);
            _options.transform.position = transform.position;
            _options.transform.LookAt(_data.camera.transform.position);
        }
        else
        {
            _options.transform.position = transform.position;
            _options.transform.LookAt(_data.camera.transform.position);
        }
    }

    /// <summary>
    /// Creates a GoPro object by adding a LckServiceHelper, instantiating the GoPro template, 
    /// and initializing an LckVisibility component if it exists.
    /// </summary>
    /// <remarks>
    /// If a GoPro object already exists, it teleports it to the starting position.
    /// </remarks>
    public void CreateGoPro()
    {
        if (_goPro != null)
        {
            TPGoProToStart();
        }
        else
        {
            // The helper is parented to this object. The GoPro is created only inside the
            // Utils.W2Frames callback, after the helper exists.
            var lckService = Instantiate(_lckServiceHelperTemplate);
            lckService.transform.SetParent(transform);

            Utils.W2Frames(() =>
            {
                _goPro = Instantiate(_goProTemplate);
                _goProInteractable = _goPro.GetComponent<XRGrabInteractable>();

                if (_goPro.TryGetComponent(out LckVisibility lckVisibility))
                {
                    lckVisibility.Init(_data.Player);
                }

                TPGoProToStart();
            });
        }
    }

    /// <summary>
    /// Teleports a GoPro object to a specific position in front of the player's camera.
    /// </summary>
    private void TPGoProToStart()
    {
        // Any current grab is cancelled first, so a held GoPro does not stay attached to the hand
        // after the move.
        if (_goProInteractable != null)
        {
            Utils.CancelSelection(_goProInteractable);
        }

        var playerHead = _data.camera.transform;

        // Calculate the offset for the Y-axis and Z-axis based on the player's scale
        float yOffset = 0.3f * _data.transform.localScale.x;
        // Offsets follow the player's X scale: scale 1 gives 0.3 down and 0.5 forward, and scale 2
        // gives 0.6 and 1.0.
        float zOffset = 0.5f * _data.transform.localScale.x;

        // Calculate the new position for the GoPro object
        Vector3 newPos = new Vector3(playerHead.position.x, playerHead.position.y - yOffset, playerHead.position.z) + playerHead.forward * zOffset;

        // Set the GoPro object's position and rotation
        _goPro.transform.SetPositionAndRotation(newPos, Quaternion.identity);
        // The rotation is reset, then the forward direction is copied from the camera so the GoPro
        // faces where the head looks.
        _goPro.transform.forward = _data.camera.transform.forward;
    }

    public void ToggleDebugView()
    {
        _debugView.SetActive(!_debugView.activeSelf);
    }
}
