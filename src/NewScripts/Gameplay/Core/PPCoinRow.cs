/*
 * Handles a row of coins. While the row is enabled it listens to each coin's Collected event. Each
 * collected coin raises the audio pitch, plays the sound and a particle burst at the coin, and is
 * then removed and destroyed. The whole row destroys itself while it overlaps a "Bunker" layer
 * trigger.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

public class PPCoinRow : MonoBehaviour
{
    public List<PPCoin> Coins;
    public AudioSource AudioSource;
    public ParticleSystem Boom;

    private void OnEnable()
    {
        foreach (PPCoin ppCoin in Coins)
        {
            ppCoin.Collected += OnCoinCollected;
        }
    }

    private void OnDisable()
    {
        foreach (PPCoin ppCoin in Coins)
        {
            ppCoin.Collected -= OnCoinCollected;
        }
    }

    public void OnTriggerStay(Collider other)
    {
        int bunkerLayer = LayerMask.NameToLayer("Bunker");

        if (other.gameObject.layer == bunkerLayer)
        {
            Logger.Log("PPCoinRow collided with " + other.gameObject.name);
            Destroy(this.gameObject);
        }
    }

    private void OnCoinCollected(PPCoin coin)
    {
        Logger.Log( "Playing pop sound");
        // Pitch builds up across pickups and is never reset here, so with a starting pitch of 1
        // the third coin plays at 1.3.
        AudioSource.pitch += 0.1f;
        AudioSource.Play();
        // The coin is taken out of the list before it is destroyed, so a later OnDisable
        // unsubscribes only the coins that remain.
        Coins.Remove(coin);
        Boom.transform.position = coin.transform.position;
        Boom.Play();
        Destroy(coin.gameObject);
    }
}
