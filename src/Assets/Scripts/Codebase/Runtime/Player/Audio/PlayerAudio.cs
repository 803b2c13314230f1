/*
 * Plays player movement sounds on clients. Footsteps that depend on the surface, plus landing,
 * slide and jump clips, all share one footstep AudioSource, while a looping stamina source changes
 * its volume with stamina. FixedUpdate reads movement state from PlayerMover and Stamina for the
 * local or offline player, and from PlayerAnimator and the synced speed for remote players, then
 * runs the handlers in a fixed order. Fall_Handle stores the grounded flag that footsteps check on
 * the next tick. The slide and jump coroutines hold flags so that each action starts its sound
 * once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using NaughtyAttributes;
using Random = UnityEngine.Random;

public class PlayerAudio : MonoBehaviour
{
    private const string FootstepsHeader = "FootSteps";
    private const string StaminaHeader = "Stamina";
    public PlayerData Data;
    public PlayerMover PlayerMover;
    public PlayerAnimator PlayerAnimator;
    public Stamina Stamina;

    public Vector2 FootstepsVolume;
    /// <summary>
    /// x and y are the two ends of a volume range: StaminaVolume.y is used at zero stamina and
    /// StaminaVolume.x at full stamina.
    /// </summary>
    public Vector2 StaminaVolume;

    [Foldout(FootstepsHeader)] public bool useFootsteps = true;
    [Foldout(FootstepsHeader)] public AnimationCurve _stepDelayCurve;
    [Foldout(FootstepsHeader)] public AudioSource footstepAudioSource;

    [SerializeField] List<Clips> _materialFootstepSounds;
    [SerializeField] AudioClip[] _SlideSounds;
    [SerializeField] AudioClip[] _FallSounds;
    [SerializeField] AudioClip[] _JumpSounds;

    /// <summary>
    /// Counts down between steps; a step plays once it reaches zero or below and the ground cast
    /// hits.
    /// </summary>
    float footstepTimer;
    float PreviousRbVelocity;
    /// <summary>
    /// Grounded result of the previous tick, written at the end of Fall_Handle.
    /// </summary>
    bool checkGroundedPreviousFrame;
    bool stillSliding;
    bool stillJumping;

    float currentStepDelay;
    string previousMaterialName = "pisun";

    [Foldout(StaminaHeader)] public AudioSource staminaAudioSource;
    [Foldout(StaminaHeader)] public AudioClip _staminaSounds;

    /// <summary>
    /// Linear remap with no clamping, so an x outside the speed range goes past the volume range.
    /// For example, x 6 mapped from 0..8 onto 1..0 gives 1 + 6 * (0 - 1) / 8 = 0.25.
    /// </summary>
    private static float VolumeMap(float x, float minSpeed, float maxSpeed, float minVolume, float maxVolume)
    {
        return minVolume + (x - minSpeed) * (maxVolume - minVolume) / (maxSpeed - minSpeed);
    }

    /// <summary>
    /// Servers disable the component so FixedUpdate stops running; clients wait one second and then
    /// start the stamina loop.
    /// </summary>
    private IEnumerator Start()
    {
        if (Utils.IsServer)
        {
            enabled = false;
            yield break;
        }

        yield return Utils.WaitForSeconds(1f);

        StaminaStart();
    }

    /// <summary>
    /// Maps rigidbody speed from 1 at standstill down to 0 at full sprint speed, and the curve
    /// turns that into the delay. For example, locomotion speed 4 and multiplier 2 give maxSpeed 8,
    /// so a speed of 4 evaluates the curve at 0.5.
    /// </summary>
    private float GetCurrentStepDelay()
    {
        var maxSpeed = PlayerMover.storedLocomotionSpeed * PlayerMover.sprintMultiplier;
        var progress = VolumeMap(Data.Rb.velocity.magnitude, 0f, maxSpeed, 1f, 0f);
        progress = _stepDelayCurve.Evaluate(progress);
        return progress;
    }

    /// <summary>
    /// Same mapping for remote players, using Player.CalculatedSpeed and the stored sprint
    /// multiplier instead of rigidbody velocity.
    /// </summary>
    private float GetCurrentStepDelayNetwork()
    {
        var maxSpeed = PlayerMover.storedLocomotionSpeed * PlayerMover.storedSprintMultiplier;
        var progress = VolumeMap(Data.Player.CalculatedSpeed, 0f, maxSpeed, 1f, 0f);
        progress = _stepDelayCurve.Evaluate(progress);
        return progress;
    }

    private void StaminaStart()
    {
        staminaAudioSource.clip = _staminaSounds;
        staminaAudioSource.Play();
    }

    void FixedUpdate()
    {
        if (Utils.IsServer) return;

        // The footsteps toggle gates every handler below, including stamina volume.
        if (useFootsteps)
            if (Utils.IsOffline || Data.NetworkPlayer.IsLocalPlayer)
            {
                currentStepDelay = GetCurrentStepDelay();
                Handle_Footsteps(PlayerMover.isMoving, !PlayerMover.isSliding, currentStepDelay);
                Handle_Jump(PlayerMover.isJumping);
                // Runs after Handle_Footsteps, so footsteps still see the old grounded flag; on
                // the landing tick only the fall sound plays.
                Fall_Handle();
                if (PlayerMover.isSliding && !stillSliding) Handle_Slide();
                StaminaAudion_Handle(Stamina.Value);
            }
            else if (Utils.IsOnline)
            {
                currentStepDelay = GetCurrentStepDelayNetwork();
                Handle_Footsteps(PlayerAnimator.IsMoving, !PlayerAnimator.IsSliding, currentStepDelay);
                Handle_Jump(PlayerAnimator.IsJumping);
                Fall_Handle();
                if (PlayerAnimator.IsSliding && !stillSliding) Handle_Slide();
                // Remote players pass zero stamina, so their stamina source sits at
                // StaminaVolume.y.
                StaminaAudion_Handle(0f);
            }
    }

    private void StaminaAudion_Handle(float stamina)
    {
        staminaAudioSource.volume = VolumeMap(stamina, 0f, Stamina.MaxValue, StaminaVolume.y, StaminaVolume.x);
    }

    private void Fall_Handle()
    {
        // Plays a landing clip only on the tick when the player goes from airborne to grounded.
        if (!checkGroundedPreviousFrame && PlayerMover.CheckGrounded())
        {
            footstepAudioSource.volume = 1f;
            footstepAudioSource.clip = _FallSounds[Random.Range(0, _FallSounds.Length)];
            footstepAudioSource.Play();
        }

        checkGroundedPreviousFrame = PlayerMover.CheckGrounded();
    }

    void Handle_Footsteps(bool isMoving, bool onlyWalking, float currentStepDelay)
    {
        if (!PlayerMover.CheckGrounded()) return;
        // Needs movement, no slide, and ground contact on both this tick and the previous one.
        if ((isMoving) & onlyWalking & checkGroundedPreviousFrame)
        {
            // Inside FixedUpdate, Time.deltaTime returns the fixed timestep.
            footstepTimer -= Time.deltaTime;
            // A longer step delay gives a quieter step; for example, a delay of 0.3 gives volume
            // 0.7.
            footstepAudioSource.volume = 1f - currentStepDelay;

            if (footstepTimer <= 0)
                if (Physics.Raycast(Data.playerModel.transform.position + Vector3.up * 0.05f, -Vector3.up,
                        out var hit, 0.2f))
                {
                    string materialName = hit.collider.sharedMaterial != null ? hit.collider.sharedMaterial.name : string.Empty;
                    // Cuts off a clip that is still playing when the surface changes.
                    if (previousMaterialName != materialName) footstepAudioSource.Stop();

                    footstepAudioSource.clip = GetSound(materialName);
                    footstepAudioSource.Play();

                    previousMaterialName = materialName;
                    footstepTimer = currentStepDelay;
                }
        }
    }

    /// <summary>
    /// Plays one footstep on demand, using the same ground cast as Handle_Footsteps but leaving the
    /// timer untouched.
    /// </summary>
    public void SingleStep()
    {
        if (Physics.Raycast(Data.playerModel.transform.position + Vector3.up * 0.05f, -Vector3.up,
                out var hit, 0.2f))
        {
            string materialName = hit.collider.sharedMaterial != null ? hit.collider.sharedMaterial.name : string.Empty;
            if (previousMaterialName != materialName) footstepAudioSource.Stop();

            footstepAudioSource.clip = GetSound(materialName);
            footstepAudioSource.Play();

            previousMaterialName = materialName;
        }
    }

    void Handle_Slide()
    {
        if (!PlayerMover.CheckGrounded()) return;
        // stillSliding stays true for slideDuration seconds, so a slide sound starts at most once
        // in that span.
        if (!stillSliding)
        {
            StopCoroutine(StillSlidingCoroutine());
            StartCoroutine(StillSlidingCoroutine());
        }
    }

    IEnumerator StillSlidingCoroutine()
    {
        stillSliding = true;
        footstepAudioSource.clip = _SlideSounds[Random.Range(0, _SlideSounds.Length)];
        footstepAudioSource.volume = 1f;
        footstepAudioSource.Play();
        yield return new WaitForSeconds(PlayerMover.slideDuration);
        stillSliding = false;
    }

    void Handle_Jump(bool isJumping)
    {
        // A jump sound plays once; later jumps are ignored until the coroutine clears
        // stillJumping.
        if (Data.Player.Alive & isJumping & !stillJumping)
        {
            StartCoroutine(StillJumpingCoroutine());
        }
    }

    IEnumerator StillJumpingCoroutine()
    {
        stillJumping = true;
        footstepAudioSource.PlayOneShot(_JumpSounds[Random.Range(0, _JumpSounds.Length)]);
        footstepAudioSource.volume = 1f;
        yield return new WaitForSeconds(_JumpSounds.Length);
        stillJumping = false;
    }

    /// <summary>
    /// Returns a random clip from the first entry whose name equals the collider's physic material
    /// name. It returns null when nothing matches, which includes the empty name used for colliders
    /// with no material.
    /// </summary>
    AudioClip GetSound(string SurfaceName)
    {
        AudioClip Sound = null;

        foreach (var Clip in _materialFootstepSounds)
            if (Clip.SurfaceName == SurfaceName)
            {
                Sound = Clip.Value[Random.Range(0, Clip.Value.Length)];
                break;
            }

        return Sound;
    }

    /// <summary>
    /// Inspector entry that pairs a physic material name with the clips that may play on that
    /// surface.
    /// </summary>
    [System.Serializable]
    struct Clips
    {
        public string SurfaceName;
        public AudioClip[] Value;
    }
}
