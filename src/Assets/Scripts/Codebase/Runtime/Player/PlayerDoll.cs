/*
 * Poses a copy of the player body at given positions. The root and both hands are moved directly,
 * and an optional collider string repositions the colliders one by one.
 */
using UnityEngine;
using System.Collections.Generic;

public class PlayerDoll : MonoBehaviour
{
    public GameObject LeftHand;
    public GameObject RightHand;
    public List<Collider> Colliders = new List<Collider>();

    public void Init(Vector3 pos, Vector3 lHandPos, Vector3 rHandPos, string colInfo)
    {
        transform.position = pos;
        LeftHand.transform.position = lHandPos;
        RightHand.transform.position = rHandPos;

        if (!string.IsNullOrEmpty(colInfo))
            InitColliders(colInfo);
    }

    /// <summary>
    /// The string holds entries separated by '|', each a position and a rotation separated by ';'.
    /// The i-th entry moves Colliders[i]: more entries than colliders throws, while extra colliders
    /// keep their pose.
    /// </summary>
    private void InitColliders(string colInfo)
    {
        string[] colMassive = colInfo.Split('|');

        for (int i = 0; i < colMassive.Length; i++)
        {
            string[] transformInfo = colMassive[i].Split(';');
            Vector3 pos = Utils.ToVector3(transformInfo[0]);
            Quaternion rot = Utils.ToQuaternion(transformInfo[1]);
            Colliders[i].transform.SetPositionAndRotation(pos, rot);
        }
    }
}
