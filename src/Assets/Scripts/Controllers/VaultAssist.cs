/*
 * Lets the player vault onto a surface below this object. FixedUpdate casts a ray straight down
 * and raises vaultDetected when it hits a surface tilted less than detectAngle from horizontal.
 * Update starts a coroutine on a Jump press while that flag is set and the mover is grounded. The
 * coroutine moves the mover to this object's position, raised by offsetUp, over mover.vaultTime,
 * and keeps its rigidbody kinematic during the move.
 */
using UnityEngine;

public class VaultAssist : MonoBehaviour
{
    public bool isLeft;

    public float maxHeight;
    public float offsetUp;
    public float offsetForward;

    public bool vaultDetected = false;
    public int detectAngle;
    public float detectDistance;
    public LayerMask layerMask;
    public LayerMask ignoreRaycast;

    public PlayerMover mover;

    private bool isVaulting;

    void Update()
    {
        // isVaulting stops a second vault from starting until the running coroutine ends.
        if (!isVaulting)
        {
            bool primary = mover.XRIPrimaryInput.FindAction("Jump").IsPressed();
            bool secondary = mover.XRISecondaryInput.FindAction("Jump").IsPressed();
            if (primary || secondary)
            {
                if (vaultDetected == true && mover.CheckGrounded())
                {
                    Logger.Log("Vaulted");
                    StopCoroutine(VaultCoroutine(transform.position));
                    StartCoroutine(VaultCoroutine(transform.position));
                }
            }
        }
    }

    private System.Collections.IEnumerator VaultCoroutine(Vector3 pos)
    {
        isVaulting = true;
        // Kinematic mode keeps physics from fighting the scripted Lerp; it is switched back off
        // when the move ends.
        mover.Data.Rb.isKinematic = true;

        Vector3 startPos = mover.transform.position;
        float passedTime = 0;

        pos += Vector3.up * offsetUp;

        while (passedTime < mover.vaultTime)
        {
            mover.transform.position = Vector3.Lerp(startPos, pos, passedTime / mover.vaultTime);
            passedTime += Time.deltaTime;
            yield return null;
        }

        isVaulting = false;
        mover.Data.Rb.isKinematic = false;
    }

    private void FixedUpdate()
    {
        RaycastHit hit;
        bool isHit = Physics.Raycast(transform.position, Vector3.down, out hit, detectDistance, ignoreRaycast);
        if (isHit)
        {
            if (Vector3.Angle(hit.normal, Vector3.up) < detectAngle)
            {
                vaultDetected = true;
                return;
            }
            vaultDetected = false;
        }
        else
        {
            vaultDetected = false;
        }
    }
}
