/*
 * Shrinks and destroys the object secondsForDestroy seconds after it spawns or last collided, and
 * destroys it at once if it hits an object on a layer in layerMask.
 */
using System.Collections;
using UnityEngine;

public class ImpactDestroy : MonoBehaviour
{
    [SerializeField] int secondsForDestroy = 5;
    [SerializeField] public LayerMask layerMask;

    void Start()
    {
        StartCoroutine(DestroyCoroutine());
    }

    private void OnCollisionEnter(Collision collision)
    {
        // Each collision restarts the countdown, so an object that keeps colliding lives longer.
        StopAllCoroutines();
        StartCoroutine(DestroyCoroutine());

        if (Utils.HasLayer(layerMask, collision.gameObject.layer))
            Destroy(gameObject);
    }


    IEnumerator DestroyCoroutine()
    {
        yield return new WaitForSeconds(secondsForDestroy);
        // The shrink phase lasts about one second of game time. Lerp by deltaTime only eases the
        // scale toward zero, so the Destroy after the loop is what ends it.
        float value = 1;
        while (value > 0)
        {
            transform.localScale = Vector3.Lerp(transform.localScale, Vector3.zero, Time.deltaTime);
            value -= Time.deltaTime;
            yield return null;
        }
        Destroy(gameObject);
    }
}
