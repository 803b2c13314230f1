/*
 * Animates a frame-index float on the RawImage's material. Open sweeps it across the first half of
 * the frame range, and Close continues from wherever Open reached to the last frame. Both routines
 * share _curFrame so that Close can resume mid-animation, and Close stops any running routine
 * first.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class LoadingIcon : MonoBehaviour
{
  [SerializeField]
  private RawImage _image;
  [SerializeField]
  private int _startFrame;
  [SerializeField]
  private int _totalFrames;
  [SerializeField]
  private string _frameIdName;
  [SerializeField]
  private float _openDuration;
  [SerializeField]
  private float _closeDuration;

  private float _deltaTime;
  private int _frameIdNameId;
  private float _curFrame;


  private void Awake()
  {
    // Sampled once here, so both routines advance time by this fixed step each frame rather than
    // by that frame's own delta.
    _deltaTime = Time.deltaTime;
    _frameIdNameId = Shader.PropertyToID(_frameIdName);
  }

  public void Open()
  {
    StartCoroutine(OpenAnimationRoutine(_openDuration));
  }

  public void Close()
  {
    StopAllCoroutines();
    StartCoroutine(CloseAnimationRoutine(_closeDuration));
  }

  private IEnumerator OpenAnimationRoutine(float duration)
  {
    _image.material.SetFloat(_frameIdNameId, 0);

    float passedTime = 0;
    float start = _startFrame - 1;
    // With _startFrame 1 and _totalFrames 20, start is 0 and end is 0 + 10 - 1 = 9.
    float end = start + _totalFrames * 0.5f - 1;

    _curFrame = start;

    while(passedTime < duration)
    {
      float frame =  Mathf.Lerp(start, end, passedTime / duration);
      _curFrame = frame;
      _image.material.SetFloat(_frameIdNameId, frame);

      passedTime += _deltaTime;
      yield return null;
    }
    _curFrame = end;
    _image.material.SetFloat(_frameIdNameId, end);
  }
  private IEnumerator CloseAnimationRoutine(float duration)
  {
    float passedTime = 0;
    // Resumes from the last frame Open wrote, for example 9, and runs to _totalFrames - 1, which
    // is 19 in the same example.
    float start = _curFrame;
    float end = _totalFrames - 1;

    while(passedTime < duration)
    {
      float frame =  Mathf.Lerp(start, end, passedTime / duration);
      _image.material.SetFloat(_frameIdNameId, frame);

      passedTime += _deltaTime;
      yield return null;
    }

    _image.material.SetFloat(_frameIdNameId, end);
  }
}
