/*
 * Lets a desktop user drive the XR rig with keyboard and mouse. Pressing H toggles a mode that
 * disables the camera driver, makes both hand interactors' select trigger sticky and sets fixed
 * camera and hand positions. While the mode is on, each frame on the local or offline player
 * passes the HMD map's Move value to the mover and turns the camera from Cam Look. Unless Y has
 * switched it off, the same frame also eases both hands to a point in front of the camera. Crouch
 * animates the camera height through a coroutine guarded by a flag, and either sprint button
 * lowers the hands. None of this runs on the server or when the build preferences turn keyboard
 * input off.
 */
using System.Collections;
using NaughtyAttributes;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR.Interaction.Toolkit;
using static UnityEngine.XR.Interaction.Toolkit.XRBaseControllerInteractor;

public class KeyboardInput : MonoBehaviour
{
    [SerializeField]
    [ExpandableAttribute]
    private Preferences _buildPrefs;
    [SerializeField]
    private PlayerData _data;
    [SerializeField]
    private bool _activateOnStart;
    [SerializeField]
    private float _verticalSensitivity;
    [SerializeField]
    private float _horizontalSensitivity;
    [SerializeField]
    private float _handsCenterOffset;
    [SerializeField]
    private float _handsSprintYOffset;

    private PlayerData Data => _data;
    /// <summary>
    /// Input callbacks act only when keyboard mode is on and the player currently accepts input.
    /// </summary>
    private bool Active => _enabled && _data.Player.InputActive;

    private InputActionMap _mapHMD;
    /// <summary>
    /// Captured in Start before any toggle, so leaving keyboard mode restores the interactors' own
    /// trigger type.
    /// </summary>
    private InputTriggerType _initialTriggerType;

    private bool _crouchInProcess = false;
    private bool _enabled = false;
    private bool _sprintActive;

    private bool _handsFollow = true;

    private void Awake()
    {
        Data.Actions.Enable();
        _mapHMD = Data.Actions.FindActionMap("XRI HMD", false);

        // OnEnable repeats this check, so no callbacks are subscribed when keyboard input is off.
        if (!_buildPrefs.UseKeyboardInput)
            enabled = false;
    }

    private void OnEnable()
    {
        if (!_buildPrefs.UseKeyboardInput) return;

        _data.Actions["XRI HMD/Crouch"].performed += OnCrouch;
        _data.Actions["XRI RightHand/Jump"].performed += OnJump;

        _data.Actions["XRI LeftHand/Sprint"].started += OnSprintLeftStarted;
        _data.Actions["XRI RightHand/Sprint"].started += OnSprintRightStarted;

        _data.Actions["XRI LeftHand/Sprint"].canceled += OnSprintLeftEnded;
        _data.Actions["XRI RightHand/Sprint"].canceled += OnSprintRightEnded;
    }

    private void OnDisable()
    {
        if (_data != null)
        {
            // Removes exactly the handlers OnEnable added.
            _data.Actions["XRI HMD/Crouch"].performed -= OnCrouch;
            _data.Actions["XRI RightHand/Jump"].performed -= OnJump;

            _data.Actions["XRI LeftHand/Sprint"].started -= OnSprintLeftStarted;
            _data.Actions["XRI RightHand/Sprint"].started -= OnSprintRightStarted;

            _data.Actions["XRI LeftHand/Sprint"].canceled -= OnSprintLeftEnded;
            _data.Actions["XRI RightHand/Sprint"].canceled -= OnSprintRightEnded;
        }
    }

    private void Start()
    {
        if (Utils.IsServer) return;

        _initialTriggerType = Data.rightHandInteractor.selectActionTrigger;

        // Applied once in Start, so the sprint drop of the hands equals the inspector value plus
        // the mover's SprintDelta.
        _handsSprintYOffset += Data.Mover.SprintDelta;

        if (_activateOnStart && _buildPrefs.UseKeyboardInput)
            Utils.WaitAndPerform(0.25f, () => { SwitchState(); }, false);
    }

