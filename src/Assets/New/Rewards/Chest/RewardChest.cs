/*
 * A chest that plays a looping waiting sound and opens with an animation and a sound. It scatters
 * the rewards given to Init as physics objects. Despawn only raises Despawned for listeners.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class RewardChest : MonoBehaviour
{
    public AudioSource _WiaitngAudioSource;
    public AudioSource _OpenAudiosource;
    public Animator _animator;
    public float explosionForce;
    public float explosionRadius;
    /// <summary>
    /// x and y are the minimum and maximum offset distance from _spawnPoint.
    /// </summary>
    public Vector2 randomPos;
    public Transform _forceOrigin;
    public Transform _spawnPoint;
    private List<PlayerChest.Reward> _rewards;

    public event UnityAction Despawned;

    public void Init(List<PlayerChest.Reward> rewards)
    {
        _rewards = rewards;
    }

    public void SpawnRewards() 
    {
        // The offsets use world axes, not the chest's rotation.
        var dirs = new Vector3[] { Vector3.left, Vector3.right, Vector3.forward };
        for (int i = 0; i < _rewards.Count; i++)
        {
            var reward = _rewards[i];
            // Spawns Amount copies per reward, so rewards with amounts 3 and 5 spawn 8 objects.
            // Each template needs a Rigidbody.
            for (int j = 0; j < reward.Amount; j++)
            {
                float power = Random.Range(randomPos.x, randomPos.y);
                var randomDir = dirs[Random.Range(0, dirs.Length)];
                var coin = Instantiate(reward.SKUReward.Template, _spawnPoint.position + randomDir*power, transform.rotation);
                coin.GetComponent<Rigidbody>().AddExplosionForce(explosionForce, _forceOrigin.position, explosionRadius);
            }
        }
    }

    public void SpawnSound() 
    {
        _WiaitngAudioSource.Play();
        _WiaitngAudioSource.loop = true;
    }

    public void Open() 
    {
        _WiaitngAudioSource.loop = false;
        _WiaitngAudioSource.Stop();
        _animator.SetTrigger("Open");
        _OpenAudiosource.Play();     
    }

    public void Despawn() 
    {
        Despawned?.Invoke();
    }
   
}
