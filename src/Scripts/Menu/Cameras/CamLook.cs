/*
 * Rotates a camera from the "Cam Look" action of the "XRI HMD" input map when keyboard input is
 * preferred, in place of the tracked pose driver. Awake enables the action asset and caches that
 * map. Start then does one of two things: it switches the tracked pose driver off and arms look
 * control, or it disables this component outright so that Update never runs.
 */
using NaughtyAttributes;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SpatialTracking;

public class CamLook : MonoBehaviour
{
    [SerializeField, Expandable] private Preferences _buildPrefs;
    [SerializeField] private InputActionAsset Actions;

    [SerializeField] float _verticalSensitivity;
    [SerializeField] float _horizontalSensitivity;
    [SerializeField] private Camera _camera;
    [SerializeField] private TrackedPoseDriver _trackedPoseDriver;
    [SerializeField] private bool _disableTPDInEditor;

    private InputActionMap _mapHMD;
    private bool _enabled;

    private void Awake()
    {
        Actions.Enable();
        _mapHMD = Actions.FindActionMap("XRI HMD");
    }

    private void Start()
    {
        if (_buildPrefs.UseKeyboardInput)
        {
            SetState(false);
        }
        else
        {
            enabled = false;
        }
    }

    private void SetState(bool state)
    {
        _trackedPoseDriver.enabled = state;

        // The look flag flips 0.25 s after the driver change and is set to the inverse of the
        // driver state. Until then the default false keeps Update idle.
        Utils.WaitAndPerform(0.25f, () => 
        {
            _enabled = !state;
        }, false);
    }

    private void Update()
    {
        if (!_enabled)
        {
            return;
        }

        Vector2 value = _mapHMD.FindAction("Cam Look").ReadValue<Vector2>();

        // Input is scaled per second by Time.deltaTime. The vertical axis is negated because a
        // positive angle about local right pitches the view down.
        float deltaV = value.y * -1 * _verticalSensitivity * Time.deltaTime;
        float deltaH = value.x * +1 * _horizontalSensitivity * Time.deltaTime;

        Quaternion currentRotation = _camera.transform.localRotation;

        Quaternion deltaQuat1 = Quaternion.AngleAxis(deltaH, Vector3.up);
        Quaternion deltaQuat2 = Quaternion.AngleAxis(deltaV, Vector3.right);

        // Pitch is applied before yaw, both in local space. Quaternion products do not commute, so
        // swapping these two lines changes the resulting orientation.
        currentRotation *= deltaQuat2;
        currentRotation *= deltaQuat1;
        _camera.transform.localRotation = currentRotation;

        // Clearing the world roll after each step stops the combined pitch and yaw from
        // accumulating a sideways tilt.
        Vector3 angles = _camera.transform.rotation.eulerAngles; angles.z = 0;
        _camera.transform.rotation = Quaternion.Euler(angles);
    }
}
