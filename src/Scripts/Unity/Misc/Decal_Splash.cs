/*
 * Plays a hit effect. PlayerHit is used for players and ObjectHit for everything else; the chosen
 * system is activated, faced along the surface normal, then played.
 */
using UnityEngine;
using UnityEngine.VFX;

[System.Serializable]
public class Decal_Splash : MonoBehaviour
{
    public ParticleSystem ObjectHit;
    public ParticleSystem PlayerHit;
    public void PlaySplash(Vector3 normal, bool isPlayer)
    {
        var vfx = (isPlayer) ? PlayerHit : ObjectHit;
        vfx.gameObject.SetActive(true);
        vfx.gameObject.transform.forward = normal;
        vfx.Play();
    }
}
