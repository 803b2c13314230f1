/*
 * Follow container that briefly shows a notice with particles on clients. Awake sets up following
 * toward _follow.to with a hide point. Show does nothing on the server. Otherwise it restarts the
 * particles and schedules Hide once the particles' total duration plus one second has passed.
 */
using UnityEngine;

public class PlayersReadyNotifier : FollowContainer
{
    [SerializeField]
    private Smooth_Follow _follow;
    [SerializeField]
    private GameObject _visuals;
    [SerializeField]
    private Transform _hidePoint;
    [SerializeField]
    private ParticleSystem _particles;

    private float _duration;

    private void Awake()
    {
        Init(_follow, _follow.to, _hidePoint, true);

        // For example, particles lasting 2 seconds in total make the notice hide after 3 seconds.
        _duration = Utils.TotalDuration(_particles) + 1;
    }

    public override void UpdateVisualState(bool state)
    {
        _visuals.SetActive(state);
    }

    public override void Show()
    {
        if (Utils.IsServer)
        {
            return;
        }

        base.Show();

        // Stopping before playing restarts the effect from its beginning if it is still running.
        _particles.Stop();
        _particles.Play();

        Utils.WaitAndPerform(_duration, () => Hide(), false);
    }
}
