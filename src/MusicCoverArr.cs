/*
 * Serializable pairing of an audio clip with its cover sprite.
 */
using System;
using UnityEngine;

[Serializable]
public class MusicCoverArt
{
    public AudioClip audioClip;
    public Sprite coverArt;
}
