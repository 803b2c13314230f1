/*
 * Applies the same physics follow as MarkerBox, without the distance-based trigger switch or the
 * reparenting. On select, the hand's second child becomes the target. Each physics step applies
 * force and torque toward that target, and collisions only fire onEnter or onExit and log.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR.Interaction.Toolkit;


public class MarkerBox1 : MonoBehaviour
{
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

    }

    void AddPosition()
    {
        Vector3 positionDiff = target.transform.position - transform.position;
        // The force grows with the offset: a 2 m gap with followSpeed 5 and a 0.02 s step gives a
        // force of 0.2.
        rb.AddForce(positionDiff * followSpeed * Time.fixedDeltaTime);
    }

    void AddRotation()
    {
        Quaternion rotationDiff = target.rotation * Quaternion.Inverse(transform.rotation);
        rotationDiff.ToAngleAxis(out float angle, out Vector3 axis);

        if (!Utils.IsValid(axis))
        {
            return;
        }

        // Folds angles above 180 into negatives so the box turns the shorter way, for example 300
        // becomes -60.
        if (angle > 180f)
        {
            angle -= 360f;
        }

        float angleRad = angle * Mathf.Deg2Rad;

        // Example: -60 degrees is about -1.05 rad, which with rotationSpeed 10 gives a torque of
        // about -10.5 about the axis.
        Vector3 result = axis.normalized * angleRad * rotationSpeed;

        rb.AddTorque(result);
    }



    void OnCollisionEnter(Collision collision)
    {
        onEnter.Invoke();
        Debug.Log("Entered");
    }
    void OnCollisionExit(Collision collision)
    {
        onExit.Invoke();
        Debug.Log("Exited");
    }
}
