using System.Collections.Generic;
using UnityEngine;

public class Props_On_Line_Spawner : MonoBehaviour
{
    public List<GameObject> Props = new List<GameObject>();
    public List<Transform> Lanes = new List<Transform>();

    // Preparation chunks come without props; otherwise one random prop blocks one random lane and moves with the chunk.
    public void Spawn(bool withProps)
    {
        if (!withProps || Props.Count == 0 || Lanes.Count == 0)
        {
            return;
        }

        Transform lane = Lanes[Random.Range(0, Lanes.Count)];
        Instantiate(Props[Random.Range(0, Props.Count)], lane.position, lane.rotation, transform);
    }
}
