/*
 * Adds per-hand grab data to a grab interactable and makes sure an XRGeneralGrabTransformer sits
 * on the same object once Awake has run, adding one only when none is found.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Transformers;

public class XRGrabInteractableCustom : XRGrabInteractable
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

    protected override void Awake()
    {
        base.Awake();
        // Reuses a transformer already on the object instead of stacking a second one.
        GetOrAddComponent<XRGeneralGrabTransformer>();
    }

    private T GetOrAddComponent<T>() where T : Component
    {
        if (!TryGetComponent<T>(out var comp))
        {
            return gameObject.AddComponent<T>();
        }

        return comp;
    }
}
