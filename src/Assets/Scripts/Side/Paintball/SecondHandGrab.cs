/*
 * Lets a second hand aim the paintball marker. Hold and Release take select enter and exit event
 * args: Hold stores the grabbing interactor's object as the target, and Release clears it. In
 * LateUpdate, if the main grab interactable still has a selector, the marker is pointed at the
 * second hand. If it has none, the marker is hung from the second hand at handPivotOffset behind
 * it.
 */
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class SecondHandGrab : MonoBehaviour
{
    public Paintball_Marker _marker;
    public XRGrabInteractableCustom _grabInteractable;
    public float handPivotOffset;
    private bool isHolding;
    private bool isPivoting;
    private GameObject target;

    public void Hold(SelectEnterEventArgs args)
    {
        isHolding = true;
        target = ((IXRInteractor)args.interactorObject).transform.gameObject;
        // Rotation tracking of the main grab is turned off while the second hand holds, so that
        // LookAt in LateUpdate controls the marker's orientation. Release turns it back on.
        _grabInteractable.trackRotation = false;
    }

    public void Release(SelectExitEventArgs args)
    {
        isHolding = false;
        target = null;
        isPivoting = false;
        isHolding = false;
        _grabInteractable.trackRotation = true;
    }

    private void LateUpdate()
    {
        // если захватили вторым контроллером
        if (target != null)
        {
            // Pivoting means nobody holds the main grab interactable, so the second hand alone
            // carries the marker.
            isPivoting = (_grabInteractable.interactorsSelecting.Count == 0);

            if (isHolding)
            {
                if (isPivoting == false)
                {
                    Transform firstSelector = _grabInteractable.firstInteractorSelecting.transform;
                    // This uses the first selector's up vector as the roll reference, so the
                    // marker keeps the main hand's up while pointing toward the second hand.
                    _marker.transform.LookAt(target.transform.position, firstSelector.up);
                }
                else
                {
                    // The marker sits handPivotOffset behind the hand along its forward. For
                    // example, a hand at (0,1,0) facing +Z with offset 0.1 puts the marker at
                    // (0,1,-0.1).
                    Vector3 pivotPos = target.transform.position - (target.transform.forward * handPivotOffset);
                    _marker.transform.rotation = target.transform.rotation;
                    _marker.transform.position = pivotPos;
                }
            }
        }
        else
        {
            isPivoting = false;
            isHolding = false;
        }
    }
}
