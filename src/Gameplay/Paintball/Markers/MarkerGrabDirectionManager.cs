/*
 * Steers a held marker each frame from up to two hands. With the main hand holding, it aims along
 * that hand's forward, or toward the second hand when one is present. While a collision is
 * flagged, it eases toward rbFollowTarget instead. Grab events set the hand flags and the
 * interactor objects, and the collision callbacks switch the main grab interactable's position
 * tracking off and on. The aiming runs in LateUpdate, after every Update of the frame.
 */
using NaughtyAttributes;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class MarkerGrabDirectionManager : MonoBehaviour
{
    public Rigidbody _rb;
    public MarkerBox rbFollowTarget;

    public XRGrabInteractableCustom mainGrabInteractable;
    public XRSimpleInteractableCustom secondGrabInteracatble;

    public float handPivotOffset;
    public float lerpSpeed;
    public float secondHandLerpSpeed;

    private bool hasMainHand;
    private bool hasSecondHand;
    private bool inCollision;

    private GameObject firstInteractor;
    private GameObject secondInteractor;

    /// <summary>
    /// Both targets are smoothed across frames rather than set outright. They start as Vector3.zero
    /// and are never reset on release, so a new grab eases in from wherever the previous aim left
    /// them.
    /// </summary>
    private Vector3 targetUp;
    private Vector3 targetPos;

    public void CollisionEntered()
    {
        inCollision = true;

        // Position tracking is turned off so the grab stops driving position while DirectMarker
        // lerps toward rbFollowTarget.
        mainGrabInteractable.trackPosition = false;
    }

    public void CollisionExited()
    {
        inCollision = false;

        mainGrabInteractable.trackPosition = true;
    }

    public void EnableHold()
    {
        // Only a selecting interactor that carries a HandController counts. Its _attach transform,
        // not the controller itself, becomes the aim reference.
        if (mainGrabInteractable.selectingInteractor != null && mainGrabInteractable.selectingInteractor.TryGetComponent<HandController>(out var interactor))
        {
            hasMainHand = true;

            firstInteractor = interactor._attach.gameObject;
        }
    }

    public void DisableHold()
    {
        hasMainHand = false;

        firstInteractor = null;
    }

    public void EnableSecondHand(SelectEnterEventArgs args)
    {
        hasSecondHand = true;

        // The second hand stores the interactor's own GameObject, not an attach point.
        secondInteractor = args.interactor.gameObject;
    }

    public void DisableSecondHand()
    {
        hasSecondHand = false;

        secondInteractor = null;
    }

    private void LateUpdate()
    {
        DirectMarker();
    }

    private void DirectMarker()
    {
        if (firstInteractor != null && hasMainHand)
        {
            if (inCollision)
            {
                // The factor is lerpSpeed * deltaTime. With lerpSpeed 10 at 0.02 s per frame, each
                // frame closes 20% of the remaining gap. Vector3.Lerp clamps the factor at 1.
                transform.position = Vector3.Lerp(transform.position, rbFollowTarget.transform.position, lerpSpeed * Time.deltaTime);
                transform.rotation = Quaternion.Lerp(transform.rotation, rbFollowTarget.transform.rotation, lerpSpeed * Time.deltaTime);

                return;
            }

            if (hasSecondHand && secondInteractor != null)
            {
                // dir is not normalized, so the target lands 20 hand-separations out. For example,
                // hands 0.3 m apart put it 6 m ahead on the line from the main hand through the
                // second hand.
                var dir = (secondInteractor.transform.position - firstInteractor.transform.position);

                var dynamicTarget = firstInteractor.transform.position + dir * 20;

                targetPos = Vector3.Lerp(targetPos, dynamicTarget, secondHandLerpSpeed * Time.deltaTime);

                targetUp = Vector3.Lerp(targetUp, firstInteractor.transform.up, lerpSpeed * Time.deltaTime);

                transform.LookAt(targetPos, targetUp);

                return;
            }
            else
            {
                var forwardDir = firstInteractor.transform.forward;

                var dynamicTarget = firstInteractor.transform.position + forwardDir * 20;

                targetPos = Vector3.Lerp(targetPos, dynamicTarget, lerpSpeed * Time.deltaTime);

                targetUp = Vector3.Lerp(targetUp, firstInteractor.transform.up, lerpSpeed * Time.deltaTime);

                transform.LookAt(targetPos, targetUp);

                return;
            }
        }

        // With only the second hand holding, the marker also moves so it sits handPivotOffset
        // behind that hand along its forward. An offset of 0.2 puts it 0.2 m back.
        if (secondInteractor != null && hasSecondHand && !hasMainHand)
        {
            var forwardDir = secondInteractor.transform.forward;

            var dynamicTarget = secondInteractor.transform.position + forwardDir * 20;

            targetPos = Vector3.Lerp(targetPos, dynamicTarget, lerpSpeed * Time.deltaTime);

            targetUp = Vector3.Lerp(targetUp, secondInteractor.transform.up, lerpSpeed * Time.deltaTime);

            transform.LookAt(targetPos, targetUp);

            var dynamicPos = secondInteractor.transform.position - secondInteractor.transform.forward * handPivotOffset;

            transform.position = Vector3.Lerp(transform.position, dynamicPos, secondHandLerpSpeed * Time.deltaTime);
        }
    }
}