    private void Update()
    {
        if (Utils.IsServer) return;
        if (!_buildPrefs.UseKeyboardInput) return;

        if (Data.Player.IsLocalPlayer || Utils.IsOffline)
        {
            // HandleInput runs even while keyboard mode is off, which is how H can switch it on.
            if (Data.Player.InputActive)
                HandleInput();

            if (_enabled && !_data.Mover.InMenuState)
            {
                UpdateMovement();
                UseCamLook();

                if (_handsFollow)
                    RaycastHands();
            }
        }
    }

    private void HandleInput()
    {
        // Released-this-frame checks fire once per press, when the key comes back up.
        if (Keyboard.current.hKey.wasReleasedThisFrame)
            SwitchState();

        if (Keyboard.current.yKey.wasReleasedThisFrame)
        {
            _handsFollow = !_handsFollow;
            Logger.Log($"[{nameof(KeyboardInput)}] HandsFollow: {_handsFollow}");
        }
    }

    private void SwitchState()
    {
        // The flag flips first so both state updates and the setup below see the new mode.
        _enabled = !_enabled;

        UpdateCameraControlState(_enabled);
        UpdateActionTriggerState(_enabled);

        if (_enabled)
            SetupForInput();
    }

    private void SetupForInput()
    {
        // Both hands get the same fixed local position; RaycastHands then spreads them apart each
        // frame.
        Data.rightHandController.transform.localPosition = new Vector3(0.05f, 1.25f, 0.35f);
        Data.leftHandController.transform.localPosition = new Vector3(0.05f, 1.25f, 0.35f);

        // Same 95% height that the standing stance target uses.
        Data.camera.transform.localPosition = Vector3.up * (Data.Player.playerHeight * 0.95f);
    }

    private void UpdateActionTriggerState(bool state)
    {
        // Sticky keeps a selection after the button is released until it is pressed again; leaving
        // the mode restores the type saved in Start.
        InputTriggerType targetState = state ? InputTriggerType.Sticky : _initialTriggerType;
        Data.rightHandInteractor.selectActionTrigger = targetState;
        Data.leftHandInteractor.selectActionTrigger = targetState;
    }

    public void UpdateCameraControlState(bool state)
    {
        // The camera driver runs only outside keyboard mode; inside it, UseCamLook and
        // SetupForInput set the camera transform.
        Data.camDriver.enabled = !state;
    }

    private void UpdateMovement()
    {
        // Actions are enabled on each call, so Move can be read even after they were disabled
        // elsewhere.
        Data.Actions.Enable();
        Vector2 movementInput = new Vector2(_mapHMD.FindAction("Move", false).ReadValue<Vector2>().x, _mapHMD.FindAction("Move", false).ReadValue<Vector2>().y);
        Data.Mover.UpdateKeyboardInput(movementInput);
    }

    public void RaycastHands()
    {

        Transform camTransform = Data.camera.transform;
        Transform leftHandTransform = Data.leftHandController.transform;
        Transform rightHandTransform = Data.rightHandController.transform;

        // All offsets scale with the rig's x scale; at scale 1 the centre point sits 0.3 below the
        // camera and 0.5 ahead along its forward.
        float hydeheight = 0.3f * transform.localScale.x;

        float handDistance = 0.5f * transform.localScale.x;

        Vector3 centerPoint = new Vector3(camTransform.position.x, camTransform.position.y - hydeheight, camTransform.position.z) + camTransform.forward * handDistance;

        float centerOffset = _handsCenterOffset * transform.localScale.x;
        // Each hand shifts along its own right axis, the left by minus and the right by plus the
        // scaled _handsCenterOffset.
        Vector3 leftPoint = leftHandTransform.right * centerOffset;

        Vector3 leftHandPosition = centerPoint - leftPoint;

        leftPoint = rightHandTransform.right * centerOffset;

        Vector3 rightHandPosition = centerPoint + leftPoint;

        if (_sprintActive)
        {
            // While sprinting, both hands drop along their own up axis by the scaled sprint
            // offset.
            float sprintYOffset = _handsSprintYOffset * transform.localScale.x;
            Vector3 sprintOffset = leftHandTransform.up * sprintYOffset;

            leftHandPosition -= sprintOffset;

            sprintOffset = rightHandTransform.up * sprintYOffset;

            rightHandPosition -= sprintOffset;
        }

        // A lerp factor of 5 × deltaTime closes about 8% of the remaining gap per frame at 60 fps,
        // so the hands trail the camera smoothly.
        leftHandTransform.position = Vector3.Lerp(leftHandTransform.position, leftHandPosition, Time.deltaTime * 5f);
        rightHandTransform.position = Vector3.Lerp(rightHandTransform.position, rightHandPosition, Time.deltaTime * 5f);

        leftHandTransform.forward = camTransform.forward;
        rightHandTransform.forward = camTransform.forward;

    }

