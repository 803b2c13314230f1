/*
 * Spawns the capsule prefab at this object's position three seconds after Awake, then again after
 * each randomised delay.
 */
using UnityEngine;

public class CapsuleSpanwer : MonoBehaviour
{
    public int spawnDelay;
    public int deviation;
    public GameObject capsule;

    private float nextSpawnThreshold;

    private void Awake()
    {
        nextSpawnThreshold = Time.time + 3;
    }

    private void Update()
    {
        if (Time.time > nextSpawnThreshold)
        {
            // Integer Random.Range excludes its maximum, so spawnDelay 5 with deviation 2 gives a
            // next wait of 3 to 6 seconds.
            nextSpawnThreshold = Time.time + spawnDelay + Random.Range(-deviation, deviation);
            Object.Instantiate(capsule, transform.position, Quaternion.identity);
        }
    }
}
