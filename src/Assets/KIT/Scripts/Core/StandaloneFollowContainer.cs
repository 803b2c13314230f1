/*
 * A follow container that initialises itself in Awake from its own Smooth_Follow, that component's
 * target and a hide point, and toggles a fixed visuals object.
 */
using UnityEngine;

public class StandaloneFollowContainer : FollowContainer
{
    [SerializeField] private Smooth_Follow _follow;
    [SerializeField] private Transform _hidePoint;
    [SerializeField] private GameObject _visuals;
    private void Awake()
    {
        Init(_follow, _follow.to, _hidePoint, true);
    }
    public override void UpdateVisualState(bool state)
    {
        _visuals.SetActive(state);
    }
}
