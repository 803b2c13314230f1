/*
 * Simple interactable with the same serialized per-hand grab data as XRGrabInteractableCustom. The
 * struct here is a separate type.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class XRSimpleInteractableCustom : XRSimpleInteractable
{
    [System.Serializable]
    public struct GrabInfo
    {
        public int HandNumber;
        public int HandPose;
        public GameObject LeftTarget;
        public GameObject RightTarget;
    }

    public List<GrabInfo> GrabInfos => _grabInfos;
    
    [SerializeField] private List<GrabInfo> _grabInfos = new List<GrabInfo>();
}
