/*
 * Holds serialized mesh and material lists for the first-person and third-person views of a skin.
 * GetInfoForView returns the first-person list for FPV and the third-person list for every other
 * view value.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class RendererInfo
{
    public Mesh Mesh;
    public Material[] Materials;
}

public class SkinInfo : VisualsInfo
{
    public Transform TPVRoot => _tpvRoot;
    public List<RendererInfo> FPVInfo => _fpvInfo;
    public List<RendererInfo> TPVInfo => _tpvInfo;

    private const string _logStart = "[SkinInfo]";

    [SerializeField] private bool _fill;
    [SerializeField] private List<RendererInfo> _fpvInfo = new();
    [SerializeField] private List<RendererInfo> _tpvInfo = new();
    [SerializeField] private Transform _fpvRoot;
    [SerializeField] private Transform _tpvRoot;



    public List<RendererInfo> GetInfoForView(PersonViews view)
    {
        if (view == PersonViews.FPV) return _fpvInfo;
        else return _tpvInfo;
    }
}
