/*
 * Plays contact sounds on clients when this object collides with, or optionally enters a trigger
 * on, objects in `layerMask`. Hit strength is the distance moved since the last physics step, plus
 * the other rigidbody's speed on collisions. It is clamped to 0–1 and scaled by CVolumeMultiplier.
 * The clip is chosen by matching the other collider's physics material name against
 * `_materialContactSounds`, falling back to `_defaultSounds`. Touched is raised after each sound
 * that plays. The server returns early and plays nothing.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;

public class ContactSoundHandle : MonoBehaviour
{
    /// <summary>
    /// One surface entry: `Value` holds clips for nearby contacts. When useAttenuation is set,
    /// `Value2` holds clips used once the main camera is farther than `distance` from this object.
    /// </summary>
    [System.Serializable]
    struct Clips
    {
        public string SurfaceName;
        public AudioClip[] Value;
        public bool useAttenuation;
        public float distance;
        public AudioClip[] Value2;
    }
    [SerializeField]
    AudioSource ContactAudioSource;
    [SerializeField]
    public LayerMask layerMask;
    [SerializeField]
    AudioClip[] _defaultSounds;
    [SerializeField]
    public float CVolumeMultiplier = 10;
    [SerializeField]
    List<Clips> _materialContactSounds = new List<Clips>();
    string logStart = "[ContactSoundHandle]";

    public UnityEvent Touched;

    //Physics info
    Vector3 CPreviousPos;
    float CDelta;
    float CVolume;

    //options
    public bool useTrigger = false;
    void FixedUpdate()
    {
        MCDeltaCalc();
    }

    void OnTriggerEnter(Collider other)
    {
        // The trigger path does not recompute movement, so it uses the delta from the last
        // FixedUpdate.
        if (Utils.IsServer) { return; }
        if (useTrigger && Utils.HasLayer(layerMask, other.gameObject.layer))
        {
            // Use a sound
            PlaySound(other.sharedMaterial != null ? other.sharedMaterial.name : string.Empty);
        }
    }

    void OnCollisionEnter(Collision collision)
    {
        if (Utils.IsServer) { return; }
        if (Utils.HasLayer(layerMask, collision.gameObject.layer))
        {
            // Recomputes the delta up to this contact. This also moves CPreviousPos, so the next
            // FixedUpdate measures from this point.
            MCDeltaCalc();

            //Calculate the bounce strength
            if (collision.rigidbody != null)
            {
                //Add the speed of the other object
                var speed = collision.rigidbody.velocity.magnitude;
                // Example: moving 0.2 since the last step and hitting a rigidbody at 3 m/s gives
                // 3.2, which PlaySound clamps to 1.
                CDelta += speed;
            }

            //Use a sound
            PlaySound(collision.collider.sharedMaterial != null ? collision.collider.sharedMaterial.name : string.Empty);
        }
    }
    void MCDeltaCalc()
    {
        // CPreviousPos starts at the zero vector, so the very first delta is the distance from the
        // world origin.
        CDelta = (transform.position - CPreviousPos).magnitude; // used to determine hit strength
        CPreviousPos = transform.position;
    }
    void PlaySound(string name)
    {
        bool sourceDisabled = !ContactAudioSource.enabled, sourceInactive = !ContactAudioSource.gameObject.activeInHierarchy;
        if (sourceDisabled || sourceInactive) { return; }

        // Example: a delta of 0.05 with the default multiplier of 10 sets the volume to 0.5.
        CVolume = Mathf.Clamp(CDelta, 0f, 1f);
        ContactAudioSource.volume = CVolume * CVolumeMultiplier;
        // Random pitch within ±6% so repeated hits do not sound identical.
        ContactAudioSource.pitch = (Random.Range(0.94f, 1.06f));
        ContactAudioSource.clip = GetSound(name);
        ContactAudioSource.Play();
        Touched?.Invoke();
    }
    AudioClip GetSound(string SurfaceName)
    {
        AudioClip AudioClip = null;
        // The first entry whose name matches wins. If it needs attenuation but there is no main
        // camera, the loop breaks with no clip and the default is used.
        foreach (Clips C in _materialContactSounds)
        {
            if (C.SurfaceName == SurfaceName)
            {
                if (C.useAttenuation)
                {
                    if (transform == null) { break; }
                    if (Camera.main == null) { break; }
                    if (Vector3.Distance(transform.position, Camera.main.transform.position) > C.distance)
                    {
                        AudioClip = C.Value2[Random.Range(0, C.Value2.Length)];
                        break;
                    }
                    else
                    {
                        AudioClip = C.Value[Random.Range(0, C.Value.Length)];
                        break;
                    }
                }
                else
                {
                    AudioClip = C.Value[Random.Range(0, C.Value.Length)];
                    break;
                }
            }
        }
        // Any unmatched surface falls back to a random default clip, so `_defaultSounds` must not
        // be empty.
        if (AudioClip == null)
        {
            AudioClip = _defaultSounds[Random.Range(0, _defaultSounds.Length)];
        }
        return AudioClip;
    }

}
