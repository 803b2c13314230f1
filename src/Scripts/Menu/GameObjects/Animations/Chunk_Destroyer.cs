/*
 * Destroys the game object of anything that enters this trigger.
 */
using UnityEngine;

public class Chunk_Destroyer : MonoBehaviour
{
    private void OnTriggerEnter(Collider other)
    {
        Object.Destroy(other.gameObject);
    }
}
