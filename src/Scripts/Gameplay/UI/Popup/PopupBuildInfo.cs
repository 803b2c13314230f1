/*
 * ScriptableObject asset created from the SO/PopupBuildInfo menu, holding a version string and a
 * development-build flag.
 */
using UnityEngine;
using UnityEngine.Serialization;

[CreateAssetMenu(fileName = "NewPopupBuildInfo", menuName = "SO/PopupBuildInfo", order = 51)]
public class PopupBuildInfo : ScriptableObject
{
    public string Version;
    public bool DevelopmentBuild;
}
