/*
 * Plays a looping playlist through several audio sources and shows the current track on cover
 * displays. Start picks a random index and starts a coroutine that plays the track, waits its
 * length plus one second, then advances the index and wraps it to 0. Next and Previous move the
 * index with wraparound and restart that coroutine, so the new track plays at once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MIVOBEX_DJ : MonoBehaviour
{
    public MusicCoverArt[] MusicClips;
    public List<AudioSource> MusicOutput = new List<AudioSource>();
    [SerializeField]
    public bool nextTrack = false;
    [SerializeField]
    public bool restart = false;

    /// <summary>
    /// Index ID
    /// </summary>
    public int id;
    public CoverArtDisplay[] coverArtDisplays;
    // Start is called before the first frame update
    void Start()
    {
        // With int arguments, Random.Range excludes the maximum, so the starting index is a valid
        // element when clips exist.
        id = Random.Range(0, MusicClips.Length);


        StartCoroutine(PlayMusicSheduled());
    }

    public IEnumerator PlayMusicSheduled()
    {
        // The index wraps to 0 before the check, so the loop never ends by itself; it stops only
        // through StopAllCoroutines.
        while (id < MusicClips.Length)
        {
            PlayTrack();
            // With a 180 s clip, the next track starts 181 s later.
            yield return new WaitForSeconds(MusicClips[id].audioClip.length + 1f);
            id++;
            if (id == MusicClips.Length)
            {
                id = 0;
            }
        }
    }

    /// <summary>
    /// Update the cover and text
    /// </summary>
    /// <param name="i"></param>
    void UpdateDisplayedTrack(int i)
    {
        for (int k = 0; k < coverArtDisplays.Length; k++)
        {
            coverArtDisplays[k]._text.text = MusicClips[i].audioClip.name;
            coverArtDisplays[k]._cover.sprite = MusicClips[i].coverArt;
        }
    }

    /// <summary>
    /// Go Next track
    /// </summary>
    public void NextTrack()
    {
        if (id < MusicClips.Length - 1)
        {
            id++;
        }
        else
        {
            id = 0;
        }

        // Stopping the running coroutine first keeps the old wait from advancing the index again
        // after the jump.
        StopAllCoroutines();
        StartCoroutine(PlayMusicSheduled());
    }
    /// <summary>
    /// Go Previous track
    /// </summary>
    public void PreviousTrack()
    {
        if (id > 0)
        {
            id--;
        }
        else
        {
            id = MusicClips.Length - 1;
        }

        StopAllCoroutines();
        StartCoroutine(PlayMusicSheduled());
    }


    /// <summary>
    /// Update information about the track
    /// </summary>
    void PlayTrack()
    {
        UpdateDisplayedTrack(id);
        // Every output is stopped, given the same clip and restarted, so all speakers start the
        // track together.
        for (int k = 0; k < MusicOutput.Count; k++)
        {
            MusicOutput[k].Stop();
            MusicOutput[k].clip = MusicClips[id].audioClip;
            MusicOutput[k].Play();
        }
    }
}
