/*
 * Plays a random whistle clip from the audio source when a collider on one of the masked layers
 * enters this trigger.
 */
using UnityEngine;

public class FlybyTrigger : MonoBehaviour
{
    [SerializeField] private LayerMask _mask;
    [SerializeField] private float _activationVelocity;
    [SerializeField] private AudioSource _source;
    public AudioClip[] whistle;

    private void OnTriggerEnter(Collider other)
    {
        if (Utils.HasLayer(_mask, other.gameObject.layer) == false)
        {
            return;
        }

        var direction = (other.transform.position - transform.position).normalized;
        // Sets the source's local position to the unit direction toward the entering object in
        // this transform's axes, so the sound comes from that side.
        _source.transform.localPosition = transform.InverseTransformDirection(direction);

        PlayWhoosh();
    }

    public void PlayWhoosh()
    {
        if (_source.enabled == true)
        {
            // An empty whistle array makes this index throw.
            AudioClip clip = whistle[Random.Range(0, whistle.Length)];
            _source.PlayOneShot(clip);
        }
    }
}
