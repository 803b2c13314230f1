/*
 * Plays an impact sound when this collider hits an object whose tag is listed, with volume scaled
 * by relative speed and a cooldown between plays. Contact counts per object are kept from enter to
 * exit. A stay event replays the sound only when the contact count has grown past the stored one.
 * If both objects carry this component and can play, the lower instance ID defers. After any play
 * or deferral, FixedUpdate allows playing again once more than _delayBetweenSounds has passed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(Collider))]
public class CollisionSoundsPerformer : MonoBehaviour
{
    [Serializable]
    public struct TagClipsPair
    {
        [TagSelector] public string Tag;
        public AudioClip[] Clips;
    }
    [SerializeField] private List<TagClipsPair> _tagClipsPairs = new List<TagClipsPair>();
    [SerializeField] private AudioSource _source;
    [SerializeField] private float _volumeMultiplier = 0.1f;
    [SerializeField] private float _delayBetweenSounds;
    [SerializeField] private float _minRelativeVelocityToPlay;

    private bool _canPlay = true;
    private float _passedTime;
    private bool _delayActive;
    /// <summary>
    /// Holds the contact count seen at enter for each object with a listed tag; the entry is
    /// removed on exit.
    /// </summary>
    private Dictionary<GameObject, int> _collisionsContactsPairs = new Dictionary<GameObject, int>();

    public bool CanPlayState => _canPlay;

    private void OnCollisionEnter(Collision collision)
    {
        if (!ContainsTag(collision.gameObject.tag)) return;
        if (_collisionsContactsPairs.ContainsKey(collision.gameObject))
        {
            Logger.Log($"{transform.root.name} already collides with {collision.gameObject.name}");
            Logger.Log("Overwriting contacts amount");
            // A repeat enter for the same object replaces the stored count, because Dictionary.Add
            // would throw on the existing key.
            _collisionsContactsPairs[collision.gameObject] = collision.contacts.Length;
        }
        else
        {
            _collisionsContactsPairs.Add(collision.gameObject, collision.contacts.Length);
        }
        if (CanPlay(collision)) Play(collision);
    }
    private void OnCollisionStay(Collision collision)
    {
        // Stay events are skipped while the source is still playing or the cooldown is on.
        if (_source.isPlaying || !_canPlay) return;
        if (!ContainsTag(collision.gameObject.tag)) return;
        if(_collisionsContactsPairs.ContainsKey(collision.gameObject) && _collisionsContactsPairs[collision.gameObject] < collision.contacts.Length && CanPlay(collision))
        {
            Play(collision);
        }
    }
    private void OnCollisionExit(Collision collision)
    {
        if (!ContainsTag(collision.gameObject.tag)) return;
        if (_collisionsContactsPairs.ContainsKey(collision.gameObject))
        {
            _collisionsContactsPairs.Remove(collision.gameObject);
        }
    }
    private void FixedUpdate()
    {
        if(_delayActive)
        {
            // The test is strictly greater, so with a 0.5 s delay and 0.02 s steps the cooldown
            // ends on the step after the counter passes 0.5.
            if(_passedTime > _delayBetweenSounds)
            {
                _canPlay = true;
                _delayActive = false;
                _passedTime = 0;
            }
            else 
                _passedTime += Time.deltaTime;
        }
    }
    public bool CanPlay(Collision collision)
    {
        bool greaterThanMin = collision.relativeVelocity.magnitude >= _minRelativeVelocityToPlay;
        return _canPlay && greaterThanMin;
    }
    private void Play(Collision collision)
    {
        if (collision.gameObject.TryGetComponent<CollisionSoundsPerformer>(out var other))
        {
            if (other.CanPlayState)
            {
                int first = GetInstanceID();
                int second = other.GetInstanceID();

                Logger.Log(gameObject.name + " collided with " + collision.gameObject.name + " and both can play sound\nFirst id: " + first + "\nSecond id: " + second);
                if (first < second)
                {
                    Logger.Log(collision.gameObject.name + " will play collision sound");
                    _canPlay = false;
                    _delayActive = true;
                    // This side defers to the other object but still starts its own cooldown, so
                    // it will not try again during the delay.
                    return;
                }
                else
                {
                    Logger.Log(gameObject.name + " will play collision sound");
                }
            }
        }

        _canPlay = false;
        _delayActive = true;

        // The sound sits at the last contact point, and its volume is speed times
        // _volumeMultiplier: 5 m/s × 0.1 gives 0.5.
        _source.transform.position = collision.contacts[collision.contacts.Length - 1].point;
        float volume = collision.relativeVelocity.magnitude * _volumeMultiplier;
        AudioClip clip = GetClipForTag(collision.gameObject.tag);
        if (clip != null)
        {
            _source.PlayOneShot(clip, volume);
        }
    }
    private bool ContainsTag(string tag)
    {
        bool result = false;

        if (_tagClipsPairs == null || _tagClipsPairs.Count < 1) return result;

        for (int i = 0; i < _tagClipsPairs.Count; i++)
        {
            if (_tagClipsPairs[i].Tag == tag)
            {
                result = true;
                break;
            }
        }

        return result;
    }
    private AudioClip GetClipForTag(string tag)
    {
        for (int i = 0; i < _tagClipsPairs.Count; i++)
        {
            if (_tagClipsPairs[i].Tag == tag)
            {
                // A matching tag needs at least one clip. Random.Range with int bounds excludes
                // the max, so the index runs from 0 to Length-1.
                return _tagClipsPairs[i].Clips[UnityEngine.Random.Range(0, _tagClipsPairs[i].Clips.Length)];
            }
        }
        return null;
    }

}
