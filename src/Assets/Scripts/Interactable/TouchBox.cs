/*
 * After a delay, Activate marks the box not Active, shows its empty visual and shows Visuals,
 * while Deactivate hides Visuals. Both use Utils.WaitAndPerform, with 3 and 5 seconds.
 */
using System;
using UnityEngine;

public class TouchBox : MonoBehaviour
{
    public LayerMask _layerMask;

    public bool Active;
    public float DisablePlugDelay;

    public GameObject Visuals;
    public GameObject activeVisual;
    public GameObject emptyVisual;

    /// <summary>
    /// The active and empty visuals are set opposite to each other.
    /// </summary>
    private void UpdateState(bool state)
    {
        Active = state;
        activeVisual.SetActive(state);
        emptyVisual.SetActive(!state);
    }

    public void Activate()
    {
        Utils.WaitAndPerform(3f, new Action(() =>
        {

            UpdateState(false);
            Visuals.SetActive(true);

        }));

    }

    public void Deactivate()
    {
        Utils.WaitAndPerform(5f, new Action(() =>
        {  
            Visuals.SetActive(false);
        }));
    }
}
