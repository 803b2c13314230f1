/*
 * Extends SkinInfo with read-only access to two particle systems, a balls model and an animation
 * Avatar, all set in the Inspector.
 */
using UnityEngine;

public class PodSkinInfo : SkinInfo
{
    [SerializeField]
    private ParticleSystem _particles;
    [SerializeField]
    private ParticleSystem _networkParticles;
    [SerializeField]
    private GameObject _ballsModel;
    [SerializeField]
    private Avatar _avatar;

    public ParticleSystem Particles => _particles;
    public ParticleSystem NetworkParticles => _networkParticles;
    public GameObject BallsModel => _ballsModel;
    public Avatar Avatar => _avatar;
}
