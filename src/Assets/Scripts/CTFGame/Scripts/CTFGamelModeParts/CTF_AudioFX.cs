/*
 * Plays game-mode sounds through two AudioSources. The background source runs an ordered playlist
 * from Start and has two fixed volume levels. The effect source is shared by every Play method,
 * and each one loads a random clip from its own array. Setting `_source.clip` and calling Play
 * replaces whatever effect was sounding, so only one effect plays at a time. Every clip array a
 * method reads must hold at least one clip.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

public class CTF_AudioFX : MonoBehaviour
{
    public AudioSource _backgroundSource;
    public AudioClip[] _background;
    public AudioSource _source;
    public AudioClip[] _readySteady;
    public AudioClip[] _roundHorns;
    public AudioClip[] _matchHorns;
    public AudioClip[] _gameOver;

    public AudioClip[] _buzzerPressedXBall;
    public AudioClip[] _teamConcededXBall;
    public AudioClip[] _gameOverXBall;

    private void Start()
    {
        StartCoroutine(PlayMusic());
    }
    /// <summary>
    /// Plays each background clip once, in array order. After starting a clip it yields each frame
    /// while the source reports it is playing, then moves to the next clip. After the last clip the
    /// coroutine ends, so the playlist does not loop.
    /// </summary>
    private IEnumerator PlayMusic()
    {
        for (int i = 0; i < _background.Length; i++)
        {
            _backgroundSource.PlayOneShot(_background[i]);
            while(_backgroundSource.isPlaying)
            {
                yield return null;
            }
        }
        yield break;
    }
    public void PlayRoundHorn()
    {
        // The int overload of Random.Range excludes its upper bound, so a three-clip array yields
        // index 0, 1 or 2. An empty array yields index 0, which is out of range.
        _source.clip = _roundHorns[UnityEngine.Random.Range(0, _roundHorns.Length)];
        _source.Play();
    }
    public void PlayMatchHorn()
    {
        _source.clip = _matchHorns[UnityEngine.Random.Range(0, _matchHorns.Length)];
        _source.Play();
    }
    public void PlayReadySteadySound()
    {
        _source.clip = _readySteady[UnityEngine.Random.Range(0, _readySteady.Length)];
        _source.Play();
    }
    public void PlayGameOverSound()
    {
        _source.clip = _gameOver[UnityEngine.Random.Range(0, _gameOver.Length)];
        _source.Play();
    }
    public void PlayBackgroundSound()
    {
        // Replaces the background source's main clip with one random background clip. This is
        // separate from the ordered playlist that Start launches.
        _backgroundSource.clip = _background[UnityEngine.Random.Range(0, _background.Length)];
        _backgroundSource.Play();
    }
    public void DeafenBackground()
    {
        // Sets absolute levels rather than scaling: LouderBackground always sets 0.5, whatever the
        // volume was before.
        _backgroundSource.volume = 0.25f;
    }
    public void LouderBackground()
    {
        _backgroundSource.volume = 0.5f;
    }





    public void PlayXBallBuzzerPressed()
    {
        _source.clip = _buzzerPressedXBall[UnityEngine.Random.Range(0, _buzzerPressedXBall.Length)];
        _source.Play();
    }
    public void PlayXBallTeamConceded()
    {
        _source.clip = _teamConcededXBall[UnityEngine.Random.Range(0, _teamConcededXBall.Length)];
        _source.Play();
    }
    public void PlayXBallGameOver()
    {
        _source.clip = _gameOverXBall[UnityEngine.Random.Range(0, _gameOverXBall.Length)];
        _source.Play();
    }
}
