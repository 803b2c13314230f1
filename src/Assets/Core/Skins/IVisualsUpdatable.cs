using UnityEngine;

public interface IVisualsUpdatable
{
    GameObject Visuals { get; }
    void UpdateVisualsInfo(VisualsInfo info);
}
