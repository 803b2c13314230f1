/*
 * Raises Hit when this object's collider first touches an object on the Bunker layer.
 */
using UnityEngine;
using UnityEngine.Events;

public class Surfer_Hitbox : MonoBehaviour
{
    public event UnityAction Hit;

    private void OnCollisionEnter(Collision collision)
    {
        if (collision.gameObject.layer == LayerMask.NameToLayer("Bunker"))
        {
            Hit();
            Logger.Log("хуй");
        }
    }

}
