/*
 * Forwards next and previous track requests to the assigned music player.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CoverArtDisplay : MonoBehaviour
{
    public MIVOBEX_DJ musicPlayer;
    public TMP_Text _text;
    public Image _cover;

    public void NextTrack()
    {
        musicPlayer.NextTrack();
    }
    public void previousTrack()
    {
        musicPlayer.PreviousTrack();
    }
}
