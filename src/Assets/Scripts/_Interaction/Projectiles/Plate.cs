/*
 * A thrown plate that destroys itself a fixed time after spawning. Each collision restarts that
 * timer. Hitting a layer in layerMask also hides the mesh and plays the particle effect, so the
 * plate seems to shatter before it is removed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Plate : MonoBehaviour
{
    [SerializeField] public LayerMask layerMask;
    [SerializeField] private ParticleSystem ps;
    [SerializeField] private MeshRenderer mr;
    [SerializeField] private Rigidbody rb;
    [SerializeField] private int secondsForDestroy = 5;

    public Rigidbody RB => rb;

    private void Start()
    {
        transform.RotateAroundLocal(Vector3.left, 90f);
        
        StartCoroutine(DestroyCoroutine());
    }

    private void OnCollisionEnter(Collision collision)
    {
        StopAllCoroutines();
        StartCoroutine(DestroyCoroutine());
        
        if (layerMask.HasLayer(collision.gameObject.layer))
        {
            mr.enabled = false;
            ps.Play();
        }
    }

    private IEnumerator DestroyCoroutine()
    {
        yield return new WaitForSeconds(secondsForDestroy);
        Destroy(gameObject);
    }
    
}
