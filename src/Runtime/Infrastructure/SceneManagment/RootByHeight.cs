/*
 * Every frame, reads the animator's CameraHeight float, maps it through curve to a local Z offset
 * on offsetTransform, and then moves root to offsetTransform's resulting world position.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Serialization;

public class RootByHeight : MonoBehaviour
{
    [SerializeField] private GameObject camera;
    [SerializeField] private GameObject root;
    [SerializeField] private GameObject offsetTransform;
    [SerializeField] private AnimationCurve curve;
    public Animator _animator;
    private Vector3 offset;

    private void Update()
    {
        #region Height
        var height = _animator.GetFloat("CameraHeight");
        offset = new Vector3(0,0,curve.Evaluate(height));
        offsetTransform.transform.localPosition = offset;
        root.transform.position = offsetTransform.transform.position;

        #endregion

    }



   
}
