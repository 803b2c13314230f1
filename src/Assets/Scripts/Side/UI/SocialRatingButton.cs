/*
 * A like or dislike button for another player. It is hidden on the local player's own entry, and
 * it stops being interactable once ActionsHistory holds the target's client id. Each button is
 * linked to its opposite through _other. A press counts only if neither button of the pair has
 * been pressed. It then marks this button, tells the other to handle single use, and sends a like
 * or dislike server RPC through the target's network object.
 */
using UnityEngine;

public class SocialRatingButton : PlayerInteractionButton
{
    [SerializeField] private bool _like;
    [SerializeField] private SocialRatingButton _other;
    private const string _logStart = "[SocialRatingButton]";
    private bool _wasPressed;

    public bool WasPressed => _wasPressed;

    public override void UpdateActiveState()
    {
        if (Target.IsLocalOrOffline)
        {
            Hide();
            return;
        }
        Show();
    }

    public override void UpdateInteractableState()
    {
        if (ActionsHistory.ContainsKey(Target.OwnerClientId))
        {
            Interactable = false;
            return;
        }

        Interactable = true;
    }

    protected override void OnInteractionHappened()
    {
        // This check keeps the pair to one rating per target. Base handling still runs even when
        // the press is ignored.
        if (!_wasPressed && !_other.WasPressed)
        {
            OnPressed();
        }
        base.OnInteractionHappened();
    }

    private void OnPressed()
    {
        Logger.Log($"{_logStart} Pressed!");
        _wasPressed = true;
        _other.HandleSingleUse();
        if (_like)
        {
            Target.Network.ApplyLikeServerRpc();
        }
        else
        {
            // Unlike the like RPC, the dislike RPC passes the local player's client id along.
            Target.Network.ApplyDislikeServerRpc(Local.OwnerClientId);
        }
    }
}
