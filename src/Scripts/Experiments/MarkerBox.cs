/*
 * Drives a grabbed object toward a point on the hand using physics forces instead of parenting it
 * to the hand. SetInteractor takes a select event and stores the second child of the interacting
 * HandController as the target. ClearInteractor drops that target, and FixedUpdate does nothing
 * without one. Each physics step pushes and twists the Rigidbody toward the target, then switches
 * the collider to a trigger while the target is out of range. Collisions detach the object and
 * fire onEnter, and the end of a collision reparents it under parent and fires onExit.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR.Interaction.Toolkit;


public class MarkerBox : MonoBehaviour
{
    public GameObject parent;
    /// <summary>
    /// Distance in world units beyond which the collider becomes a trigger, so a box left behind
    /// the hand stops physically colliding.
    /// </summary>
    public float activeDistance = 1f;
    public Collider col;
    public float followSpeed = 5f;
    public float rotationSpeed = 10f;
    private Transform target;


    public UnityEvent onEnter;
    public UnityEvent onExit;


    private Rigidbody rb;

    void Start()
    {
        rb = GetComponent<Rigidbody>();

        if (rb == null)
        {
            Debug.LogError("This script requires a Rigidbody component.");
        }

    }

    public void SetInteractor(SelectEnterEventArgs args)
    {
        if (args.interactor != null && args.interactor.TryGetComponent(out HandController handController))
        {
            // GetChild(1) is the hand transform's second child, which becomes the point the box
            // follows.
            target = handController.transform.GetChild(1).gameObject.transform;
        }
    }

    public void ClearInteractor()
    {
        target = null;
    }

    void FixedUpdate()
    {

        if (target == null || rb == null)
        {
            return;
        }



        AddPosition();

        AddRotation();

        CheckDistanceToplayer();

    }

    void CheckDistanceToplayer()
    {
        if (Vector3.Distance(target.transform.position, transform.position) > activeDistance)
        {
            col.isTrigger = true;
        }
        else
        {
            col.isTrigger = false;
        }

    }
    void AddPosition()
    {
        Vector3 positionDiff = target.transform.position - transform.position;
        // The force grows linearly with the offset: with followSpeed 5 and a 0.02 s step, a 1 m
        // gap gives a force of 0.1 along it.
        rb.AddForce((followSpeed * Time.fixedDeltaTime) * positionDiff);
    }

    void AddRotation()
    {
        Quaternion rotationDiff = target.rotation * Quaternion.Inverse(transform.rotation);
        rotationDiff.ToAngleAxis(out float angle, out Vector3 axis);

        if (!Utils.IsValid(axis))
        {
            return;
        }

        angle = Utils.Sanitize(angle);

        // ToAngleAxis gives 0 to 360 degrees, so 270 becomes -90 and the torque turns the short
        // way round.
        if (angle > 180f)
        {
            angle -= 360f;
        }

        // Example: a 90 degree gap with rotationSpeed 10 gives a torque of about 15.7 around the
        // axis.
        Vector3 result = angle * Mathf.Deg2Rad * rotationSpeed * axis.normalized;
        rb.AddTorque(result);
    }



    void OnCollisionEnter(Collision collision)
    {
        transform.parent = null;
        onEnter.Invoke();
    }
    void OnCollisionExit(Collision collision)
    {
        transform.parent = parent.transform;
        onExit.Invoke();
    }
}
