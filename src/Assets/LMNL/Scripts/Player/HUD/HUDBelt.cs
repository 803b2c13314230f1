/*
 * Belt HUD that follows through FollowContainer and shows a row of pod models. UpdatePodsCount
 * grows the first count models and shrinks the rest along ScaleCurve, which Start stretches to
 * Duration.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

public class HUDBelt : FollowContainer
{
    public Smooth_Follow Follow;
    public HUDBeltTrigger Trigger;
    public Transform FollowHide;
    public GameObject Visuals;
    public GameObject[] models;
    public AnimationCurve ScaleCurve;
    public float Duration;

    public bool Active => Visuals.activeSelf;

    private void Start()
    {
        Init(Follow, Follow.to, FollowHide, true);
        ScaleCurve = Utils.ScaleCurve(ScaleCurve, Duration, 1);
    }

    public override void UpdateVisualState(bool state)
    {
        Visuals.SetActive(state);
    }

    public void UpdatePodsCount(int count)
    {
        // Cancels scale routines still running so an older one can't keep resizing a model.
        StopAllCoroutines();
        for (int i = 0; i < models.Length; i++)
        {
            // For example, count 2 with four models grows models 0 and 1 and shrinks 2 and 3.
            bool active = i < count;
            StartCoroutine(ScaleRoutine(models[i], active, Duration));
        }
    }

    private IEnumerator ScaleRoutine(GameObject gameObject, bool active, float duration)
    {
        // Growing runs the curve from 0 up to duration; shrinking runs it from duration down to 0,
        // which then becomes the target.
        float passedTime = active ? 0 : duration;
        duration = active ? duration : 0;
        bool goOn = true;
        // The step is the frame time read once, when the routine starts.
        float delta = active ? Time.deltaTime : -Time.deltaTime;

        // A model already at its end scale is left alone.
        if (gameObject.transform.localScale == Vector3.one * ScaleCurve.Evaluate(duration))
        {
            yield break;
        }

        while (goOn)
        {
            gameObject.transform.localScale = Vector3.one * ScaleCurve.Evaluate(passedTime);
            passedTime += delta;
            yield return null;
            goOn = active ? passedTime < duration : passedTime > duration;
        }

        gameObject.transform.localScale = Vector3.one * ScaleCurve.Evaluate(duration);
    }
}
