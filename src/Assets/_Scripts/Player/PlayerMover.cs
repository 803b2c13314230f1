/*
 * Drives local VR player locomotion on a Rigidbody from controller sticks, buttons, keyboard axes
 * and head and hand heights. Awake binds the hand action maps and Start derives height-scaled
 * distances and speeds before resolving the hand constraint objects. Each frame, Update reads
 * input and re-picks the primary hand, then runs the slide, sprint, crouch and jump checks that
 * set the shared can/is flags. FixedUpdate passes those flags to Move, which turns stick input
 * into a smoothed velocity and charges stamina from the same flags. Only the local player, or any
 * player offline, runs this input and physics path, and the server never does.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using NaughtyAttributes;

public class PlayerMover : MonoBehaviour
{
    #region Fields
    private const string attributesHeader = "Attributes";
    private const string otherHeader = "Other";

    #region DataObjects

    public PlayerData Data;

    #endregion

    #region Action Maps

    private InputActionMap XRILeftHand, XRIRightHand;
    private InputActionMap XRIPrimaryHand, XRISecondaryHand;
    private InputActionMap XRIHMD;

    #endregion

    #region General

    // Attributes

    // Movement state attributes

    [Foldout(attributesHeader)] public float locomotionSpeed;
    [Foldout(attributesHeader)] public AnimationCurve SpeedCurveByHeight;
    [Foldout(attributesHeader)] public float referencePlayerHeight;
    [Foldout(attributesHeader)] public float locomotionLerpSpeed;
    [Foldout(attributesHeader)] public float walkDirectionLerpSpeed;
    [Foldout(attributesHeader)] public float brakeLerpSpeed;
    [Foldout(attributesHeader)] public float GroundRayDistance = 0.33f;
    [Foldout(attributesHeader)] public float airStrafeForce = 100f;
    [Foldout(attributesHeader)] public float jumpForce;
    [Foldout(attributesHeader)] public float jumpCooldown;
    [Foldout(attributesHeader)] public float vaultTime;
    [Foldout(attributesHeader)] public float sprintMultiplier;
    [Foldout(attributesHeader)] public float jogMultiplier;
    [Foldout(attributesHeader)] public float crouchMultiplier;
    [Foldout(attributesHeader)] public float heightGlitchMultiplier;
    [Foldout(attributesHeader)] public float slideDuration;
    [Foldout(attributesHeader)] public float slidePunchForce;
    [Foldout(attributesHeader)] public float accelerationBeforeSlide;
    [Foldout(attributesHeader)] public float slideHeightBase;
    [Foldout(attributesHeader)] public float crouchHeightBase;
    [Foldout(attributesHeader)] public float sprintDeltaBase;
    [Foldout(attributesHeader)] public float jumpHeightBase;
    [Foldout(attributesHeader)] public float sprintDirectionThreshold;

    /// <summary>
    /// Heights and multiplier derived from the player's height in SetDeltaDistances; they stay zero
    /// until it runs, and for a remote player Start does not call it.
    /// </summary>
    private float slideHeight, crouchHeight, sprintDelta, jumpHeight, referenceHeightMultiplier;

    // Autonomous controlling bools

    internal bool canSlide;
    internal bool canSprint;
    internal bool canJog;
    internal bool canCrouch;
    internal bool canJump;
    internal bool isCrouching;
    internal bool isSprinting;
    internal bool isJogging;
    internal bool isTurning;
    internal bool isMoving;
    internal bool isSliding;
    internal bool isJumping;
    internal bool isHopping;
    internal bool isSwimming;

    internal bool rootMoving;
    internal bool rootTurning;

    [Foldout(otherHeader)] public bool animationRigActive;
    [Foldout(otherHeader)] public bool useKeyboard, useCamLook, allowStickRotation, allowHopping;

    internal bool allowLocomotion = true;

    internal float interpolatedSpeedMultiplier;
    internal Vector3 interpolatedRbVelocity = Vector3.zero;
    internal bool cameraCalibrated;
    internal bool stepedToOrigin = true;
    internal bool resetSlide = true;
    internal float handsRunBoost = 1f;
    internal float playerHeightCoef;

    /// <summary>
    /// storedLocomotionSpeed is the height-scaled base that every grounded Move step rebuilds
    /// locomotionSpeed from, so the multipliers never compound across steps.
    /// </summary>
    internal float storedLocomotionSpeed,
        defaultLocomotionSpeed,
        storedSprintMultiplier,
        rotationDirection,
        currentLocomotionWeight,
        controllerCameraDelta,
        interpolatedLocomotioSpeed,
        interpolatedRootMotionMagnitude;

    internal Vector3 interpolatedWalkDirection;

    #endregion

    #region OpenXR

    internal GameObject cameraOffset,
        leftHandControllerYAxis,
        rightHandControllerYAxis,
        primaryHandControllerConstraint,
        secondaryHandControllerConstraint;

    internal Vector3 walkdirection, walkDirectionRaw, finalControllerDirection;

    #endregion

    #region Various controll Params

    internal Vector2 InterpolatedNetworkMotionVector,
        InterpolatedMotionVector,
        interpolatedRootMotionVector;

    internal float storedRootRotation, interpolatedRootRotation;

    internal float InterpolatedRotationValue;

    internal bool inputActive => Data.Player.InputActive;

    internal Vector2 PrimaryAxisInput, SecondaryAxisInput, RootMotionVector;
    internal Vector3 storePositionWorld;

    internal bool alignedWithCamera, rotatedToCamera;
    internal float interpolatedPrimary, interpolatedSecondary, interpolatedPrimaryNetwork, interpolatedSecondaryNetwork;
    internal bool manualHandsControl, manualCrouchProgress;
    internal bool inMenu;
    private bool deadState => Data.Player.DeadState;
    public Player Player => Data.Player;

    public bool CanCrouch => canCrouch;
    public float CrouchHeight => crouchHeight;

    public bool InMenuState => inMenu;

    #endregion

    #endregion

    #region Properties

    public float SprintDelta => sprintDelta;
    /// <summary>
    /// Reads the live sprintMultiplier, so it follows any UpdateBreakOffBoost scaling.
    /// </summary>
    public float MaxSpeed => storedLocomotionSpeed * sprintMultiplier;
    public InputActionMap XRIHMDMap => XRIHMD;
    public InputActionMap LeftHandMap => XRILeftHand;
    public InputActionMap RightHandMap => XRIRightHand;
    public InputActionMap XRIPrimaryInput => XRIPrimaryHand;
    public InputActionMap XRISecondaryInput => XRISecondaryHand;
    #endregion

    #region State Parameters

    // Axis from keyboard
    internal Vector2 KeyboardAxisInput;

    // Float for storing previous Rigidbody velocity
    internal float prevVelocity;

    // Slide bools
    internal bool resetSlideTimer;
    internal float resetSlideTime;

    // Generic motion tools
    internal Vector3 pullVelocity;

    // Non changeable jump force
    internal float defaultJumpForce;
    internal float defaultSlidePunchForce;
    public bool heightGlitching;
    #endregion



    #region Initializing

    private void Awake()
    {
        InitializeInputActionAsset();
    }

    private void Start()
    {
        // Must come before InitialParametersSetup, which reads referenceHeightMultiplier; for
        // remote players that multiplier stays zero, so the unscaled speed is used instead.
        if (Data.Player.IsLocalPlayer || Utils.IsOffline) SetDeltaDistances(Data.Player.playerHeight);
        InitialParametersSetup();
        // Runs in Start, after Awake has bound the maps; UpdateActionMaps in Update needs these
        // constraint objects.
        AssignControllerConstraints();
    }

    #endregion

    #region Updating

    private void Update()
    {
        // A server instance never reads input or runs the state checks.
        if (Utils.IsServer) return;

        if (Data.Player.IsLocalPlayer || Utils.IsOffline)
        {
            if (!inMenu)
            {
                // Input is read first because the sprint and jump checks that follow depend on
                // PrimaryAxisInput and the current primary map.
                UpdateInput();
                UpdateActionMaps(XRILeftHand, XRIRightHand);
                CheckGrounded();
                CheckSlide();
                CheckSprint();
                CheckCrouch();
                CheckJump();
            }
        }
    }

    #endregion

    #region User Input Handling
    public void InMenu(bool state)
    {
        inMenu = state;

        // Clears the movement flags so a stale sprint or jog state does not carry over when the
        // menu opens or closes.
        ResetStates();
    }
    private void FixedUpdate()
    {
        if (Data.Player.IsLocalPlayer || Utils.IsOffline)
        {
            if (inputActive && !inMenu)
            {
                // Move still runs when allowLocomotion is false, as during a slide, but then only
                // updates the walk direction and leaves the Rigidbody velocity alone.
                Move(allowLocomotion, PrimaryAxisInput);
            }
            else if (deadState)
            {
                isJogging = true;
            }

            if (!Data.Actions.enabled)
            {
                // Re-enables the action asset if anything disabled it, so input keeps working on
                // the next frame.
                Data.Actions.Enable();
            }

            UpdateStamina();
        }
            
    }

    private void UpdateInput()
    {
        // The keyboard axis is added to the stick value, so with both in use the sum can exceed a
        // magnitude of 1 and scale the speed in Move beyond the stick's maximum.
        PrimaryAxisInput = XRIPrimaryHand.FindAction("Move").ReadValue<Vector2>() + KeyboardAxisInput;
        SecondaryAxisInput = XRISecondaryHand.FindAction("Turn").ReadValue<Vector2>();
    }

    public void ChangeAnimationRigActive(bool state)
    {
        animationRigActive = state;
        Data.VRIK.enabled = animationRigActive;
    }

    public void UpdateKeyboardInput(Vector2 input)
    {
        KeyboardAxisInput = input;
    }

    #endregion

    #region Player Stamina
    private void UpdateStamina()
    {
        // Any boost other than exactly 1 counts as effort, for example a hand-swing boost of 1.2
        // blocks regeneration.
        var isBoosting = handsRunBoost != 1;

        // Regeneration happens when the player is idle, or whenever the player is not alive.
        var regen = !((isSprinting || isMoving || isBoosting) && Player.Alive);

        Data.Stamina.ChangeValue(regen, false, false, isJumping, isSliding);
    }
    #endregion

    #region Player Locomotion Methods

    // Initialize input actions
    private void InitializeInputActionAsset()
    {
        Data.Actions.Enable();
        XRIHMD = Data.Actions.FindActionMap("XRI HMD");
        XRILeftHand = Data.Actions.FindActionMap("XRI LeftHand");
        XRIRightHand = Data.Actions.FindActionMap("XRI RightHand");
        // Sets the initial primary and secondary maps from the stored hand preference;
        // UpdateActionMaps may override this every frame.
        AssignActionMaps(XRILeftHand, XRIRightHand);
    }

    /// <summary>
    /// Set Up Rigidbody parameters of player
    /// </summary>
    private void InitialParametersSetup()
    {
        Data.Rb = gameObject.GetComponent<Rigidbody>();

        if (Data.Player.IsLocalPlayer || Utils.IsOffline)
            storedLocomotionSpeed = locomotionSpeed * referenceHeightMultiplier;
        else
            storedLocomotionSpeed = locomotionSpeed;

        defaultLocomotionSpeed = storedLocomotionSpeed;
        defaultJumpForce = jumpForce;
        defaultSlidePunchForce = slidePunchForce;

        storedSprintMultiplier = sprintMultiplier;

        // Make Rigidbody of player kinematic on the server
        Data.Rb.isKinematic = Utils.IsServer;

        // Smooths the rendered position between physics steps, since velocity is only set in
        // FixedUpdate.
        Data.Rb.interpolation = RigidbodyInterpolation.Interpolate;
    }

    public void SetDeltaDistances(float playerHeight)
    {
        jumpHeight = playerHeight * jumpHeightBase;
        crouchHeight = playerHeight * crouchHeightBase;
        sprintDelta = playerHeight * sprintDeltaBase;
        slideHeight = playerHeight * slideHeightBase;

        // Example: a 1.5 height against a 1.7 reference gives about 0.88 and stays; 1.4 gives
        // about 0.82 and is raised to 0.85; 1.8 gives about 1.06 and is capped at 1, so taller
        // players never move faster than the base speed.
        referenceHeightMultiplier = playerHeight / referencePlayerHeight;
        referenceHeightMultiplier = Mathf.Clamp(referenceHeightMultiplier, .85f, 1f);
    }

    public void AssignControllerConstraints()
    {
        // Expects the first two children of the constraints object to be the left and then the
        // right controller Y axis.
        leftHandControllerYAxis = Data.constraints.transform.GetChild(0).gameObject;
        rightHandControllerYAxis = Data.constraints.transform.GetChild(1).gameObject;

        if (Data.Player.leftHandDominant)
        {
            primaryHandControllerConstraint = leftHandControllerYAxis;
            secondaryHandControllerConstraint = rightHandControllerYAxis;
        }
        else
        {
            secondaryHandControllerConstraint = leftHandControllerYAxis;
            primaryHandControllerConstraint = rightHandControllerYAxis;
        }
    }

    public void AssignActionMaps(InputActionMap leftHand, InputActionMap rightHand)
    {
        if (Data.Player.leftHandDominant)
        {
            XRIPrimaryHand = leftHand;
            XRISecondaryHand = rightHand;
        }
        else
        {
            XRIPrimaryHand = rightHand;
            XRISecondaryHand = leftHand;
        }
    }

    public void UpdateActionMaps(InputActionMap leftHand, InputActionMap rightHand)
    {
        // Both sticks are read every frame so that ambidextrous mode can pick whichever one is
        // pushed further.
        float LeftHandMagnitude = leftHand.FindAction("Move").ReadValue<Vector2>().magnitude;
        float RightHandMagnitude = rightHand.FindAction("Move").ReadValue<Vector2>().magnitude;

        // In ambidextrous mode the hand with the larger stick deflection becomes primary and the
        // player's dominance flag is overwritten; a tie, including both sticks at rest, selects
        // the right hand.
        if (Player.useAmbiInput)
        {
            if(LeftHandMagnitude > RightHandMagnitude)
            {
                XRIPrimaryHand = leftHand;
                XRISecondaryHand = rightHand;
                Player.leftHandDominant = true;
                primaryHandControllerConstraint = leftHandControllerYAxis;
                secondaryHandControllerConstraint = rightHandControllerYAxis;
            }
            else
            {
                XRIPrimaryHand = rightHand;
                XRISecondaryHand = leftHand;
                Player.leftHandDominant = false;
                primaryHandControllerConstraint = rightHandControllerYAxis;
                secondaryHandControllerConstraint = leftHandControllerYAxis;
            }
        }
        else
        {
            // Without ambidextrous input the stored dominance is re-applied, keeping the maps and
            // constraints in step with any change made to it elsewhere.
            if (Player.leftHandDominant)
            {
                XRIPrimaryHand = leftHand;
                XRISecondaryHand = rightHand;
                Player.leftHandDominant = true;
                primaryHandControllerConstraint = leftHandControllerYAxis;
                secondaryHandControllerConstraint = rightHandControllerYAxis;
            }
            else
            {
                XRIPrimaryHand = rightHand;
                XRISecondaryHand = leftHand;
                Player.leftHandDominant = false;
                primaryHandControllerConstraint = rightHandControllerYAxis;
                secondaryHandControllerConstraint = leftHandControllerYAxis;
            }
        }


    }
    public void AssignActionMaps()
    {
        AssignActionMaps(XRILeftHand, XRIRightHand);
    }

    public Vector3 CalculateModelForward()
    {
        return walkDirectionRaw;
    }

    public bool CheckGrounded()
    {
        return Data.ClearenceCheck.ReturnState();
    }

    // Crouching state method
    private void CheckCrouch()
    {
        var cameraHeight = Data.camera.transform.localPosition.y;

        // The camera's local height is the head's height above the rig origin, so crouching means
        // physically lowering the head to crouchHeight or below while grounded.
        if (CheckGrounded() && cameraHeight <= crouchHeight)
        {
            canCrouch = true;
            isCrouching = true;
        }
        else
        {
            canCrouch = false;
            isCrouching = false;
        }
    }

    public void HopHandle(Vector3 pos, float time)
    {
        // A hop is ignored while another is running or during its 2 second cooldown.
        if (!isHopping && allowHopping)
            StartCoroutine(HopRoutine(pos, time));
    }

    public IEnumerator HopRoutine(Vector3 point, float duration)
    {
        // The target is raised by 0.1 so the player lands slightly above the given point.
        point += Vector3.up * .1f;
        var startpos = transform.position;

        isHopping = true;

        // The body is kinematic during the hop so physics does not fight the direct position
        // writes.
        Data.Rb.isKinematic = true;

        float passedTime = 0;

        while (passedTime < duration)
        {
            // Position is spherically interpolated from the start point by elapsed fraction each
            // frame; the loop stops once the elapsed time reaches duration.
            transform.position = Vector3.Slerp(startpos, point, passedTime / duration);
            passedTime += Time.deltaTime;
            yield return null;
        }

        Data.Rb.isKinematic = false;
        // isHopping stays true for 2 seconds after physics resumes, which blocks new hops in that
        // time.
        yield return new WaitForSeconds(2f);

        isHopping = false;
    }

    public bool CheckView()
    {
        // Get camera forward vector
        Vector3 camForward = Data.camera.transform.forward;
        Vector3 vectorY = camForward;

        // Set vertical value to 0
        vectorY.y = 0;

        // Because vectorY is camForward with y removed, the dot product divided by the two
        // magnitudes is the cosine of the pitch angle; 57.29578 converts radians to degrees.
        float cosinusAlfa = Vector3.Dot(camForward, vectorY);
        float moduleOfMultipliedVectors = vectorY.magnitude * camForward.magnitude;

        // Stored as a side effect: how far the head is above the primary controller in world
        // height.
        controllerCameraDelta = Data.camera.transform.position.y - primaryHandControllerConstraint.transform.position.y;

        // Get angle between both vectors
        float angle = Mathf.Acos(cosinusAlfa / moduleOfMultipliedVectors) * 57.29578f;

        // Negate angle when looking down
        if (camForward.y < 0)
        {
            angle *= -1;
        }
        // True when the head is not pitched more than 35 degrees downward and sits more than
        // sprintDelta above the primary controller.
        return angle > -35f && controllerCameraDelta > sprintDelta;
    }


    public bool CheckAngleView(bool isGreater, float angle)
    {
        // Get camera forward vector
        Vector3 camForward = Data.camera.transform.forward;
        Vector3 vectorY = camForward;

        // Set vertical value to 0
        vectorY.y = 0;

        float cosinusAlfa = Vector3.Dot(camForward, vectorY);
        float moduleOfMultipliedVectors = vectorY.magnitude * camForward.magnitude;

        // Get angle between both vectors
        float getAngle = Mathf.Acos(cosinusAlfa / moduleOfMultipliedVectors) * 57.29578f;

        // Negate angle when looking down
        if (camForward.y < 0)
        {
            getAngle *= -1;
        }


        // Compares the signed pitch from the same calculation as CheckView, negative when looking
        // down, against the given angle; for example, with isGreater false and angle -20, looking
        // 30 degrees down returns true.
        if (!isGreater)
            return getAngle < angle;
        else
            return getAngle > angle;
    }

    // Check for joystick direction
    bool CheckForwardJoystick(Vector2 axisInput)
    {
        bool _pass = false;

        // Forward means a stick Y above 0.25, so slight forward drift does not count.
        if(axisInput.y > 0.25f)
        {
            _pass = true;
        }
        else
        {
            _pass = false;
        }

        return _pass;
    }


    public bool CheckSprintDelta()
    {
        // Compares head height with the average height of both controller constraints; for
        // example, head 1.6 and hands at 1.0 and 1.2 give a delta of 0.5, checked against
        // sprintDelta.
        var camDelta = Data.camera.transform.position.y - ((primaryHandControllerConstraint.transform.position.y + secondaryHandControllerConstraint.transform.position.y) / 2f);

        return camDelta > sprintDelta;
    }

    public bool CheckBelowSprintHeight()
    {
        return Data.camera.transform.localPosition.y < slideHeight;
    }

    public bool ResetSprint()
    {
        // True once the head is back above 90 percent of the player's height.
        return Data.camera.transform.localPosition.y > Data.Player.playerHeight * 0.9f;
    }

    public void ResetSlide()
    {
        // Starts re-arming: CheckSlide allows the next slide only after the timer has run its full
        // second.
        resetSlideTimer = true;
    }

    // Returning Rigidbody velocity
    float GetPreviousVelocity()
    {
        if (isSliding)
        {
            // Reset to zero while sliding, so the smoothed speed has to build up again afterwards.
            prevVelocity = 0;
        }
        else
        {
            // Exponential smoothing of Rigidbody speed; with fixedDeltaTime 0.02 the factor is
            // 0.1, so each call moves 10 percent of the way toward the current speed.
            prevVelocity = Mathf.Lerp(prevVelocity, Data.Rb.velocity.magnitude, (Time.fixedDeltaTime * 5f));
        }


        return prevVelocity;
    }

    // Sliding state method
    private void CheckSlide()
    {
        if (resetSlideTimer)
        {
            // Re-arming needs the player grounded, standing above slide height and not jumping;
            // any interruption restarts the count from zero.
            if(CheckGrounded() && Data.camera.transform.localPosition.y > slideHeight && !isJumping)
            {
                resetSlideTime += Time.deltaTime;
                if(resetSlideTime >= 1)
                {
                    resetSlideTimer = false;
                    resetSlideTime = 0;
                    resetSlide = true;
                }
            }
            else
            {
                resetSlideTime = 0;
            }
        }

        // Check rigidbody velocity of player
        var rbVelocity = GetPreviousVelocity();

        // Slides need enough smoothed speed: with stored speed 3, sprintMultiplier 2 and
        // slideHeightBase 0.5 the threshold is 3.
        if (rbVelocity < (storedLocomotionSpeed * sprintMultiplier) * slideHeightBase) return;

        // A slide needs re-arming, sprinting movement and no jump or crouch; it starts when the
        // head then drops below slideHeight.
        if (resetSlide && isMoving && isSprinting && !isJumping && !isCrouching)
        {
            canSlide = true;

            if (Data.camera.transform.localPosition.y < slideHeight && canSlide && allowLocomotion && !isSliding)
            {
                // Charges the slide cost to stamina before the slide starts.
                Data.Stamina.ChangeValue(false, false, true, isJumping, isSliding);

                StartCoroutine(SlideAction());
            }
        }
        else
        {
            canSlide = false;
        }
        
    }

    public IEnumerator SlideAction()
    {
        // Starts re-arming immediately; resetSlide stays false until CheckSlide has counted the
        // required second.
        ResetSlide();

        resetSlide = false;
        canSlide = false;
        // Blocks Move's velocity writes for the slide, so the punch velocity is not overwritten by
        // stick input.
        allowLocomotion = false;
        canSprint = false;
        isSliding = true;

        // walkdirection is normalized in the controller branch of Move but scales with the stick
        // in the head-direction branch, so there the push depends on stick deflection.
        Data.Rb.velocity += slidePunchForce * walkdirection; // push Rigidbody of player in direction where it was moving before sliding

        yield return Utils.WaitForSeconds(slideDuration);

        allowLocomotion = true;

        // Zeroing the smoothed speed makes movement after the slide ramp up again from rest.
        if (!Data.Rb.isKinematic)
            interpolatedLocomotioSpeed = 0;


        isSliding = false;
    }

    // Sprinting state method
    private void CheckSprint()
    {
        if (CheckGrounded() == true)
        {
            // Jogging needs hands held well below the head (a running arm pose) and the stick
            // pushed forward.
            canJog = CheckSprintDelta() && CheckForwardJoystick(PrimaryAxisInput);

            if (CheckForwardJoystick(PrimaryAxisInput))
            {
                // With the sprint button held on either hand, sprint is allowed by the jog pose or
                // by the aim-sprint option; if neither holds, canSprint keeps its previous value.
                if (XRIPrimaryHand.FindAction("Sprint").ReadValue<float>() > 0 || XRISecondaryHand.FindAction("Sprint").ReadValue<float>() > 0)
                {
                    if (canJog)
                    {
                        canSprint = true;
                    }
                    else if(Player.useAimSprint)
                    {
                        canSprint = true;
                    }
                }
                else
                {
                    // Alternate sprint lets a near-full forward stick, magnitude 0.9 or more,
                    // sprint without the button.
                    if (Player.useAltSprint && PrimaryAxisInput.magnitude >= .9f)
                    {
                        canSprint = true;
                    }
                    else
                    {
                        canSprint = false;
                    }
                }
            }
            else
            {
                canSprint = false;
            }
        }
        else
        {
            canJog = false;
            canSprint = false;
        }
    }

    // Jumping state method
    private void CheckJump()
    {
        // Jumping requires no active stamina regeneration delay, a live and unfrozen player,
        // ground contact, no jump already running, no crouch and no slide.
        if (    !Data.Stamina.RegenDelayActive && Player.Alive && 
                !Player.freeze && CheckGrounded() && 
                !isJumping && !canCrouch && !isSliding
           )
        {
            canJump = true;

            if (XRIPrimaryHand.FindAction("Jump").WasPerformedThisFrame() || 
                XRISecondaryHand.FindAction("Jump").WasPerformedThisFrame())
            {
                if (canJump) 
                {
                    Logger.Log("Jumped");
                    StopCoroutine(JumpCoroutine());
                    StartCoroutine(JumpCoroutine());
                    Data.Stamina.ChangeValue(false, true, false, isJumping, isSliding);
                }
            }
            else if (Data.Player.useAltJump && Data.camera.transform.localPosition.y > jumpHeight && canJump)
            {
                Logger.Log("Jumped");
                StopCoroutine(JumpCoroutine());
                StartCoroutine(JumpCoroutine());
                Data.Stamina.ChangeValue(false, true, false, isJumping, isSliding);
            }


        }
    }


    // Jump state coroutine
    private IEnumerator JumpCoroutine()
    {
        // isJumping stays true for jumpCooldown, which blocks CheckJump from starting another jump
        // in that time.
        canJump = false;
        isJumping = true;
        // Added to the current velocity, so upward motion already present is kept.
        Data.Rb.velocity += jumpForce * Vector3.up;
        yield return Utils.WaitForSeconds(jumpCooldown);
        isJumping = false;
        canJump = true;
        Logger.Log("Jump ended");
    }


    public void UpdatePullVelocity(Vector3 vel)
    {
        pullVelocity = vel;
    }

    // Main locomotion method
    private Vector2 Move(bool canLocomote, Vector2 axisInput)
    {
        // Head direction steers with the camera collider's axes; otherwise the primary
        // controller's axes steer.
        if (Player.useHeadDirection)
        {
            var walkForward = Data.cameraCollider.transform.forward;
            var walkRight = Data.cameraCollider.transform.right;

            var controllerDirectionOriginal = walkRight * axisInput.x + walkForward * axisInput.y;

            walkDirectionRaw = walkForward;
            walkdirection = controllerDirectionOriginal;
        }
        else
        {
            Vector3 controllerDirectionOriginal = primaryHandControllerConstraint.transform.right * axisInput.x + primaryHandControllerConstraint.transform.forward * axisInput.y;

            

            var controllerForward = primaryHandControllerConstraint.transform.forward;
            var cameraForward = Data.cameraCollider.transform.forward;

            // If the controller faces more than about 96 degrees away from the camera, the camera
            // axes are used instead, so steering does not reverse when the hand points backward.
            if (Vector3.Dot(controllerForward,cameraForward) < -.1f)
            {
                controllerDirectionOriginal = Data.cameraCollider.transform.right * axisInput.x + Data.cameraCollider.transform.forward * axisInput.y;
            }

            walkDirectionRaw = primaryHandControllerConstraint.transform.forward;

            walkdirection = controllerDirectionOriginal.normalized;
        }

        if (canLocomote)
        {
            isMoving = axisInput.magnitude > 0;

            // Eases 10 percent per step toward locomotionSpeed, which is recomputed further down,
            // so speed changes take effect on the following steps.
            interpolatedLocomotioSpeed = Mathf.Lerp(interpolatedLocomotioSpeed, locomotionSpeed, .1f);
            // Head height as a fraction of the clamped player height feeds the speed curve, for
            // example 0.6 when the head is at 60 percent of standing height.
            var playerHeightCoef = Data.camera.transform.localPosition.y / Data.Player.clampedPlayerHeight;
            var speedCurveCoef = SpeedCurveByHeight.Evaluate(playerHeightCoef);
            interpolatedWalkDirection = Vector3.Lerp(interpolatedWalkDirection, walkdirection, Time.fixedDeltaTime * walkDirectionLerpSpeed);

            // Example: stick magnitude 1, smoothed speed 4 and a unit direction give a 4 unit
            // horizontal target before smoothing.
            var finalVelocity = axisInput.magnitude * interpolatedLocomotioSpeed * interpolatedWalkDirection;
            // A separate lerp speed applies when the stick is released, setting how quickly the
            // player brakes.
            var locomotionLerpVal = isMoving ? locomotionLerpSpeed : brakeLerpSpeed;

            if (Data.Player.InLayoutEditor)
                finalVelocity *= transform.localScale.x;

            interpolatedRbVelocity = Vector3.Lerp(interpolatedRbVelocity, finalVelocity, Time.fixedDeltaTime * locomotionLerpVal);

            // Keeps the Rigidbody's own vertical velocity so gravity and jumps are not overwritten
            // by the horizontal target.
            interpolatedRbVelocity.y = Data.Rb.velocity.y;

            if (CheckGrounded() == true)
            {
                if (isMoving)
                {
                    // Jog pose gives sprint or jog speed; aim sprint gives only jog speed even
                    // though it sets isSprinting.
                    if (canJog)
                    {
                        if (canSprint == true)
                        {
                            locomotionSpeed = storedLocomotionSpeed * sprintMultiplier;
                            isSprinting = true;
                        }
                        else
                        {
                            isJogging = true;
                            locomotionSpeed = storedLocomotionSpeed * jogMultiplier;
                            isSprinting = false;
                        }

                        if (!isMoving)
                        {
                            isJogging = false;
                            isSprinting = false;
                        }
                    }
                    else if (Player.useAimSprint)
                    {
                        if (canSprint)
                        {
                            locomotionSpeed = storedLocomotionSpeed * jogMultiplier;
                            isJogging = true;
                            isSprinting = true;
                        }
                        else
                        {
                            locomotionSpeed = storedLocomotionSpeed;
                            isJogging = false;
                            isSprinting = false;
                        }
                    }
                    else
                    {
                        locomotionSpeed = storedLocomotionSpeed;
                        isJogging = false;
                        isSprinting = false;
                    }

                }
                else
                {
                    // With no stick input the smoothed speed drops to zero at once.
                    interpolatedLocomotioSpeed = 0;
                    locomotionSpeed = storedLocomotionSpeed;
                    isSprinting = false;
                    isJogging = false;
                }

                // Example: stored speed 3 times sprintMultiplier 2 gives 6, a curve value of 0.8
                // gives 4.8, and a hands boost of 1.1 gives 5.28.
                locomotionSpeed *= speedCurveCoef;


                if (isMoving)
                    locomotionSpeed *= handsRunBoost;

                if (heightGlitching)
                    locomotionSpeed *= heightGlitchMultiplier;


                // pullVelocity is added on top, so outside forces set through UpdatePullVelocity
                // move the player while grounded.
                if (!Data.Rb.isKinematic)
                    Data.Rb.velocity = interpolatedRbVelocity + pullVelocity;
            }
            else
            {
                // In the air only a horizontal push is added each step, and only while total speed
                // is under 10; airStrafeForce 100 makes the factor 1.
                if (Data.Rb.velocity.magnitude < 10f)
                {
                    var vel = new Vector3(interpolatedRbVelocity.x, 0, interpolatedRbVelocity.z);
                    Data.Rb.velocity += airStrafeForce / 100f * vel;
                }
            }

            if(deadState) isJogging = true;
        }

        storePositionWorld = transform.position;

        return axisInput;
    }

    public void ToggleAllowLocomotion(bool state)
    {
        allowLocomotion = state;
    }

    public void UpdateTurnState(bool state)
    {
        isTurning = state;
    }

    public void UpdateBreakOffBoost(float multiplier)
    {
        // Scales from the stored value, so repeated calls do not compound and a multiplier of 1
        // restores the original.
        sprintMultiplier = storedSprintMultiplier * multiplier;
    }

    public void UpdateHandsRunBoost(float boost)
    {
        // The boost only applies while moving; otherwise it resets to 1, which also lets stamina
        // regenerate.
        handsRunBoost = isMoving ? boost : 1;
    }

    public void ResetStates()
    {
        // Slide and jump flags are left to their coroutines, which clear them when they finish.
        canCrouch = false;
        canJog = false;
        canJump = false;
        canSprint = false;

        isSprinting = false;
        isJogging = false;
        isMoving = false;
        isTurning = false;
    }

    #endregion
}
