/*
 * Base class for client-side objects that slide between a hide point and a show point by
 * retargeting a Smooth_Follow. Init must run first to set the follower and both points. Show snaps
 * the object to the hide pose and then targets the show point. Hide targets the hide point and
 * turns the visuals off after 0.5 s, but only if the object is still hidden by then. Subclasses
 * define what the visual state is, and on a server Show and Hide do nothing.
 */
using UnityEngine;

public abstract class FollowContainer : MonoBehaviour
{
    public Smooth_Follow SmoothFollow { get; protected set; }
    public Transform ShowPoint { get; protected set; }
    public Transform HidePoint { get; protected set; }
    public bool Hidden { get; protected set; }

    public virtual void Init(Smooth_Follow follow, Transform showPoint, Transform hidePoint, bool hidden)
    {
        SmoothFollow = follow;
        ShowPoint = showPoint;
        HidePoint = hidePoint;
        Hidden = hidden;
    }
    
    public virtual void Show()
    {
        if (Utils.IsServer)
            return;

        Hidden = false;

        // Starting from the hide pose makes every Show animate in from the same place.
        transform.localPosition = HidePoint.transform.localPosition;

        if (SmoothFollow.TrackRotation)
            transform.localRotation = HidePoint.transform.localRotation;

        if (SmoothFollow.TrackScale)
            transform.localScale = HidePoint.transform.localScale;

        SmoothFollow.to = ShowPoint;

        UpdateVisualState(true);
    }
    
    public virtual void Hide()
    {
        if (Utils.IsServer)
            return;
        
        Hidden = true;

        if (HidePoint != null)
            SmoothFollow.to = HidePoint;

        Utils.WaitAndPerform(0.5f, () =>
        {
            // A Show that runs within the half second clears Hidden, which cancels the pending
            // visual switch-off.
            if (!Hidden)
                return;
            
            UpdateVisualState(false);
        });
    }
    
    public abstract void UpdateVisualState(bool state);
}
