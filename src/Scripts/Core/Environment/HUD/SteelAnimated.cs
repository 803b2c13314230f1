/*
 * Swings the container back and forth around its starting z rotation with DOTween, forever. Awake
 * records the start angle and builds the shared easing parameters. Start then launches the first
 * swing, and each completed tween starts the swing in the opposite direction.
 */
using DG.Tweening;
using UnityEngine;


public class SteelAnimated : MonoBehaviour
{
    public GameObject container;

    public int amplitude;
    public float duration;
    private float startRot;
    public AnimationCurve _curve;

    private TweenParams _tweenParams;


    #region Unity Methods
    private void Start()
    {
        Animate(true);

    }
    private void Awake()
    {
        startRot = container.transform.rotation.eulerAngles.z;
        UpdateTweenParams();
    }
    #endregion


    #region Private Methods
    private void UpdateTweenParams()
    {
        if (_tweenParams == null)
            _tweenParams = new TweenParams();

        _tweenParams.SetEase(_curve);
    }

    private void Animate(bool right)
    {
        // With startRot 0 and amplitude 10, the container turns to 10, then to -10, then back to
        // 10. The x and y angles are reset to 0.
        float yPos = (right) ?(startRot + amplitude) :(startRot - amplitude);
        Vector3 pos = Vector3.zero;

        pos.z = yPos;

        bool next = !right;
        container.transform.DOLocalRotate(pos, duration).SetAs(_tweenParams).OnComplete(() => { Animate(next); });       
    }
    #endregion
}
