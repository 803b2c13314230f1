/*
 * Creates a copy of the wipe prefab at the spawner's position with no rotation whenever
 * SpawnObject is called.
 */
using UnityEngine;

public class Wipes_Spawner : MonoBehaviour
{
    public GameObject wipe;

    public void SpawnObject()
    {            
            Instantiate(wipe, transform.position, Quaternion.identity);
    }

}
