/*
 * Plays random clang sounds while a grabbed object is shaken. While an interactor holds the
 * interactable given to Init, Update samples the interactor's local position every 0.025 s into a
 * queue of the last 10 samples. The hand counts as shaking when its current position is at least
 * ShakeDistance from the oldest sample. Each shake starts a coroutine that plays a clip with
 * Chance percent probability and then blocks further sounds for PerSoundDelay seconds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class ClangSoundsPerformer : MonoBehaviour
{
    public AudioSource AudioSource;
    public AudioClip[] ClangSounds;
    public float ShakeDistance = 0.2f;
    public float PerSoundDelay = 0.5f;
    [Range(0, 100)]
    public int Chance = 40;
    
    private Queue<Vector3> _positions = new Queue<Vector3>();
    private XRGrabInteractable _interactable;
    private const int _positionsSaveAmount = 10;
    private const float _positionsSaveRate = 0.025f;
    private bool _playingSound;
    private float _passedTime;

    /// <summary>
    /// False until Init supplies an interactable, so Update does nothing before that.
    /// </summary>
    private bool _hasInteractor => _interactable != null && _interactable.selectingInteractor != null;

    public void Init(XRGrabInteractable interactable)
    {
        _interactable = interactable;
    }

    protected void Update()
    {
        if (_hasInteractor)
        {
            if (_passedTime >= _positionsSaveRate)
            {
                _passedTime = 0;
                SavePosition();
            }
            
            if (_positions.Count > 0)
            {
                if (IsShaking())
                {
                    if (!_playingSound)
                    {
                        PlaySound(RetrieveSound());
                    }
                }
            }

            _passedTime += Time.deltaTime;
        }
    }

    protected void SavePosition()
    {
        _positions.Enqueue(_interactable.selectingInteractor.transform.localPosition);

        // Keeps a window of about 10 × 0.025 = 0.25 s of motion.
        if (_positions.Count > _positionsSaveAmount)
        {
            _positions.Dequeue();
        }
    }

    protected virtual AudioClip RetrieveSound()
    {
        return ClangSounds[Random.Range(0, ClangSounds.Length)];
    }

    protected void PlaySound(AudioClip sound)
    {
        // A Chance of 0 skips the coroutine entirely, so no cooldown starts.
        if (Chance == 0)
        {
            return;
        }

        StartCoroutine(SoundRoutine(RetrieveSound(), PerSoundDelay));
    }

    protected virtual bool IsShaking()
    {
        return Vector3.Distance(_interactable.selectingInteractor.transform.localPosition, _positions.Peek()) >= ShakeDistance;
    }

    IEnumerator SoundRoutine(AudioClip sound, float duration)
    {
        // Range(1, 101) yields 1 to 100, so Chance 40 plays on 40 of every 100 rolls.
        if (Random.Range(1, 101) <= Chance)
        {
            AudioSource.PlayOneShot(sound);
        }

        // The cooldown applies whether or not the roll played a sound.
        _playingSound = true;

        yield return Utils.WaitForSeconds(duration);

        _playingSound = false;
    }
}
