/*
 * Covers the screen with two eyelid planes that slide between open positions set in the editor and
 * y = 0, optionally fading the MasterVolume mixer parameter. Closing lowers the volume to
 * _reduceVolumeTo, may show a random icon (or the scoreboard render texture after UseRT), and
 * raises _eyesClosing and then _eyesClosed. Opening restores the saved master level, hides the
 * icon and raises _eyesOpening. A full blink chains close, a wait of nightTime, and open. Every
 * public entry point stops running coroutines first, so only one animation drives the planes.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

public class Blink : MonoBehaviour
{
    [SerializeField] private RawImage _topPlane;
    [SerializeField] private RawImage _bottomPlane;
    [SerializeField] private RawImage _iconImage;
    [SerializeField] private RawImage _scoreboardRT;
    [SerializeField] private float _duration;
    [SerializeField] private float _nightTime;
    [SerializeField] private AudioMixer _masterSound;
    [SerializeField, Range(-80f, 0f), Tooltip("Decibels")] private float _reduceVolumeTo;

    [SerializeField] private GameEvent _eyesClosing;
    [SerializeField] private GameEvent _eyesClosed;
    [SerializeField] private GameEvent _eyesOpening;
    [SerializeField] private List<Texture2D> _icons = new List<Texture2D>();
    [SerializeField] private bool _iconActive = true;

    public float Duration => _duration;

    [SerializeField] private Vector3 _topOpenPos;
    [SerializeField] private Vector3 _bottomOpenPos;
    /// <summary>
    /// Editor preview: OnValidate places the planes at this fraction between open (0) and closed
    /// (1).
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float _stateLerp;
    private bool _useRT;
    private RawImage _curIcon;

    private void OnValidate()
    {
        ApplyState(_stateLerp);
    }
    private void ApplyState(float t)
    {
        Vector3 topOpen = _topOpenPos;
        Vector3 bottomOpen = _bottomOpenPos;

        Vector3 topClose = topOpen;
        // Closed means the plane's local y is 0, keeping the x and z of the open position.
        topClose.y = 0;

        Vector3 bottomClose = bottomOpen;
        bottomClose.y = 0;

        _topPlane.transform.localPosition = Vector3.Lerp(topOpen, topClose, t);
        _bottomPlane.transform.localPosition = Vector3.Lerp(bottomOpen, bottomClose, t);
    }
    private void Awake()
    {
        _curIcon = _iconImage;
    }
    private void Start()
    {
        _topPlane.enabled = true;
        _bottomPlane.enabled = true;
    }
    public void WaitAndOpen(float wait, bool showLogo = false)
    {
        // showLogo defaults to false here, so opening leaves the icon untouched; audio still
        // fades, because useAudio keeps its default of true.
        Utils.WaitAndPerform(wait, () =>
        {
            OpenEyes(showLogo: showLogo);
        });
    }
    public void StartBlink(bool useAudio = true)
    {
        StopAllCoroutines();
        StartCoroutine(BlinkRoutine(_duration, _nightTime, useAudio));
    }
    public void StartBlink(float blinkDuration, float nightTime, bool useAudio = true)
    {
        StopAllCoroutines();
        StartCoroutine(BlinkRoutine(blinkDuration, nightTime, useAudio));
    }
    public void OpenEyes(bool useAudio = true, bool showLogo = true)
    {
        StopAllCoroutines();
        StartCoroutine(HalfBlinkRoutine(true, _duration, useAudio, showLogo));
    }
    public void OpenEyes(float duration, bool useAudio = true, bool showLogo = true)
    {
        StopAllCoroutines();
        StartCoroutine(HalfBlinkRoutine(true, duration, useAudio, showLogo));
    }
    public void CloseEyes(bool useAudio = true, bool showLogo = true)
    {
        StopAllCoroutines();
        StartCoroutine(HalfBlinkRoutine(false, _duration, useAudio, showLogo));
    }
    public void CloseEyes(float duration, bool useAudio = true, bool showLogo = true)
    {
        StopAllCoroutines();
        StartCoroutine(HalfBlinkRoutine(false, duration, useAudio, showLogo));
    }

    private IEnumerator HalfBlinkRoutine(bool open, float duration, bool useAudio, bool showLogo = true)
    {
        float passedTime = 0;

        _topPlane.enabled = true;
        _bottomPlane.enabled = true;

        // Starting from the current positions lets a half-blink that was interrupted midway
        // continue smoothly in either direction.
        Vector3 topStart = _topPlane.transform.localPosition;
        Vector3 bottomStart = _bottomPlane.transform.localPosition;

        Vector3 topEnd = topStart;
        topEnd.y = 0;

        Vector3 bottomEnd = bottomStart;
        bottomEnd.y = 0;

        float masterVol = 0f;
        if (useAudio)
        {
            // The target level stays 0 when useAudio is false or no value is saved; otherwise the
            // saved integer is used directly as the mixer value for opening.
            if (DataSerializer.TryLoadValue(GeneralSettings.MasterLvl, out int vol))
            {
                masterVol = vol;
            }
        }
        _masterSound.GetFloat("MasterVolume", out var startVol);
        float endVol;

        if (open)
        {
            if (showLogo) HideIcon();

            topEnd = _topOpenPos;
            bottomEnd = _bottomOpenPos;
            endVol = masterVol;
            _eyesOpening.Raise();
        }
        else
        {
            endVol = _reduceVolumeTo;
            _eyesClosing.Raise();
        }

        // Example: with a duration of 0.5 s and 0.25 s passed, t is 0.5, so each plane and the
        // volume are halfway. A zero duration skips the loop and jumps straight to the end state.
        while (passedTime < duration)
        {
            _topPlane.transform.localPosition = Vector3.Lerp(topStart, topEnd, passedTime / duration);
            _bottomPlane.transform.localPosition = Vector3.Lerp(bottomStart, bottomEnd, passedTime / duration);

            if (useAudio)
            {
                float lerpedVol = Mathf.Lerp(startVol, endVol, passedTime / duration);
                _masterSound.SetFloat("MasterVolume", lerpedVol);
            }

            passedTime += Time.deltaTime;
            yield return null;
        }

        _topPlane.transform.localPosition = topEnd;
        _bottomPlane.transform.localPosition = bottomEnd;

        if (useAudio)
        {
            _masterSound.SetFloat("MasterVolume", endVol);
        }

        // The planes stay enabled after closing so the screen remains covered, and they are
        // disabled only after opening.
        if (!open)
        {
            if (showLogo) ShowIcon();

            _eyesClosed.Raise();
        }
        else
        {
            _topPlane.enabled = false;
            _bottomPlane.enabled = false;
        }
    }
    private IEnumerator BlinkRoutine(float duration, float nightTime, bool useAudio)
    {
        _topPlane.enabled = true;
        _bottomPlane.enabled = true;

        // The nested half-blinks run on this behaviour, so a public call's StopAllCoroutines stops
        // them too. They use the default showLogo of true, so a full blink shows and then hides
        // the icon.
        yield return StartCoroutine(HalfBlinkRoutine(false, duration, useAudio));
        yield return Utils.WaitForSeconds(nightTime);
        yield return StartCoroutine(HalfBlinkRoutine(true, duration, useAudio));

        _topPlane.enabled = false;
        _bottomPlane.enabled = false;
    }

    private void ShowIcon()
    {
        if (!_iconActive) return;

        if (!_useRT)
        {
            // Random.Range with ints excludes the upper bound, so id lies in 0..Count-1.
            int id = Random.Range(0, _icons.Count);
            _curIcon.texture = _icons[id];
        }

        _curIcon.gameObject.SetActive(true);
    }
    private void HideIcon()
    {
        if (!_iconActive) return;

        _curIcon.gameObject.SetActive(false);
        // Scoreboard mode lasts one close/open cycle, because hiding the icon reverts to the
        // regular icon image.
        if (_useRT)
        {
            _useRT = false;
            _curIcon = _iconImage;
        }
    }
    /// <summary>
    /// Makes the next closed-eye icon show the scoreboard render texture instead of a random icon.
    /// </summary>
    public void UseRT()
    {
        _useRT = true;
        _curIcon = _scoreboardRT;
    }
}
