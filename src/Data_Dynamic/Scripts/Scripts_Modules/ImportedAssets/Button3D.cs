/*
 * A physical button, pressed by a trigger from a layer in _mask or by a call to Interact. With an
 * Animation, it plays the clip and raises OnButtonPressed at 90% of the clip length. A cooldown of
 * _activationDelay, counted in FixedUpdate, then blocks repeat presses.
 */
using UnityEngine;

public class Button3D : MonoBehaviour
{
    [SerializeField] private Animation _animation;
    [SerializeField] private LayerMask _mask;
    [SerializeField, SnapRange(0f, 1f, 0.1f)] private float _activationDelay;
    private float _passedTime;
    private bool _recentlyInteracted;

    public UnityEngine.Events.UnityEvent OnButtonPressed;

    private void FixedUpdate()
    {
        if (!_recentlyInteracted) return;
        if (_passedTime >= _activationDelay)
        {
            _passedTime = 0;
            _recentlyInteracted = false;
        }
        _passedTime += Time.deltaTime;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!Utils.HasLayer(_mask, other.gameObject.layer)) return;
        Interact();
    }
    public void Interact()
    {
        if (_recentlyInteracted) return;
        if (_animation == null)
        {
            InvokeOnButtonPressed();
            return;
        }

        // Ignores presses while the clip is still playing.
        if (_animation.isPlaying) return;

        _animation.Play();
        Utils.WaitAndPerform(_animation.clip.averageDuration * 0.9f, InvokeOnButtonPressed);
    }
    private void InvokeOnButtonPressed()
    {
        _recentlyInteracted = true;
        OnButtonPressed?.Invoke();
    }
}
