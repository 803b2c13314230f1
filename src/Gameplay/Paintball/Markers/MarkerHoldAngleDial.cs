/*
 * Lets a hand twist a dial to set the marker's hold angle about its local x axis, and persists
 * that angle. Activation records the hand's up vector and, after two seconds, starts per-frame
 * rotation from the signed angle between that vector and the hand's current up. Deactivation saves
 * the resulting x angle, and Awake restores it on the next load.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class MarkerHoldAngleDial : MonoBehaviour
{
    public Paintball_Marker _marker;
    public Transform _transform;

    public int RangeOfMotion;
    public float sensitivity;
    public float increment;

    private Transform _hand;

    private Vector3 initialHandVector;

    private void Awake()
    {
        if (DataSerializer.TryLoadValue(GeneralSettings.MarkerHoldAngle, out float val))
        {
            transform.localRotation = Quaternion.Euler(val, 0f, 0f);
        }
    }

    private void Update()
    {
        if (_hand != null)
        {
            RotateWithHand(_hand);
        }
    }

    public void RotateWithHand(Transform hand)
    {
        // The angle is scaled by sensitivity, then snapped to whole increments. For example, 17°
        // with sensitivity 1 and increment 5 gives 17/5 = 3.4, which rounds to 3 and yields 15°.
        var rot = (Mathf.Round((Vector3.SignedAngle(initialHandVector, hand.transform.up, _marker.transform.right) * sensitivity) / increment) * increment);
        _transform.localRotation = Quaternion.Euler(_transform.localRotation.x + rot, 0f, 0f);
        transform.localRotation = Quaternion.Euler(_transform.localRotation.x - rot, 0f, 0f);
    }

    public void GetInteractor(ActivateEventArgs args)
    {
        initialHandVector = args.interactorObject.transform.up;

        // Rotation begins only after the two-second wait. RemoveInteractor stops the coroutine, so
        // a release inside that window never sets _hand.
        StartCoroutine(ActivateDial(args.interactorObject.transform));
    }

    public IEnumerator ActivateDial(Transform _interactor)
    {
        yield return Utils.WaitForSeconds(2f);

        _hand = _interactor;
    }

    public void RemoveInteractor()
    {
        StopAllCoroutines();

        _hand = null;
    }

    public void OnDeactivate(DeactivateEventArgs args)
    {
        // The value is saved in degrees, which Awake feeds back through Quaternion.Euler.
        DataSerializer.Save(GeneralSettings.MarkerHoldAngle, transform.localRotation.eulerAngles.x);
    }
}
