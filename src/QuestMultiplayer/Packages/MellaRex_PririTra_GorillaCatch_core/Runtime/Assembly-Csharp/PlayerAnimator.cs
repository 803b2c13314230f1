/*
 * Drives a player's body animation each frame, feeding an Animator and a VRIK solver from either
 * local input or replicated state. Update first runs SnapRoot when enabled. On the owning client,
 * or when offline, it then calls AnimateLocomotion, which reads the mover, smooths motion, turns
 * and slides the model, writes animator parameters and copies key flags into owner-written network
 * variables. On other clients, those variables' change callbacks set the same animator bools, and
 * NetworkAnimateLocomotion derives the float parameters from replicated player state. A dead
 * player's model walks toward the nearest run-away target.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using RootMotion.FinalIK;

public class PlayerAnimator : NetworkBehaviour
{
    public PlayerMover _mover;
    public PlayerData Data;

    /// <summary>
    /// Resolved through Data on each access, so Data must be assigned before any animation runs.
    /// </summary>
    public Animator animator => Data.animator;

    public bool _useVRIKLocomotion;
    public bool _useSnapRoot;
    /// <summary>
    /// Threshold above which the model turns to face the movement direction: compared with the
    /// smoothed motion magnitude locally and with the summed walk-direction axes on remote copies.
    /// </summary>
    public float snapJoystickDistance;

    public VRIK vrik;
    public GameObject vrikPlatform;
    public CustomHandAnimator _leftHand;
    public CustomHandAnimator _rightHand;
    public Transform _head;
    public AnimationCurve _curve;

    public float _locomotionLerpSpeed;
    public float _rootLerpSpeed;
    /// <summary>
    /// Horizontal model-to-root distance at which SnapRoot starts pulling the model back toward the
    /// root.
    /// </summary>
    public float _rootSnapDistance;
    public float _animDirLerpSpeed;
    public float _animDirectionMultiplier;
    public float _animSpeedMultiplier;
    public float _runAwayMulitiplier;
    /// <summary>
    /// World positions a dead player's model walks toward; CalculateWalkOffFieldDirection only
    /// considers points closer than 100 units to the model.
    /// </summary>
    public Vector3[] runAwayTargets;

    /// <summary>
    /// Owner-written mirrors of animator flags; SyncParams writes them on the owning client, and
    /// remote copies apply them to their animator through the OnValueChanged handlers.
    /// </summary>
    private readonly NetworkVariable<bool> _isRunningNetwork = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    private readonly NetworkVariable<bool> _isSlidingNetwork = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    private readonly NetworkVariable<bool> _isMovingNetwork = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    private readonly NetworkVariable<bool> _isJoggingNetwork = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    private readonly NetworkVariable<bool> _isJumpingNetwork = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    private readonly NetworkVariable<bool> _rightHandNetwork = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    private readonly NetworkVariable<bool> _leftHandNetwork = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    private readonly NetworkVariable<bool> _isGroundedNetwork = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    private readonly NetworkVariable<bool> _deadStateNetwork = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

    /// <summary>
    /// Smoothed sum of joystick input and root-snap direction, written to WalkDirectionX/Y on the
    /// local path.
    /// </summary>
    private Vector2 motionSumVector;
    private float _speedMultiplier;
    private Vector2 modelForward;
    /// <summary>
    /// Extra direction and speed produced by SnapRoot; both locomotion paths zero them while
    /// moving, so they only act when the player stands still and the model has drifted from the
    /// root.
    /// </summary>
    private Vector2 rootAnimDirection;
    private float rootAnimSpeed;

    private const string _logStart = "[PlayerAnimator]";

    public bool IsMoving => _isMoving;
    public bool IsSliding => _isSliding;
    public float Stamina => _stamina;

    private bool _isJumping;
    private bool _isMoving;
    private bool _isSliding;
    private float _stamina;
    public bool IsJumping
    {
        get => _isJumping;
        // Raises IsJumpingChanged only on an actual change and passes the owning player, so
        // listeners see each transition once.
        private set
        {
            if (_isJumping == value)
                return;

            _isJumping = value;

            IsJumpingChanged?.Invoke(Data.Player, _isJumping);
        }
    }

    public event UnityAction<Player, bool> IsJumpingChanged;

    #region SNAP_ROOT
    private Vector2 _animDirDelta;
    private Vector3 _snapRootDelta;
    /// <summary>
    /// True from the snap start (delta at least _rootSnapDistance) to the snap end (delta at most
    /// 0.05); the gap between these bounds keeps the snap from toggling every frame.
    /// </summary>
    private bool _snapRootActive;
    /// <summary>
    /// Set once a death's walk-off target is chosen and cleared whenever the animator is not dead,
    /// so each new death picks a fresh target.
    /// </summary>
    private bool _calculatedClosestPoint;
    private Vector3 direction;
    private Vector3 closestPoint;
    private Vector3 _smoothWalkDir;
    #endregion

    private void Update()
    {
        // SnapRoot runs before locomotion so that the root direction and speed it sets this frame
        // are used by the locomotion code below.
        if (_useSnapRoot && Data.Player.Alive)
            SnapRoot();

        // The owner, or any instance when offline, drives animation from input; every other
        // instance mirrors replicated state.
        if (Data.NetworkPlayer.IsLocalPlayer || Utils.IsOffline)
        {
            AnimateLocomotion(_mover.PrimaryAxisInput);
        }
        else
        {
            NetworkAnimateLocomotion();
        }
    }

    private void ToggleVRIKLocomotion(bool state)
    {
        if (state == false)
        {
            // Before VRIK stepping is switched off, the platform is turned to the model's facing
            // so the animated body and the IK platform start out aligned.
            vrikPlatform.transform.forward = Data.playerModel.transform.forward;
        }

        vrik.solver.locomotion.weight = state ? 1 : 0;
    }

    private void ToggleVRIK(bool state)
    {
        // Weight for the whole IK solver: 1 follows the IK targets, 0 leaves the pose to the
        // Animator. Both locomotion paths pass false while dead.
        float weight = state ? 1 : 0;
        ((IKSolver)vrik.solver).SetIKPositionWeight(weight);
    }

    public void NetworkAnimateLocomotion()
    {
        if (IsLocalPlayer)
            return;

        // On remote copies these bools are set by the network change handlers, so they reflect the
        // owner's last synced state.
        _isMoving = animator.GetBool("IsMoving");
        IsJumping = animator.GetBool("IsJumping");

        if (_useVRIKLocomotion)
        {
            if (animator.GetBool("IsCrouching"))
            {
                ToggleVRIKLocomotion(false);
            }
            else
            {
                ToggleVRIKLocomotion(!_isMoving);
            }
        }

        // Full-speed reference: the locomotion speed times the sprint multiplier.
        float storedSpeed = _mover.storedLocomotionSpeed * _mover.storedSprintMultiplier;

        if (_isMoving)
        {
            rootAnimDirection = Vector2.zero;
            rootAnimSpeed = 0f;
        }

        // Example: a CalculatedSpeed of 3 against a stored speed of 2 × 2 = 4 gives 0.75; adding a
        // root speed of 0.5 gives 1.25, the upper bound of the clamp.
        _speedMultiplier = Data.Player.CalculatedSpeed / storedSpeed + rootAnimSpeed;
        _speedMultiplier = Mathf.Clamp(_speedMultiplier, 0f, 1.25f);
        animator.SetFloat("SpeedMultiplier", _speedMultiplier);

        // Local head height is divided by (height / 100) and then by 100, so a head height equal
        // to the network height gives 1; the result is clamped to 0..1.
        float cameraHeight = Data.headConstraint.transform.localPosition.y / (Data.NetworkPlayer.NetworkHeight.Value / 100f) / 100f;
        cameraHeight = Mathf.Clamp(cameraHeight, 0f, 1f);
        animator.SetFloat("CameraHeight", cameraHeight);

        // Reads last frame's walk-direction values, because they are only written further down.
        float axisSum = animator.GetFloat("WalkDirectionX") + animator.GetFloat("WalkDirectionY");

        // Turns the model toward the flattened head forward and slides it toward the root;
        // otherwise ModelForward keeps its last value.
        if (_isMoving && Data.Player.Alive && axisSum > snapJoystickDistance)
        {
            Vector3 headFoward;

            headFoward = Data.headConstraint.transform.forward;
            headFoward.y = 0f;
            Data.playerModel.transform.forward = Vector3.Lerp(Data.playerModel.transform.forward, headFoward, Time.deltaTime * _locomotionLerpSpeed);
            modelForward = new Vector2(headFoward.x, headFoward.z);
            Data.playerModel.transform.localPosition = Vector3.Lerp(Data.playerModel.transform.localPosition, Data.rootCollider.transform.localPosition, Time.deltaTime * _rootLerpSpeed);
        }
        animator.SetFloat("ModelForwardX", modelForward.x);
        animator.SetFloat("ModelForwardY", modelForward.y);
        
        // Converts the world walk direction into model space, clamps it to length 1 and smooths it
        // at rate 10 per second, so remote animation doesn't jump on each network update.
        Vector3 walkDir = Data.playerModel.transform.InverseTransformDirection(Data.Player.WalkDir);
        walkDir = Vector3.ClampMagnitude(walkDir, 1f);
        _smoothWalkDir = Vector3.Lerp(_smoothWalkDir, walkDir, Time.deltaTime * 10f);
        
        animator.SetFloat("WalkDirectionX", _smoothWalkDir.x);
        animator.SetFloat("WalkDirectionY", _smoothWalkDir.z);

        // While dead the model keeps walking toward its target; while alive the flag is reset so a
        // later death recomputes the target.
        if (animator.GetBool("Dead"))
            WalkOffField();
        else
            _calculatedClosestPoint = false;

        ToggleVRIK(!animator.GetBool("Dead"));



    }
    private void SnapRoot()
    {
        // Root-space (x, z) offset from the model to the root.
        Vector2 actorHeadModelDelta = CalculateHeadModelDelta();

        if (!_snapRootActive && actorHeadModelDelta.magnitude >= _rootSnapDistance)
        {
            _snapRootActive = true;
        }
        else if (_snapRootActive && actorHeadModelDelta.magnitude <= 0.05f)
        {
            // Close enough: the model is placed exactly on the root, and the root-motion
            // contribution is dropped.
            Data.playerModel.transform.position = Data.rootCollider.transform.position;
            rootAnimDirection = Vector2.zero;
            rootAnimSpeed = 0f;
            _snapRootActive = false;
            return;
        }

        if (!_snapRootActive)
            return;

        // Example: a smoothed delta magnitude of 0.3 with _animSpeedMultiplier 2 gives 0.6, and
        // subtracting 0.1 gives 0.5 after Clamp01. Any delta whose scaled magnitude is at most 0.1
        // produces no root speed.
        _animDirDelta = Vector2.Lerp(_animDirDelta, actorHeadModelDelta, Time.deltaTime * _animDirLerpSpeed);
        rootAnimDirection = _animDirectionMultiplier * _animDirDelta;
        rootAnimSpeed = _animDirDelta.magnitude * _animSpeedMultiplier;
        rootAnimSpeed -= 0.1f;
        rootAnimSpeed = Mathf.Clamp01(rootAnimSpeed);
        rootAnimDirection = Vector3.ClampMagnitude(rootAnimDirection, 1f);
        Vector3 rootPos = Data.rootCollider.transform.localPosition;
        // The model slides here rather than snapping; the exact placement only happens once the
        // delta falls to 0.05.
        TranslateModelToRoot(rootPos);
    }

    /// <summary>
    /// Calculates the horizontal difference from model to root, expressed in the root's local space.
    /// </summary>
    /// <returns> Direction from model position to root position in local, as (x, z). </returns>
    private Vector3 CalculateHeadModelDelta()
    {
        Vector3 headWorldPos = Data.rootCollider.transform.position;
        // The world-space delta from model to root is expressed in the root's local space, and
        // dropping y keeps the snap horizontal.
        _snapRootDelta = headWorldPos - Data.playerModel.transform.position;
        _snapRootDelta = Data.rootCollider.transform.InverseTransformVector(_snapRootDelta);
        _snapRootDelta.y = 0f;
        return new Vector2(_snapRootDelta.x, _snapRootDelta.z);
    }

    private void TranslateModelToRoot(Vector3 targetPos)
    {
        Vector3 modelPos = Data.playerModel.transform.localPosition;
        // Lerping by deltaTime × _rootLerpSpeed covers a fixed fraction of the remaining gap each
        // frame, so the model closes in quickly when far and slowly when near.
        if (modelPos != targetPos)
        {
            Data.playerModel.transform.localPosition =
                Vector3.Lerp(modelPos, targetPos, Time.deltaTime * _rootLerpSpeed);
        }
    }

    public void AnimateLocomotion(Vector2 motionVector)
    {
        #region toggle_vrik
        if (_useVRIKLocomotion)
        {
            if (animator.GetBool("IsCrouching"))
            {
                ToggleVRIKLocomotion(false);
            }
            else
            {
                ToggleVRIKLocomotion(!animator.GetBool("IsMoving"));
            }

        }
        // IK is off while DeadState is set, so the Animator pose is not overridden during the
        // death walk.
        ToggleVRIK(!Data.Player.DeadState);
        #endregion

        float storedSpeed = _mover.storedLocomotionSpeed * _mover.storedSprintMultiplier;

        if (_mover.isMoving)
        {
            rootAnimDirection = Vector2.zero;
            rootAnimSpeed = 0f;
        }


        // Compares the rigidbody's real speed with the full-speed reference, adds the root speed
        // and clamps the result to 0..1.25.
        _speedMultiplier = Data.Rb.velocity.magnitude / storedSpeed + rootAnimSpeed;
        _speedMultiplier = Mathf.Clamp(_speedMultiplier, 0f, 1.25f);
        Vector2 sumVector = motionVector + rootAnimDirection;
        // Smooths input plus root direction at _locomotionLerpSpeed per second.
        motionSumVector = Vector2.Lerp(motionSumVector, sumVector, _locomotionLerpSpeed * Time.deltaTime);
        float cameraHeight = Data.camera.transform.localPosition.y / (Data.Player.playerHeight / 100f) / 100f;
        cameraHeight = Mathf.Clamp(cameraHeight, 0f, 1f);

        #region model_rotationfollow 
        // The model turns to the mover's computed forward only while moving with input active and
        // alive, and only when the smoothed motion exceeds snapJoystickDistance.
        if (_mover.isMoving && Data.Player.Alive && _mover.inputActive && motionSumVector.magnitude > snapJoystickDistance)
        {
            Vector3 joystickDirection = _mover.CalculateModelForward();

            Data.playerModel.transform.forward = Vector3.Lerp(Data.playerModel.transform.forward, joystickDirection, Time.deltaTime * _locomotionLerpSpeed);
            modelForward = new Vector2(joystickDirection.x, joystickDirection.z);
            Data.playerModel.transform.localPosition = Vector3.Lerp(Data.playerModel.transform.localPosition, Data.rootCollider.transform.localPosition, Time.deltaTime * _rootLerpSpeed);
        }
        #endregion

        // With no input, or while frozen, every mover flag is cleared and a zero walk direction is
        // written. If the player is alive and not frozen, the call at the end still rewrites the
        // parameters with the smoothed motion and the now-cleared flags.
        if (!_mover.inputActive || Data.Player.freeze)
        {
            _mover.isSprinting = false;
            _mover.isSliding = false;
            _mover.isCrouching = false;
            _mover.isMoving = false;
            _mover.isTurning = false;
            _mover.isJumping = false;

            SetAnimatorParameters(Vector2.zero, cameraHeight);
        }

        // Written before the check below so that the dead branch reacts in the same frame.
        animator.SetBool("Dead", Data.Player.DeadState);
        if (animator.GetBool("Dead"))
            WalkOffField();
        else
            _calculatedClosestPoint = false;

        // Copies the mover's jump flag through the IsJumping setter, which fires IsJumpingChanged
        // on change.
        IsJumping = _mover.isJumping;

        if (Data.Player.Alive && !Data.Player.freeze)
        {
            SetAnimatorParameters(motionSumVector, cameraHeight);
        }
    }



    private void WalkOffField()
    {
        // The target and heading are chosen once per death and reused on every later frame.
        if (!_calculatedClosestPoint)
        {
            closestPoint = CalculateWalkOffFieldDirection();
            // The heading is measured from this component's transform, while the move below uses
            // the model's position.
            direction = closestPoint - transform.position;
        }
        
        Data.playerModel.transform.forward = Vector3.Lerp(Data.playerModel.transform.forward, direction, Time.deltaTime * _rootLerpSpeed);
        // Each call moves the model at most Time.fixedDeltaTime × _runAwayMulitiplier, and
        // MoveTowards stops exactly on the target.
        Data.playerModel.transform.position = Vector3.MoveTowards(Data.playerModel.transform.position, closestPoint , Time.fixedDeltaTime * _runAwayMulitiplier);
    }

    private Vector3 CalculateWalkOffFieldDirection()
    {
        Vector3 direction;
        Vector3 closestPoint = Vector3.zero;
        // Starting at 100 means targets 100 or more units away are never chosen; with no target in
        // range, or an empty array, the result is Vector3.zero.
        float closestDistance = 100f;
        foreach (Vector3 point in runAwayTargets)
        {
            
            float distance = Vector3.Distance(Data.playerModel.transform.position, point);
            if (distance < closestDistance)
            {
                closestPoint = point;
                closestDistance = distance;
            }
        }
        direction = closestPoint - transform.position;
        // Marks the target as computed, so WalkOffField won't search again until the player is
        // alive.
        _calculatedClosestPoint = true;
        Debug.Log("closest" + closestPoint);
        Debug.Log("result" + direction);
        return closestPoint;
    }

    private void SetAnimatorParameters(Vector2 motionSumVector, float cameraHeight)
    {
        #region animator_params

        animator.SetBool("IsRunning", _mover.isSprinting);
        animator.SetBool("IsSliding", _mover.isSliding);
        animator.SetBool("IsMoving", _mover.isMoving);
        animator.SetFloat("CameraHeight", cameraHeight);
        animator.SetFloat("ModelForwardX", modelForward.x);
        animator.SetFloat("ModelForwardY", modelForward.y);
        animator.SetFloat("WalkDirectionX", motionSumVector.x);
        animator.SetFloat("WalkDirectionY", motionSumVector.y);
        animator.SetFloat("SpeedMultiplier", _speedMultiplier);
        animator.SetBool("IsJogging", _mover.isJogging);
        animator.SetBool("IsJumping", _mover.isJumping);
        animator.SetBool("RightHand", _rightHand.AnimatePalmBool());
        animator.SetBool("LeftHand", _leftHand.AnimatePalmBool());
        animator.SetBool("IsGrounded", _mover.CheckGrounded());
        #endregion

        // Runs after the animator writes; it reads the same mover and hand sources, not the
        // animator.
        SyncParams();
    }

    private void SyncParams()
    {
        // Only the owner may write these variables, because they have owner write permission, so
        // every other instance returns here.
        if (!IsLocalPlayer) return;

        // Each value is written only when it differs, so unchanged flags aren't reassigned every
        // frame.
        if (_isRunningNetwork.Value != _mover.isSprinting) _isRunningNetwork.Value = _mover.isSprinting;

        if (_isSlidingNetwork.Value != _mover.isSliding) _isSlidingNetwork.Value = _mover.isSliding;

        if (_isMovingNetwork.Value != _mover.isMoving) _isMovingNetwork.Value = _mover.isMoving;

        if (_isJoggingNetwork.Value != _mover.isJogging) _isJoggingNetwork.Value = _mover.isJogging;

        if (_isJumpingNetwork.Value != _mover.isJumping) _isJumpingNetwork.Value = _mover.isJumping;

        if (_rightHandNetwork.Value != _rightHand.AnimatePalmBool())
            _rightHandNetwork.Value = _rightHand.AnimatePalmBool();

        if (_leftHandNetwork.Value != _leftHand.AnimatePalmBool()) _leftHandNetwork.Value = _leftHand.AnimatePalmBool();

        if (_isGroundedNetwork.Value != _mover.CheckGrounded()) _isGroundedNetwork.Value = _mover.CheckGrounded();

        if (_deadStateNetwork.Value != Data.Player.DeadState) _deadStateNetwork.Value = Data.Player.DeadState;
    }



    #region NETWORK

    public override void OnNetworkSpawn()
    {
        // The owner writes these variables instead of applying them, so only remote copies
        // subscribe.
        if (IsLocalPlayer) return;
        ChangeNVarsSubState(true);
    }

    public override void OnNetworkDespawn()
    {
        // Unsubscribes on every instance; on the owner, removing handlers that were never added
        // leaves the delegates unchanged.
        ChangeNVarsSubState(false);
    }

    private void ChangeNVarsSubState(bool sub)
    {
        if (sub)
        {
            _isRunningNetwork.OnValueChanged += OnRunningChanged;
            _isSlidingNetwork.OnValueChanged += OnSlidingChanged;
            _isMovingNetwork.OnValueChanged += OnMovingChanged;
            _isJoggingNetwork.OnValueChanged += OnJoggingChanged;
            _isJumpingNetwork.OnValueChanged += OnJumpingChanged;
            _rightHandNetwork.OnValueChanged += OnRightHandChanged;
            _leftHandNetwork.OnValueChanged += OnLeftHandChanged;
            _isGroundedNetwork.OnValueChanged += OnIsGroundedChanged;
            _deadStateNetwork.OnValueChanged += OnDeadStateChanged;
        }
        else
        {
            _isRunningNetwork.OnValueChanged -= OnRunningChanged;
            _isSlidingNetwork.OnValueChanged -= OnSlidingChanged;
            _isMovingNetwork.OnValueChanged -= OnMovingChanged;
            _isJoggingNetwork.OnValueChanged -= OnJoggingChanged;
            _isJumpingNetwork.OnValueChanged -= OnJumpingChanged;
            _rightHandNetwork.OnValueChanged -= OnRightHandChanged;
            _leftHandNetwork.OnValueChanged -= OnLeftHandChanged;
            _isGroundedNetwork.OnValueChanged -= OnIsGroundedChanged;
            _deadStateNetwork.OnValueChanged -= OnDeadStateChanged;
        }
    }

    /// <summary>
    /// Each handler forwards only the new value to the matching animator parameter; the previous
    /// value is ignored.
    /// </summary>
    private void OnRunningChanged(bool prev, bool cur) => animator.SetBool("IsRunning", cur);

    private void OnSlidingChanged(bool prev, bool cur) => animator.SetBool("IsSliding", cur);

    private void OnMovingChanged(bool prev, bool cur) => animator.SetBool("IsMoving", cur);

    private void OnJoggingChanged(bool prev, bool cur) => animator.SetBool("IsJogging", cur);

    private void OnJumpingChanged(bool prev, bool cur) => animator.SetBool("IsJumping", cur);

    private void OnRightHandChanged(bool prev, bool cur) => animator.SetBool("RightHand", cur);

    private void OnLeftHandChanged(bool prev, bool cur) => animator.SetBool("LeftHand", cur);

    private void OnIsGroundedChanged(bool prev, bool cur) => animator.SetBool("IsGrounded", cur);

    private void OnDeadStateChanged(bool prev, bool cur) => animator.SetBool("Dead", cur);
    #endregion
}
