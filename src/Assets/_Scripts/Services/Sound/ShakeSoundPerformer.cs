using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

/// <summary>
/// Plays a ball-rattle sound when the held container is shaken. It picks a many-balls or few-balls
/// clip by fill level.
/// </summary>
public class ShakeSoundPerformer : MonoBehaviour
{
    public float ShakeDistance = 0.2f;
    public float ShakeAngle = 30f;
    public float PerSoundDelay;
    public float RandomVolumeRange = 0.05f;
    public float RandomPitchRange = 0.2f;
    public AudioSource AudioSource;
    public AudioClip[] ManyBallsSounds;
    public AudioClip[] FewBallsSounds;
    public float volume;
    private bool _hasInteractor => _interactable != null && _interactable.selectingInteractor != null;

    public event UnityEngine.Events.UnityAction BallsShakeHappened;

    private const int _positionsSaveAmount = 10;
    /// <summary>
    /// 10 samples taken every 0.025 s, so the oldest queued position is about 0.25 s old.
    /// </summary>
    private const float _positionsSaveRate = 0.025f;

    private XRGrabInteractable _interactable;
    private IShakeable _shakeable;
    private Queue<Vector3> _positions = new Queue<Vector3>();
    private bool _playingSound;
    private Quaternion _lastRotation;
    private float _passedTime;
    private float _startVolume;
    private float _startPitch;

    private void Start()
    {
        AudioSource.volume = volume;
    }

    private void OnDisable()
    {
        StopAllCoroutines();
        // A coroutine stopped here never clears the flag itself, so it is reset to keep sound from
        // staying blocked.
        _playingSound = false;
    }

    public void Init(IShakeable shakeable, XRGrabInteractable interactable)
    {
        _shakeable = shakeable;
        _interactable = interactable;
        _lastRotation = Quaternion.identity;
        // The volume and pitch read here are the centres of the random variation in SoundRoutine.
        _startVolume = AudioSource.volume;
        _startPitch = AudioSource.pitch;
    }

    private void Update()
    {
        if (_hasInteractor)
        {
            // Saving every x milliseconds controller position
            if (_passedTime >= _positionsSaveRate)
            {
                // Resetting to 0 drops any overshoot, so samples are at least 0.025 s apart.
                _passedTime = 0;

                _positions.Enqueue(_interactable.selectingInteractor.transform.localPosition);

                if (_positions.Count > _positionsSaveAmount)
                    _positions.Dequeue();
            }

            // Count is checked first because IsShaking peeks the queue, which throws when empty.
            if (_positions.Count > 0 && IsShaking())
            {
                // Rotation is compared with the pose at the last detected shake, starting from
                // identity.
                _lastRotation = _interactable.selectingInteractor.transform.localRotation;

                // The flag blocks a new sound until PerSoundDelay has passed. Both clip arrays
                // must be non-empty.
                if (!_playingSound)
                {
                    // Sound selection
                    AudioClip manyBallsAudio = ManyBallsSounds[Random.Range(0, ManyBallsSounds.Length)];
                    AudioClip fewBallsAudio = FewBallsSounds[Random.Range(0, FewBallsSounds.Length)];

                    // Is there you have the majority of balls, then sound of many balls will be played, else fallen balls sound is going to be played
                    AudioClip clip = _shakeable.CurrentAmount > _shakeable.Capacity / 2 ? manyBallsAudio : fewBallsAudio;

                    StartCoroutine(SoundRoutine(clip, PerSoundDelay));
                }
            }

            _passedTime += Time.deltaTime;
        }
    }
    /// <summary>
    /// Plays whether or not a sound is already running or anything is held. Init must have been
    /// called first.
    /// </summary>
    public void ShakeBalls()
    {
        AudioClip manyBallsAudio = ManyBallsSounds[Random.Range(0, ManyBallsSounds.Length)];
        AudioClip fewBallsAudio = FewBallsSounds[Random.Range(0, FewBallsSounds.Length)];

        // Is there you have the majority of balls, then sound of many balls will be played, else fallen balls sound is going to be played
        AudioClip clip = _shakeable.CurrentAmount > _shakeable.Capacity / 2 ? manyBallsAudio : fewBallsAudio;

        StartCoroutine(SoundRoutine(clip, PerSoundDelay));
    }

    private IEnumerator SoundRoutine(AudioClip sound, float duration)
    {
        _playingSound = true;
        AudioSource.volume = Random.Range(_startVolume - RandomVolumeRange, _startVolume + RandomVolumeRange);
        AudioSource.pitch = Random.Range(_startPitch - RandomPitchRange, _startPitch + RandomPitchRange);
        AudioSource.PlayOneShot(sound);
        BallsShakeHappened?.Invoke();
        yield return Utils.WaitForSeconds(duration);
        _playingSound = false;
    }

    private bool IsShaking()
    {
        // Checks are there balls in the container
        bool result1 = _shakeable.CurrentAmount > 0;
        // Is the container moved a bit from the last state(based on the position)
        bool result2 = Vector3.Distance(_interactable.selectingInteractor.transform.localPosition, _positions.Peek()) >= ShakeDistance;
        // Is the container rotated a bit from the last state(based on the rotation)
        bool result3 = Quaternion.Angle(_interactable.selectingInteractor.transform.localRotation, _lastRotation) >= ShakeAngle;

        // If there are balls and the container was moved or rotated
        if (result1 && (result2 || result3))
            return true;

        return false;
    }
}
