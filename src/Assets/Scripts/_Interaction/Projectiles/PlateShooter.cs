/*
 * Launches copies of a plate template in repeating bursts for as long as the object lives. Each
 * plate is pushed along the shooter's up axis with a randomly varied force, and a randomly varied
 * delay separates the bursts.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PlateShooter : MonoBehaviour
{
    [SerializeField] private float _startDelay;
    [SerializeField] private Plate plateTemplate;
    [SerializeField] private float shotDelay;
    [SerializeField] private int platesPerShot;
    [SerializeField] private float betweenPlatesDelay;
    [SerializeField, Range(0,100)] float shotDelayDeviation;
    [Range(0,100)][SerializeField] float shotForceDeviation;
    [SerializeField] private float force;
    [SerializeField] private AudioSource _audio;

    float deviation, shootsDeviation;

    private void Awake()
    {
        SetupDeviations();
        StartCoroutine(ReloadCoroutine());
    }

    /// <summary>
    /// Turns the percent sliders into absolute ranges. Force 500 at 10 percent varies by up to 50
    /// either way, and a 2 second shot delay at 25 percent varies by up to 0.5 seconds.
    /// </summary>
    void SetupDeviations()
    {
        deviation = force * (shotForceDeviation * 0.01f);
        shootsDeviation = shotDelay * (shotDelayDeviation * 0.01f);
    }

    IEnumerator ReloadCoroutine()
    {
        if (_startDelay > 0f)
            yield return Utils.WaitForSeconds(_startDelay);
        
        while (true)
        {
            for (int i = 0; i < platesPerShot; i++)
            {
                PlateInstantiate();
                // This pause also follows the last plate of a burst, so it adds to the gap before
                // the next burst.
                if (platesPerShot > 1) 
                    yield return Utils.WaitForSeconds(betweenPlatesDelay);
            }

            var s = shotDelay;
            s += Random.Range(-shootsDeviation, shootsDeviation);
            yield return Utils.WaitForSeconds(s);
        }
    }

    private void PlateInstantiate()
    {
        var p = Instantiate(plateTemplate, transform.position, transform.rotation);
            
        float f = force;
        f += Random.Range(-deviation, deviation);
            
        p.RB.AddForce(transform.up * f);
        _audio.Play();
    }
}
