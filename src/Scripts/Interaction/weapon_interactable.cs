/*
 * Moves a two-handed weapon with physics: while a hand holds the first grip, its rigidbody
 * velocity is set toward that hand, plus the player's rigidbody velocity. While the second grip is
 * also held, torques turn the weapon toward the second hand. If only the second grip is held, the
 * weapon turns kinematic and the first grip is snapped onto the second. The public Activated and
 * Deactivated methods set the flags and references that FixedUpdate reads. FirstHandActivated must
 * run before any motion, since it sets playerRb. In online play only the owner runs Update and
 * FixedUpdate.
 */
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;


public class weapon_interactable : MonoBehaviour
{
    [SerializeField] private Rigidbody rb;
    [SerializeField] float maxAngularVelocity = 12f;
    [SerializeField] private XRBaseInteractable firstHand, secondHand;
    [SerializeField] private Transform secondHandOrigin;
    [SerializeField] private Rigidbody secondHandRb;
    [SerializeField] private float velocityScale;
    public float lerpForce;
    public GameObject model;
    private bool secondHandActive = false, firsthandActive = false;

    private Vector3 oldTorque;

    private Vector3 lastSecondHandPosition;

    //Grabbable assign variables

    XRGrabInteractable firstHandGrab;
    XRGrabInteractable secondHandGrab;

    Rigidbody playerRb;
    Vector3 storedFirstHandPos;
    Vector3 delta;

    Paintball_Marker marker;

    private void OnValidate()
    {
        // Runs in the editor when inspector values change, so the rigidbody limit follows the
        // field before play.
        if (rb != null) rb.maxAngularVelocity = maxAngularVelocity;

    }

    void Start()
    {
        marker = GetComponent<Paintball_Marker>();
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        rb.maxAngularVelocity = maxAngularVelocity;

        // Grab-only settings exist only on XRGrabInteractable. For other interactable types these
        // fields stay null, and the rotation-tracking toggles are skipped.
        if (firstHand is XRGrabInteractable grab1)
        {
            firstHandGrab = grab1;
        }
        if (secondHand is XRGrabInteractable grab2)
        {
            secondHandGrab = grab2;
        }

    }

    private void Update()
    {
        if (Utils.IsOnline && !marker.IsOwner) { return; }

        //Measure level of extension
        if (firstHand.selectingInteractor != null)
        {
            // Per-frame hand displacement. FirstHandActivated seeds storedFirstHandPos, so the
            // first delta is measured from the grab point.
            delta = firstHand.selectingInteractor.transform.position - storedFirstHandPos;
            storedFirstHandPos = firstHand.selectingInteractor.transform.position;
        }

    }

    void FixedUpdate()
    {
        if (Utils.IsOnline && !marker.IsOwner) { return; }

        // Only interactors on the "Hands" layer pull the weapon by velocity.
        if (firstHand.selectingInteractor != null && firstHand.selectingInteractor.gameObject.layer == LayerMask.NameToLayer("Hands"))
        {
            UpdatePosition();
        }

        if (secondHandActive)
        {
            if (firstHand.selectingInteractor != null)
            {
                FollowSecondHand();
            }
            else
            {
                if (!firsthandActive)
                {
                    PivotOnSecondHand();
                }
            }
        }
        else
        {
            // With no second hand, the second grip is put back at its rest spot every physics
            // step, so it follows the weapon.
            secondHand.transform.localPosition = secondHandOrigin.transform.localPosition;
        }

    }

    private void UpdatePosition()
    {
        if (rb.isKinematic) { return; }
        // Example: the hand is 0.1 m ahead and velocityScale is 20, which gives 2 m/s toward the
        // hand, plus the player's own velocity so the weapon keeps up while moving. Kinematic
        // mode, set by PivotOnSecondHand, skips this.
        Vector3 direction = firstHand.selectingInteractor.transform.position - transform.position;
        rb.velocity = direction * velocityScale;
        rb.velocity += playerRb.velocity;
    }

