/*
 * Plays a random clip with fade-in, hold and fade-out. Update separately cuts play short after
 * _duration seconds by stopping the routine and fading out. Fades start from the source's current
 * volume, so an interrupted fade continues from where it was.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class EventAudio : MonoBehaviour
{
    [SerializeField]
    private AudioSource _source;

    [SerializeField]
    private float _duration;

    [SerializeField]
    private float _fadeDuration;

    private float _playTime;

    private bool _isPlaying;

    [SerializeField]
    private List<AudioClip> _clips = new List<AudioClip>();

    private void Update()
    {
        if (!_isPlaying)
        {
            return;
        }

        if (_playTime >= _duration)
        {
            StopAllCoroutines();
            _isPlaying = false;
            _playTime = 0;

            StartCoroutine(FadeRoutine(false, _fadeDuration));
        }

        _playTime += Time.deltaTime;
    }

    [ContextMenu("Play")]
    public void Play()
    {
        _isPlaying = true;

        StopAllCoroutines();
        StartCoroutine(PlayRoutine());
    }

    private IEnumerator PlayRoutine()
    {
        _source.clip = _clips[Random.Range(0, _clips.Count)];
        _source.Play();

        // Hold time between fades, e.g. a 10 s clip with 1 s fades holds 8 s.
        float midDuration = _source.clip.length - 2 * _fadeDuration;

        yield return FadeRoutine(true, _fadeDuration);

        yield return Utils.WaitForSeconds(midDuration);

        yield return FadeRoutine(false, _fadeDuration);
    }

    private IEnumerator FadeRoutine(bool fadeIn, float duration)
    {
        float start = _source.volume;
        float target = fadeIn ? 1 : 0;

        float passedTime = 0;

        // A zero duration skips the loop and sets the target at once.
        while (passedTime < duration)
        {
            _source.volume = Mathf.Lerp(start, target, passedTime / duration);
            passedTime += Time.deltaTime;
            yield return null;
        }

        _source.volume = target;
    }
}
