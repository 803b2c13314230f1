/*
 * Raises Collected with itself whenever it is hit by a collision whose object is on the "Player"
 * layer.
 */
using UnityEngine;
using UnityEngine.Events;

public class PPCoin : MonoBehaviour
{
    public event UnityAction<PPCoin> Collected;

    private void OnCollisionEnter(Collision collision)
    {
        if (collision.gameObject.layer == LayerMask.NameToLayer("Player"))
        {
            Collected?.Invoke(this);
        }
    }
}
