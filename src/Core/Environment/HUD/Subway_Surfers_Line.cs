/*
 * Runs an endless strip of chunks along the z axis. Start lays maxChunks copies of either the
 * terrain prefab or the road prefab end to end. Each physics step pushes every live chunk toward
 * negative z. Slots whose chunk has been destroyed read as null, and Regenerate refills them at
 * the far end. A coroutine keeps raising the speed while FixedUpdate caps it at maxSpeed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Subway_Surfers_Line : MonoBehaviour
{
    public Props_On_Line_Spawner RoadChunk;
    public GameObject TerrainChunk;
    public bool TerrainSpawner;
    public GameObject destroyer;

    public int maxChunks;

    public float chunkWidth;
    public float chunkLength;

    public float maxSpeed;
    public float speedIncrement;
    public float speedTimeIncrement;

    public int PreparationChunksAmount;

    /// <summary>
    /// Holds one slot per chunk after InitSpawn, and Regenerate indexes it 0..maxChunks-1.
    /// </summary>
    private List<GameObject> currentLine = new List<GameObject>();

    private float currentSpeed;


    void Start()
    {
        InitSpawn();
        StartCoroutine(SpeedUp());

        // The coroutine's first step only waits, so this starting value is in place before any
        // increment lands.
        currentSpeed = 0.05f;
    }

    private void InitSpawn()
    {
        for (int i = 0; i < maxChunks; i++)
        {
            var pos = new Vector3(0, 0, i * chunkLength);

            GameObject go = null;

            if (TerrainSpawner)
            {
                go = Instantiate(TerrainChunk, pos, Quaternion.identity);
            }
            else
            {
                var chunk = Instantiate(RoadChunk, pos, Quaternion.identity);

                go = chunk.gameObject;

                // The first PreparationChunksAmount chunks get false and the rest get true. With
                // an amount of 2 and maxChunks 5, chunks 0 and 1 get false and chunks 2 to 4 get
                // true.
                var preparation = PreparationChunksAmount <= 0;

                chunk.Spawn(preparation);
                PreparationChunksAmount--;
            }

            go.transform.localScale = new Vector3(chunkWidth, 1, 1);

            currentLine.Add(go.gameObject);
        }
    }

    private void FixedUpdate()
    {
        // currentSpeed itself keeps growing and is only capped here. With maxSpeed 0.2 and
        // currentSpeed 0.25, chunks move 0.2 per step.
        float speed = Mathf.Clamp(currentSpeed, 0, maxSpeed);

        if(currentLine.Capacity != 0)
        {
            foreach (GameObject poi in currentLine)
            {
                if (poi != null)
                {
                    poi.transform.Translate(new Vector3(0, 0, -speed));
                }
            }
        }

        Regenerate();
}

    public void Regenerate()
    {
        for (int i = 0; i < maxChunks; i++)
        {
            if(currentLine[i] == null)
            {
                Logger.Log("Spawn");

                // A replacement goes to a fixed z offset from the destroyer, not behind the last
                // chunk, and is always spawned with Spawn(true).
                var pos = new Vector3(0, 0, (maxChunks * chunkLength) + destroyer.transform.localPosition.z);
                GameObject go = null;

                if (TerrainSpawner)
                {
                    go = Instantiate(TerrainChunk, pos, Quaternion.identity);
                }
                else
                {
                    var chunk = Instantiate(RoadChunk, pos, Quaternion.identity);

                    go = chunk.gameObject;
                    chunk.Spawn(true);
                }

                go.transform.localScale = new Vector3(chunkWidth, 1, 1);


                currentLine[i] = go.gameObject;
            }
        }
    }

    IEnumerator SpeedUp()
    {
        while(true)
        {
            yield return Utils.WaitForSeconds(speedTimeIncrement);
            // Dividing by 100 scales the step down. A speedIncrement of 1 adds 0.01 per interval,
            // so speed climbs from 0.05 to 0.1 after five intervals.
            currentSpeed += speedIncrement / 100;
        }

    }

}
