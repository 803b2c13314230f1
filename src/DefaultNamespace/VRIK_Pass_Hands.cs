/*
 * Looks up the VRIK component on its own GameObject in Start and holds the inspector-set wrist
 * objects alongside private marker and current-wrist slots.
 */
using UnityEngine;
using RootMotion.FinalIK;

public class VRIK_Pass_Hands : MonoBehaviour
{
    public GameObject leftWrist;
    public GameObject rightWrist;

    private GameObject markerHandGrip;
    private GameObject markerForeGrip;
    private GameObject currentLeftWrist = null;
    private GameObject currentRightWrist = null;

    private VRIK vrik;

    void Start()
    {
        vrik = GetComponent<VRIK>();
    }

    public void AssignMarkerIKSolvers()
    {
    }

    public void AssignHandsIKSolvers()
    {
    }    
}
