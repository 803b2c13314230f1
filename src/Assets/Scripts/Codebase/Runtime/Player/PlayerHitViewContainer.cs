/*
 * Spawns a hit marker at a given point with the template's rotation. It passes a random yaw
 * between the slider limits, plus the default size and duration, to HitView.Init.
 */
using NaughtyAttributes;
using UnityEngine;

public class PlayerHitViewContainer : MonoBehaviour
{
    [SerializeField] private HitView _viewTemplate;
    [SerializeField] private float _viewDuration;
    [SerializeField] private float _maxHitDistance;
    [SerializeField] private int _defaultSize;
    [SerializeField, MinMaxSlider(-180f, 180f)] private Vector2 _minMaxRotation;

    public void ShowHitAt(Vector3 hitPostition)
    {
        var view = Instantiate(_viewTemplate, hitPostition, _viewTemplate.transform.rotation);
        var euAngleY = Random.Range(_minMaxRotation.x, _minMaxRotation.y);
            
        view.Init(euAngleY, _defaultSize, _viewDuration);
    }
}
