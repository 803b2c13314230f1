/*
 * Fires the animator's Open trigger when a collider carrying RootCollider enters and Close when it
 * leaves; other colliders are ignored.
 */
using UnityEngine;

public class Clapan_Logic : MonoBehaviour
{
    public Animator animator;

    private void OnTriggerEnter(Collider other)
    {
        if (other.TryGetComponent(out RootCollider rootCollider))
        {
            animator.SetTrigger("Open");
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.TryGetComponent(out RootCollider rootCollider))
        {
            animator.SetTrigger("Close");
        }
    }
}