    public void FollowSecondHand()
    {
        Logger.Log("In FollowSecondHand");

        if (firstHandGrab != null)
        {
            firstHandGrab.trackRotation = false;
        }

        // The two hands' up vectors are averaged to give the roll target that torqueApplied aligns
        // the weapon's up with.
        Vector3 handUp = (firstHand.selectingInteractor.transform.up + secondHand.selectingInteractor.transform.up) / 2;
        Vector3 lookDirection = secondHand.transform.position - transform.position;

        // Limiting how much force is applied if you're super out on your handle
        lookDirection = Vector3.ClampMagnitude(lookDirection, 0.5f);

        Vector3 torque = Vector3.Cross(transform.forward, lookDirection);

        // The cross product with -up is nonzero when the weapon's up is not aligned with handUp;
        // its size grows with the misalignment.
        Vector3 torqueApplied = Vector3.Cross(handUp, -transform.up);


        // Varaible Moment of inertia calc
        float Squerp = torque.magnitude;
        float Curerp = CalculateForce(Squerp);
        float actualHandleForce = lerpForce * Curerp;
        float mainLerp = lerpForce * torqueApplied.magnitude;
        rb.AddTorque(torque * actualHandleForce, ForceMode.Acceleration);
        rb.AddTorque(torqueApplied * (mainLerp / 40));

        // Torques added here are applied in the next simulation step, so zeroing now means each
        // step starts with no leftover spin.
        rb.angularVelocity = Vector3.zero;
    }

    /// <summary>
    /// Raises (crossMagnitude + 0.71) to the square, takes the factorial of its whole part, and
    /// subtracts 0.886. Example: 1.0 gives 2.92, whose whole part is 2, so 2! − 0.886 = 1.114. For
    /// inputs up to 0.5, which is all FollowSecondHand can pass, the square stays below 2 and the
    /// result is 0.114.
    /// </summary>
    float CalculateForce(float crossMagnitude)
    {
        var num = Mathf.Pow(crossMagnitude + 0.71f, 2);

        float result = 1;


        for (int i = 1; i <= num; i++)
        {
            result *= i;
        }
        result = result - 0.886f;
        return result;
    }

    public void SecondHandActivated()
    {
        if (firstHand.isSelected)
        {
            secondHandActive = true;
            // Parenting the second grip to the weapon makes its local position meaningful for the
            // reset in FixedUpdate.
            secondHand.transform.SetParent(this.transform);
        }

    }

    public void SecondHandDeactivated()
    {
        // Undoes PivotOnSecondHand's kinematic mode and puts the grip, the rotation tracking and
        // the model offset back to their one-hand state.
        rb.isKinematic = false;
        secondHand.transform.localPosition = secondHandOrigin.localPosition;
        secondHandActive = false;

        if (firstHandGrab != null)
        {
            firstHandGrab.trackRotation = true;
        }

        model.transform.localPosition = Vector3.zero;
    }

    public void FirstHandActivated()
    {
        model.transform.localPosition = Vector3.zero;
        firsthandActive = true;
        playerRb = firstHand.selectingInteractor.transform.root.GetComponent<Rigidbody>();
        storedFirstHandPos = firstHand.selectingInteractor.transform.position;
    }

    public void FirstHandDeactivated()
    {
        firsthandActive = false;
        rb.isKinematic = false;
        if (secondHandActive)
        {
            // Shifts the model by the opposite of the second grip's rest offset while the weapon
            // pivots on the second hand.
            model.transform.localPosition = -secondHandOrigin.localPosition;
        }
    }

    public void PivotOnSecondHand()
    {
        // Kinematic mode stops UpdatePosition, and the first grip object follows the second hand's
        // pose directly.
        rb.isKinematic = true;
        firstHand.gameObject.transform.position = secondHand.transform.position;
        firstHand.gameObject.transform.rotation = secondHand.transform.rotation;
    }

    public void ParentToInteractor()
    {
        transform.SetParent(firstHand.selectingInteractor.transform.root);
    }

    public void Unparent()
    {
        transform.SetParent(null);
    }
}
