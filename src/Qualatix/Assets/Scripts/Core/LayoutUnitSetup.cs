/*
 * Holds inspector references to a unit's rigidbody, grab interactable, grab trigger and attach
 * transform, and exposes them read-only without any logic.
 */
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class LayoutUnitSetup : MonoBehaviour
{
        [SerializeField] private Rigidbody _rb;
        [SerializeField] private XRGrabInteractable _interactable;
        [SerializeField] private Collider _grabTrigger;
        [SerializeField] private Transform _attach;
        
        public Rigidbody Rb => _rb;
        public XRGrabInteractable Interactable => _interactable;
        public Collider GrabTrigger => _grabTrigger;
        public Transform Attach => _attach;
}
