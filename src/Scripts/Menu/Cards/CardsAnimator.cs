/*
 * Drives a card animator from joystick navigation. Each frame the joystick input is smoothed and
 * written to the X, inverted Y and SpeedMultiplier parameters, while select and shuffle fire
 * triggers.
 */
using UnityEngine;

public class CardsAnimator : MonoBehaviour
{
    public Animator _animator;
    public HUD_Joystick _joystick;
    
    public float _SpeedMultiplier;
    public float _smoothing;
    private Vector2 currentAxis;
    private Vector2 _lerpAxis;
    
    // Update is called once per frame
    void Update ()
    {
        UpdateAxis();
        AnimateNavigation();
    }

    public void UpdateAxis()
    {
        currentAxis = _joystick.navigateInput;
        // Each frame closes 1/_smoothing of the remaining gap, so 4 closes a quarter. Lerp clamps
        // t to 1, so a value of 1 or less, including 0, snaps instantly.
        _lerpAxis = Vector2.Lerp (_lerpAxis, currentAxis, 1f / _smoothing);
    }

    public void AnimateNavigation()
    {
        _animator.SetFloat("X", _lerpAxis.x);
        _animator.SetFloat("Y", -_lerpAxis.y);
        _animator.SetFloat("SpeedMultiplier" , _SpeedMultiplier);
    }

    public void AnimateSelect()
    {
        _animator.SetTrigger("Select");
    }

    public void AnimateShuffle()
    {
        _animator.SetTrigger("Shuffle");
    }
}
