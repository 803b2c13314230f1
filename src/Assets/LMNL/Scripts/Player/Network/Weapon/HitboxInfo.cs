/*
 * Serializable pairing of a name with a position and a rotation.
 */
using System;
using UnityEngine;

[Serializable]
public class HitboxInfo
{
    public string Name;
    public Vector3 Pos;
    public Quaternion Rot;
}