    private void UseCamLook()
    {
        Vector2 lookDelta = _mapHMD.FindAction("Cam Look", false).ReadValue<Vector2>();
        // Mouse y becomes inverted pitch and x becomes yaw; with x = 10, horizontal sensitivity 2
        // and deltaTime 0.02, yaw is 0.4 degrees this frame.
        float deltaXAngle = lookDelta.y * -1.0f * _verticalSensitivity * Time.deltaTime;
        float deltaYAngle = lookDelta.x * 1.0f * _horizontalSensitivity * Time.deltaTime;

        Quaternion rotation = Data.camera.transform.localRotation;
        Quaternion qXRotation = Quaternion.AngleAxis(deltaYAngle, Vector3.up);
        Quaternion qYRotation = Quaternion.AngleAxis(deltaXAngle, Vector3.right);

        // Both rotations are applied in the camera's local frame, pitch first, then yaw.
        rotation *= qYRotation;
        rotation *= qXRotation;

        Data.camera.transform.localRotation = rotation;

        Vector3 rot = Data.camera.transform.rotation.eulerAngles;
        // Combining local pitch and yaw can leave roll; zeroing world z keeps the horizon level.
        rot.z = 0;
        Data.camera.transform.rotation = Quaternion.Euler(rot);
    }

    public void OnCrouch(InputAction.CallbackContext obj)
    {
        if (!Active) return;
        // A crouch press during a running transition is ignored.
        if (_crouchInProcess) return;

        Vector3 targetPosition = CalculateStanceTarget(Data.Mover.CanCrouch);

        StartCoroutine(ChangeStanceRoutine(targetPosition, 0.25f));
    }

    private Vector3 CalculateStanceTarget(bool canCrouch)
    {
        // True gives 95% of player height; false gives 99% of the mover's crouch height.
        if (canCrouch)
            return Vector3.up * (Data.Player.playerHeight * 0.95f);
        else
            return Vector3.up * (Data.Mover.CrouchHeight * 0.99f);
    }

    public void OnJump(InputAction.CallbackContext obj)
    {
        if (!Active) return;
        if (Data.Mover.isJumping) return;
    }

    private void OnSprintLeftStarted(InputAction.CallbackContext obj)
    {
        // Left and right sprint share one flag: either press sets it, and releasing either clears
        // it.
        if (!Active) return;
        UpdateSprintState(true);
    }

    private void OnSprintRightStarted(InputAction.CallbackContext obj)
    {
        if (!Active) return;
        UpdateSprintState(true);
    }

    private void OnSprintLeftEnded(InputAction.CallbackContext obj)
    {
        if (!Active) return;
        UpdateSprintState(false);
    }

    private void OnSprintRightEnded(InputAction.CallbackContext obj)
    {
        if (!Active) return;
        UpdateSprintState(false);
    }

    private void UpdateSprintState(bool state)
    {
        // Repeated starts or ends leave the flag unchanged.
        if (_sprintActive == state) return;

        _sprintActive = state;
    }

    private IEnumerator ChangeStanceRoutine(Vector3 target, float duration)
    {
        // Set before the first frame, so OnCrouch rejects overlapping transitions until the final
        // snap below.
        _crouchInProcess = true;
        float passedTime = 0;
        Vector3 start = Data.camera.transform.localPosition;

        while (passedTime < duration)
        {
            // Progress is passedTime / duration; at 0.25 s and 60 fps the lerp takes about 15
            // frames.
            Data.camera.transform.localPosition = Vector3.Lerp(start, target, passedTime / duration);
            passedTime += Time.deltaTime;
            yield return null;
        }
        // The loop exits before progress reaches 1, so this snap lands the camera exactly on the
        // target.
        Data.camera.transform.localPosition = target;
        _crouchInProcess = false;
    }
}
