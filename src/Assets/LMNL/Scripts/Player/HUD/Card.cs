using System;
using UnityEngine;

[Serializable]
public class Card
{
    public Texture2D Texture;
    public GameObject GO;
    public bool HasTimer;
    public float Duration;
}
