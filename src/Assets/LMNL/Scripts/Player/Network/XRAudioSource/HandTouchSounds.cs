/*
 * Plays a random clip on each trigger entry, with volume set by how far this object moved in the
 * last physics step.
 */
using UnityEngine;

public class HandTouchSounds : MonoBehaviour
{
    [SerializeField] private AudioSource HandAudioSource;
    [SerializeField] public AudioClip[] HandAudioSounds;
    [SerializeField] public float VolumeMultiplier = 10f;

    private Vector3 PreviousPos;
    private float Delta;
    private float Volume;

    private void FixedUpdate()
    {
        DeltaCalc();
    }

    void OnTriggerEnter(Collider other)
    {
        // Example: moving 0.05 m with VolumeMultiplier 10 gives volume 0.5; any move beyond 1 m
        // counts as 1.
        Volume = Mathf.Clamp(Delta, 0, 1);
        HandAudioSource.volume = Volume * VolumeMultiplier;
        HandAudioSource.clip = HandAudioSounds[Random.Range(0, HandAudioSounds.Length)];
        HandAudioSource.Play();
    }

    private void DeltaCalc()
    {
        // PreviousPos starts at the origin, so the first step measures the distance from there.
        Delta = (transform.position - PreviousPos).magnitude;
        PreviousPos = transform.position;
    }
}
