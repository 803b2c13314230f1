/*
 * SkinInfo variant that also exposes a serialized avatar, barrel plug object and skinned mesh
 * renderer through read-only properties.
 */
using UnityEngine;

public class MarkerSkinInfo : SkinInfo
{
    [SerializeField] private Avatar _avatar;

    [SerializeField] private GameObject _barrelPlug;

    [SerializeField] private SkinnedMeshRenderer _smr;

    public GameObject BarrelPlug => _barrelPlug;

    public Avatar Avatar => _avatar;

    public SkinnedMeshRenderer SMR => _smr;
}
