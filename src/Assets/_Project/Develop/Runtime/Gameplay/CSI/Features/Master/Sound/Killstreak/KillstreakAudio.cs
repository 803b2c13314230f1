/*
 * Plays the clip the streak table returns for a streak as a one-shot on its audio source.
 */
using UnityEngine;

public class KillstreakAudio : MonoBehaviour
{
    [SerializeField]
    private KillstreakInfo _info;
    [SerializeField]
    private AudioSource _source;

    public void Play(int streak)
    {
        var clip = _info.GetClipForStreak(streak);

        _source.PlayOneShot(clip);
    }
}
