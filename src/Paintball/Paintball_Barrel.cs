/*
 * Muzzle component that plays a random shot clip and reports whether firing is allowed: _canShoot
 * drops while its trigger touches a collider on an environment layer, returns on exit, and
 * UpdateCanShootState can set it directly.
 */
using UnityEngine;

public class Paintball_Barrel : MonoBehaviour
{
    [SerializeField]
    private Transform _muzzle;
    [SerializeField]
    private ParticleSystem _particles;
    [SerializeField]
    private LayerMask _environment;
    [SerializeField]
    private AudioSource _audioSource;
    [SerializeField]
    private AudioClip[] _clips;

    public Transform Muzzle => _muzzle;
    public ParticleSystem Particles => _particles;
    public bool CanShoot => _canShoot;

    private bool _canShoot = true;

    public void PlayAudio()
    {
        _audioSource.clip = _clips[Random.Range(0, _clips.Length)];
        _audioSource.PlayOneShot(_audioSource.clip);
    }

    /// <summary>
    /// Runs every physics step during overlap, so a direct UpdateCanShootState(true) is overridden
    /// on the next step.
    /// </summary>
    private void OnTriggerStay(Collider other)
    {
        if (Utils.HasLayer(_environment, other.gameObject.layer))
        {
            _canShoot = false;
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (Utils.HasLayer(_environment, other.gameObject.layer))
        {
            _canShoot = true;
        }
    }

    public void UpdateCanShootState(bool state)
    {
        _canShoot = state;
    }
}
