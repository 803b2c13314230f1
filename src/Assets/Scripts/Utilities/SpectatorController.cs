/*
 * Flies a spectator by adding a Rigidbody on activation and pushing it with velocity-change forces
 * read from input actions. When no tracked pose driver is active, it also turns the camera from a
 * look action. UpdateActiveState(true) must run first, because it fetches the action maps that the
 * lazy SetupActions later reads. Without PlayerData, only the "XRI HMD" map of the serialized
 * asset is used. With PlayerData, the mover's maps add its primary-input move and sprint from both
 * hands.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SpatialTracking;

public class SpectatorController : MonoBehaviour
{
    [SerializeField] private PlayerData _data;
    [SerializeField] private InputActionAsset _actions;
    [SerializeField] private Camera _camera;
    [SerializeField] private TrackedPoseDriver _trackedPoseDriver;
    [SerializeField] private float _speed;
    [SerializeField] private float _sprintSpeed;
    [SerializeField] private float _drag;
    [SerializeField] private float _verticalSensitivity;
    [SerializeField] private float _horizontalSensitivity;
    [SerializeField, SnapRange(1f, 30f, 0.5f)] private float _camLookRotSpeed;

    private const string _logStart = "[SpectatorController]";
    private readonly List<InputAction> _moveActions = new();
    private readonly List<InputAction> _sprintActions = new();
    
    private Rigidbody _rb;
    private bool _active = false;
    private bool _moveActive;
    private bool _useCamLook;
    
    private InputActionMap _XRIHMD;
    private InputActionMap _XRILeftHand;
    private InputActionMap _XRIRightHand;
    
    private InputAction _elevateAction;
    private InputAction _camLookAction;
    
    /// <summary>
    /// Dereferences _data, so callers check PlayerDataAvailable first, as the short-circuit in
    /// FixedUpdate does.
    /// </summary>
    private PlayerMover Mover => _data.Mover;
    private bool PlayerDataAvailable => _data != null;

    private void FixedUpdate()
    {
        if (!_active || !_moveActive) return;

        if (_rb == null) return;
        
        // Movement pauses while the player mover is in its menu state.
        if (PlayerDataAvailable && Mover.InMenuState) return;

        // Setup happens lazily here and the step returns, so movement starts on the next physics
        // step.
        if (_moveActions.Count == 0 || _moveActions[0] == null)
        {
            SetupActions();
            return;
        }
        // A disabled first move action makes the maps be fetched again, and this physics step is
        // skipped.
        if (_moveActions[0].enabled == false)
        {
            SetupActionMaps();
            return;
        }

        MovePosition();
    }
    
    private void Update()
    {
        if (_useCamLook)
        {
            if (_camLookAction == null)
            {
                SetupActions();
                return;
            }
            UseCamLook();
        }
    }

    private void MovePosition()
    {
        var direction = Vector2.zero;
        for (int i = 0; i < _moveActions.Count; i++)
        {
            direction += _moveActions[i].ReadValue<Vector2>();
        }
        // Sums every device's stick and caps the length at 1: (1,0) plus (0,1) becomes about
        // (0.707, 0.707).
        direction = Vector2.ClampMagnitude(direction, 1);
        
        var elevate = _elevateAction.ReadValue<float>();

        // Any one sprint action above zero switches to sprint speed.
        var sprint = false;
        for (int i = 0; i < _sprintActions.Count; i++)
        {
            if (_sprintActions[i].ReadValue<float>() > 0)
            {
                sprint = true;
                break;
            }
        }

        var speed = sprint ? _sprintSpeed : _speed;

        var forward = _camera.transform.forward;
        // The flattened forward is not renormalised, so its length, the cosine of the camera
        // pitch, scales forward thrust.
        forward.y = 0;
        // Each step adds speed times fixedDeltaTime to velocity, e.g. 10 × 0.02 = 0.2 m/s, and the
        // Rigidbody drag set on activation limits the top speed.
        _rb.AddForce(forward * (direction.y * speed * Time.fixedDeltaTime), ForceMode.VelocityChange);
        _rb.AddForce(_camera.transform.right * (direction.x * speed * Time.fixedDeltaTime), ForceMode.VelocityChange);
        _rb.AddForce(Vector3.up * (elevate * speed * Time.fixedDeltaTime), ForceMode.VelocityChange);
    }
    
    private void UseCamLook()
    {
        var lookData = _camLookAction.ReadValue<Vector2>();
        // Stick y is inverted; each factor is in degrees for this frame, sensitivity times input
        // times deltaTime.
        var verticalFactor = lookData.y * -1 * _verticalSensitivity * Time.deltaTime;
        var horizontalFactor = lookData.x * 1 * _horizontalSensitivity * Time.deltaTime;

        var cameraRotation = _camera.transform.localRotation;
        var horizontalRot = Quaternion.AngleAxis(horizontalFactor, Vector3.up);
        var verticalRot = Quaternion.AngleAxis(verticalFactor, Vector3.right);
        
        // Both rotations are post-multiplied, so pitch turns about the camera's local right axis
        // and yaw about its local up axis.
        cameraRotation *= verticalRot;
        cameraRotation *= horizontalRot;
        
        // Eases toward the target with t = _camLookRotSpeed × deltaTime, e.g. 10 × 0.016 = 0.16 of
        // the gap per frame.
        _camera.transform.localRotation =
            Quaternion.Lerp(_camera.transform.localRotation, cameraRotation, _camLookRotSpeed * Time.deltaTime);

        var euler = _camera.transform.rotation.eulerAngles;
        // Отключение вращения по оси z
        euler.z = 0f;
        _camera.transform.rotation = Quaternion.Euler(euler);
    }

    public void UpdateMoveState(bool state) => _moveActive = state;

    /// <summary>
    /// Enables the spectator collider to match the state. Activation fetches the maps and adds and
    /// configures a fresh Rigidbody. Deactivation stops movement and destroys that Rigidbody.
    /// </summary>
    public void UpdateActiveState(bool state)
    {
        _active = state;

        if (PlayerDataAvailable)
        {
            _data.SpectatorCollider.enabled = state;
        }
        
        if (_active == true)
        {
            // Holds _active false while the body is built and sets it true only once configuration
            // is complete.
            _active = false;
            SetupActionMaps();
            _rb = gameObject.AddComponent<Rigidbody>();
            _rb.isKinematic = false;
            _rb.useGravity = false;
            _rb.interpolation = RigidbodyInterpolation.Interpolate;
            _rb.constraints = RigidbodyConstraints.FreezeRotation;
            _rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
            _rb.drag = _drag;
            // Mouse or stick look is used only when no tracked pose driver is present or it is
            // disabled.
            _useCamLook = _trackedPoseDriver == null || _trackedPoseDriver.enabled == false;
            _moveActive = true;
            _active = true;
        }
        else
        {
            _moveActive = false;
            Destroy(_rb);
        }
    }
    
    private void SetupActionMaps()
    {
        // Without PlayerData, the whole serialized asset is enabled and the hand maps stay null,
        // which is why SetupActions returns before touching them.
        if (PlayerDataAvailable == false)
        {
            _actions.Enable();
            _XRIHMD = _actions.FindActionMap("XRI HMD");
            return;
        }

        _XRIHMD = Mover.XRIHMDMap;
        _XRILeftHand = Mover.LeftHandMap;
        _XRIRightHand = Mover.RightHandMap;
    }

    private void SetupActions()
    {
        // Clearing first keeps repeated setup calls from piling up duplicate actions.
        _moveActions.Clear();
        _sprintActions.Clear();

        var map = _XRIHMD;
        _moveActions.Add(map.FindAction("Move"));
        _elevateAction = map.FindAction("Elevate");
        _camLookAction = map.FindAction("Cam Look");

        if (PlayerDataAvailable == false)
        {
            _sprintActions.Add(map.FindAction("Sprint"));
            return;
        }

        _moveActions.Add(_data.Mover.XRIPrimaryInput.FindAction("Move"));
        
        map = _XRIRightHand;
        _sprintActions.Add(map.FindAction("Sprint"));
        
        map = _XRILeftHand;
        _sprintActions.Add(map.FindAction("Sprint"));
    }
}
