/*
 * Makes a layout piece grabbable and movable in the layout editor scene, and strips that grab
 * machinery in any other scene. In Awake, when LayoutEditor.SceneLoaded() is false, Dispose
 * removes the interactable, rigidbody, grab trigger, attach point and this component. Otherwise
 * the static flags are cleared, the solid colliders are collected and the grab events are hooked.
 * While the piece is held, those colliders are disabled, and they are enabled again on release.
 * Entering a LayoutUnitInvalidZone trigger destroys the piece unless it is currently held.
 */
using NaughtyAttributes;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class LayoutUnit : MonoBehaviour
{       
        /// <summary>
        /// Type id that LayoutUnits.GetUnitByType matches to find the prefab for this piece.
        /// </summary>
        [SerializeField] private string _type;
        [SerializeField] private bool _setup;
        [SerializeField] private LayoutUnitSetup _unitSetup;
        [Foldout("Override")]
        [SerializeField] private Rigidbody _rb;
        [Foldout("Override")]
        [SerializeField] private XRGrabInteractable _interactable;
        [Foldout("Override")]
        [SerializeField] private Collider _grabTrigger;
        [Foldout("Override")]
        [SerializeField] private Transform _attach;
        [Foldout("Reset Setup")]
        [SerializeField] private bool _resetSetup;

        /// <summary>
        /// Holds only non-trigger colliders, so trigger colliders are not switched off by a grab.
        /// </summary>
        private readonly List<Collider> _colliders = new();
        private const string _logStart = "[LayoutUnit]";
        private const string overrideHeader = "Override";

        public string Type => _type;

        private void Awake()
        {
                if (!LayoutEditor.SceneLoaded())
                {
                        Dispose();
                        return;
                }
                
                // The order matters because the events hooked last depend on _interactable still
                // existing, which only holds on this path.
                RemoveStatic();
                GatherColliders();
                SetupInteractableEvents();
        }

        public void Dispose()
        {
                Destroy(_interactable);
                Destroy(_rb);
                
                // A trigger on this object loses only its component, while a trigger on a child
                // has its whole GameObject removed.
                if (_grabTrigger != null)
                {
                        if (_grabTrigger.transform == transform)
                        {
                                Destroy(_grabTrigger);
                        }
                        else
                        {
                                Destroy(_grabTrigger.gameObject);
                        }
                }
                
                // An attach point on this object is kept, because destroying its GameObject would
                // destroy the unit itself.
                if (_attach != null && _attach != transform)
                {
                        Destroy(_attach.gameObject);
                }
                        
                Destroy(this);
        }
        
        private void RemoveStatic()
        {
                // Clears static on this object and its direct children only, so the piece can be
                // moved at runtime; deeper descendants keep their flags.
                gameObject.isStatic = false;
                foreach (Transform child in transform)
                {
                        child.gameObject.isStatic = false;
                }
        }
        
        private void GatherColliders()
        {
                // The default overload includes this object and its active children and skips
                // inactive ones.
                Collider[] folded = GetComponentsInChildren<Collider>();

                for (int i = 0; i < folded.Length; i++)
                {
                        if (folded[i].isTrigger == false)
                        {
                                _colliders.Add(folded[i]);        
                        }
                }
        }
        
        private void SetupInteractableEvents()
        {
                _interactable.selectEntered.AddListener(OnSelected);
                _interactable.selectExited.AddListener(OnDeselected);
        }
        
        private void OnSelected(SelectEnterEventArgs args)
        {
                // Turning off the solid colliders while the piece is held stops it from colliding
                // with other geometry; releasing it turns them back on.
                UpdateCollidersState(false);
        }
        
        private void OnDeselected(SelectExitEventArgs args)
        {
                UpdateCollidersState(true);
        }

        private void UpdateCollidersState(bool state)
        {
                for (int i = 0; i < _colliders.Count; i++)
                {
                        _colliders[i].enabled = state;
                }      
        }

        private void OnTriggerEnter(Collider other)
        {
                // Fires only when a trigger contact begins, so a piece released while already
                // inside a zone is not checked again.
                if (other.TryGetComponent(out LayoutUnitInvalidZone zone))
                {
                        OnBecameInvalid();
                }
        }

        private void OnBecameInvalid()
        {
                // A held piece is kept, so dragging a piece through a zone does not destroy it.
                if (!_interactable.isSelected)
                {
                        Logger.Log($"{_logStart} {gameObject.name} is in invalid zone, destroying!");
                        Destroy(gameObject);
                }
        }
}
