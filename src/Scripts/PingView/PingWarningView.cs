/*
 * Shows a warning panel while the hit ping from PingValidator is high. Each HitPingChanged value
 * at or above _showThreshold, 240 ms by default, turns the visuals on, and any lower value turns
 * them off. The handler is unsubscribed on destroy.
 */
using UnityEngine;
using UnityEngine.Events;

public class PingWarningView : FollowContainer
{
    [SerializeField] private Smooth_Follow _follow;
    [SerializeField] private Transform _hidePoint;
    [SerializeField] private GameObject _visuals;
    [SerializeField] private PingValidator _pingValidator;
    [SerializeField] private float _showThreshold = 240f;

    private void Start()
    {
        Init(_follow, _follow.to, _hidePoint, true);
        _pingValidator.HitPingChanged += OnPingChanged;
    }

    private void OnDestroy()
    {
        _pingValidator.HitPingChanged -= OnPingChanged;
    }

    public override void UpdateVisualState(bool state)
    {
        _visuals.SetActive(state);
    }
    
    private void OnPingChanged(float ping)
    {
        if (ping >= _showThreshold)
        {
            UpdateVisualState(true);
            return;
        }
        
        UpdateVisualState(false);
    }
}
