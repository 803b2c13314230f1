/*
 * Warns when the player's camera collider rises above playerHeight times
 * _heightThresholdMiltiplier. Crossing it shows the sign and sets Mover.heightGlitching; dropping
 * back below hides the sign and clears the flag. isHigher makes Show and Hide run only on a change
 * of state.
 */
using UnityEngine;

public class Height_Glitch_Sign : FollowContainer
{
    [SerializeField] private Smooth_Follow _follow;
    [SerializeField] private Transform _hidePoint;
    [SerializeField] private GameObject _visuals;
    [SerializeField] private Player _player;
    [SerializeField] private float _heightThresholdMiltiplier;

    private bool isHigher;

    void Start()
    {
        Init(_follow, _follow.to, _hidePoint, true);
    }

    public override void UpdateVisualState(bool state)
    {
        _visuals.SetActive(state);
    }

    void FixedUpdate()
    {
        UpdateWarning();
    }

    public void UpdateWarning()
    {

        if (_player.Alive)
        {
            // Example: height 1.8 with multiplier 1.1 gives a threshold of 1.98.
            if (_player.Data.cameraCollider.transform.localPosition.y > (_player.playerHeight * _heightThresholdMiltiplier) && !isHigher)
            {
                _player.Mover.heightGlitching = true;
                isHigher = true;
                base.Show();
            }
            else if (_player.Data.cameraCollider.transform.localPosition.y <= (_player.playerHeight * _heightThresholdMiltiplier) && isHigher)
            {
                base.Hide();
                _player.Mover.heightGlitching = false;
                isHigher = false;
            }
        }
        else if (isHigher)
        {
            // While the player is dead, the sign is hidden and the flag cleared, but isHigher
            // stays set.
            base.Hide();
            _player.Mover.heightGlitching = false;
        }
    }


}
