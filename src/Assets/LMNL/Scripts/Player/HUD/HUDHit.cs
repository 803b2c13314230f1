/*
 * Plays a hit sound named by a string, picking clips from the Sounds list by enum type through one
 * AudioSource.
 */
using System.Collections.Generic;
using UnityEngine;

public class HUDHit : MonoBehaviour
{
    [System.Serializable]
    public struct PlayerHitSound
    {
        public PlayerHitSoundType Type;
        public AudioClip Clip;
    }
    
    [SerializeField] public AudioSource audioSource;
    [SerializeField] public List<PlayerHitSound> Sounds = new List<PlayerHitSound>();

    public enum PlayerHitSoundType { DamageTaken, DamageDealt, Died, Killed };

    public void PlaySound(string soundType)
    {
        // Strings that don't name a PlayerHitSoundType are ignored, and the match is
        // case-sensitive.
        if (!System.Enum.TryParse(soundType, out PlayerHitSoundType type))
        {
            return;
        }
    
        // When online with death particles off, only DamageTaken and Died sounds play.
        if (Utils.IsOnline
            && !ClientMasterInteractor.Instance.ModeInfo.UseDeathParticles
            && type != PlayerHitSoundType.DamageTaken
            && type != PlayerHitSoundType.Died)
        {
            return;
        }
    
        // Find the sound corresponding to the enum value
        for (int i = 0; i < Sounds.Count; i++)
        {
            // Every entry with this type plays, so duplicate entries overlap.
            if (Sounds[i].Type == type)
            {
                audioSource.clip = Sounds[i].Clip;
                audioSource.PlayOneShot(audioSource.clip);
                Logger.Log($"[{nameof(HUDHit)}] [{nameof(PlaySound)}] Playing sound {type}");
            }
        }
    }
}
