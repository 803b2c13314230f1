// Stand-in for UnityEngine.XR.Interaction.Toolkit (XR Interaction Toolkit): interactors, interactables, selection through the interaction manager.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.XR.Interaction.Toolkit
{
    public interface IXRInteractor
    {
        Transform transform { get; }
    }

    public interface IXRInteractable
    {
        Transform transform { get; }
    }

    public interface IXRSelectInteractor : IXRInteractor
    {
        List<IXRSelectInteractable> interactablesSelected { get; }
        bool hasSelection { get; }
        void OnSelectEntering(SelectEnterEventArgs args);
        void OnSelectEntered(SelectEnterEventArgs args);
        void OnSelectExiting(SelectExitEventArgs args);
        void OnSelectExited(SelectExitEventArgs args);
    }

    public interface IXRSelectInteractable : IXRInteractable
    {
        bool isSelected { get; }
        List<IXRSelectInteractor> interactorsSelecting { get; }
        IXRSelectInteractor firstInteractorSelecting { get; }
        InteractableSelectMode selectMode { get; }
        void OnSelectEntering(SelectEnterEventArgs args);
        void OnSelectEntered(SelectEnterEventArgs args);
        void OnSelectExiting(SelectExitEventArgs args);
        void OnSelectExited(SelectExitEventArgs args);
    }

    public interface IXRActivateInteractable : IXRInteractable
    {
        void OnActivated(ActivateEventArgs args);
        void OnDeactivated(DeactivateEventArgs args);
    }

    public enum InteractableSelectMode
    {
        Single,
        Multiple
    }

    [Serializable]
    public struct InteractionLayerMask
    {
        public int value;
    }

    public class BaseInteractionEventArgs
    {
        public IXRInteractor interactorObject { get; set; }
        public IXRInteractable interactableObject { get; set; }
        public XRBaseInteractor interactor => interactorObject as XRBaseInteractor;
        public XRBaseInteractable interactable => interactableObject as XRBaseInteractable;
    }

    public class SelectEnterEventArgs : BaseInteractionEventArgs
    {
        public XRInteractionManager manager { get; set; }
        public new IXRSelectInteractor interactorObject { get => (IXRSelectInteractor)base.interactorObject; set => base.interactorObject = value; }
        public new IXRSelectInteractable interactableObject { get => (IXRSelectInteractable)base.interactableObject; set => base.interactableObject = value; }
    }

    public class SelectExitEventArgs : BaseInteractionEventArgs
    {
        public XRInteractionManager manager { get; set; }
        public bool isCanceled { get; set; }
        public new IXRSelectInteractor interactorObject { get => (IXRSelectInteractor)base.interactorObject; set => base.interactorObject = value; }
        public new IXRSelectInteractable interactableObject { get => (IXRSelectInteractable)base.interactableObject; set => base.interactableObject = value; }
    }

    public class ActivateEventArgs : BaseInteractionEventArgs
    {
    }

    public class DeactivateEventArgs : BaseInteractionEventArgs
    {
    }

    [Serializable] public class SelectEnterEvent : UnityEvent<SelectEnterEventArgs> { }
    [Serializable] public class SelectExitEvent : UnityEvent<SelectExitEventArgs> { }
    [Serializable] public class ActivateEvent : UnityEvent<ActivateEventArgs> { }
    [Serializable] public class DeactivateEvent : UnityEvent<DeactivateEventArgs> { }

    public class XRInteractionManager : MonoBehaviour
    {
        internal static XRInteractionManager Resolve(XRInteractionManager manager)
        {
            if (manager != null)
            {
                return manager;
            }
            var found = FindObjectOfType<XRInteractionManager>();
            return found != null ? found : new GameObject("XR Interaction Manager").AddComponent<XRInteractionManager>();
        }

        /// <summary>
        /// Empty in this stub, so nothing is hovered, selected or released per frame, and
        /// interaction layers are never compared. The toolkit's manager processes its registered
        /// interactors and interactables every update; here, selection changes only through
        /// SelectEnter, SelectExit and the cancel calls.
        /// </summary>
        protected virtual void Update()
        {
        }

        protected virtual void FixedUpdate()
        {
        }

        public virtual void SelectEnter(IXRSelectInteractor interactor, IXRSelectInteractable interactable)
        {
            if (interactable.interactorsSelecting.Contains(interactor))
            {
                return;
            }
            foreach (var other in interactor.interactablesSelected.ToArray())
            {
                SelectExit(interactor, other);
            }
            if (interactable.selectMode == InteractableSelectMode.Single)
            {
                foreach (var other in interactable.interactorsSelecting.ToArray())
                {
                    SelectExit(other, interactable);
                }
            }
            var args = new SelectEnterEventArgs { manager = this, interactorObject = interactor, interactableObject = interactable };
            interactor.OnSelectEntering(args);
            interactable.OnSelectEntering(args);
            interactor.OnSelectEntered(args);
            interactable.OnSelectEntered(args);
        }

        public virtual void SelectExit(IXRSelectInteractor interactor, IXRSelectInteractable interactable) => Exit(interactor, interactable, false);

        public virtual void SelectCancel(IXRSelectInteractor interactor, IXRSelectInteractable interactable) => Exit(interactor, interactable, true);

        private void Exit(IXRSelectInteractor interactor, IXRSelectInteractable interactable, bool canceled)
        {
            if (!interactable.interactorsSelecting.Contains(interactor))
            {
                return;
            }
            var args = new SelectExitEventArgs { manager = this, interactorObject = interactor, interactableObject = interactable, isCanceled = canceled };
            interactor.OnSelectExiting(args);
            interactable.OnSelectExiting(args);
            interactor.OnSelectExited(args);
            interactable.OnSelectExited(args);
        }

        public virtual void CancelInteractableSelection(IXRSelectInteractable interactable)
        {
            foreach (var interactor in interactable.interactorsSelecting.ToArray())
            {
                SelectCancel(interactor, interactable);
            }
        }

        public virtual void CancelInteractorSelection(IXRSelectInteractor interactor)
        {
            foreach (var interactable in interactor.interactablesSelected.ToArray())
            {
                SelectCancel(interactor, interactable);
            }
        }
    }

    public abstract class XRBaseInteractable : MonoBehaviour, IXRSelectInteractable, IXRActivateInteractable
    {
        public enum MovementType
        {
            VelocityTracking,
            Kinematic,
            Instantaneous
        }

        [SerializeField] private XRInteractionManager _interactionManager;
        [SerializeField] private List<Collider> _colliders = new List<Collider>();
        [SerializeField] private InteractableSelectMode _selectMode;
        private readonly List<IXRSelectInteractor> _interactorsSelecting = new List<IXRSelectInteractor>();

        public SelectEnterEvent selectEntered = new SelectEnterEvent();
        public SelectExitEvent selectExited = new SelectExitEvent();
        public ActivateEvent activated = new ActivateEvent();
        public DeactivateEvent deactivated = new DeactivateEvent();
        public InteractionLayerMask interactionLayers;

        public XRInteractionManager interactionManager
        {
            get => _interactionManager = XRInteractionManager.Resolve(_interactionManager);
            set => _interactionManager = value;
        }

        public List<Collider> colliders => _colliders;
        public InteractableSelectMode selectMode { get => _selectMode; set => _selectMode = value; }
        public List<IXRSelectInteractor> interactorsSelecting => _interactorsSelecting;
        public bool isSelected => _interactorsSelecting.Count > 0;
        public IXRSelectInteractor firstInteractorSelecting => isSelected ? _interactorsSelecting[0] : null;
        public XRBaseInteractor selectingInteractor => firstInteractorSelecting as XRBaseInteractor;

        protected virtual void Awake()
        {
            if (_colliders.Count == 0)
            {
                _colliders.AddRange(GetComponentsInChildren<Collider>());
                _colliders.RemoveAll(c => c.isTrigger);
            }
        }

        /// <summary>
        /// The toolkit registers an interactable with a manager on enable and cancels its
        /// selections when it unregisters on disable. This stub never registers. It cancels only if
        /// its own manager field is already set, for example by reading interactionManager. So an
        /// interactable selected only through an interactor's StartManualInteraction stays selected
        /// after it is disabled.
        /// </summary>
        protected virtual void OnDisable()
        {
            if (isSelected && _interactionManager != null)
            {
                _interactionManager.CancelInteractableSelection(this);
            }
        }

        public virtual void OnSelectEntering(SelectEnterEventArgs args) => _interactorsSelecting.Add(args.interactorObject);
        public virtual void OnSelectEntered(SelectEnterEventArgs args) => selectEntered.Invoke(args);
        public virtual void OnSelectExiting(SelectExitEventArgs args) => _interactorsSelecting.Remove(args.interactorObject);
        public virtual void OnSelectExited(SelectExitEventArgs args) => selectExited.Invoke(args);
        void IXRActivateInteractable.OnActivated(ActivateEventArgs args) => activated.Invoke(args);
        void IXRActivateInteractable.OnDeactivated(DeactivateEventArgs args) => deactivated.Invoke(args);
    }

    public class XRSimpleInteractable : XRBaseInteractable
    {
    }

    /// <summary>
    /// Selecting this stub moves nothing: attachTransform, movementType and the track and throw
    /// flags are only stored. The toolkit's grab interactable makes the object follow the selecting
    /// interactor and can throw it on release.
    /// </summary>
    public class XRGrabInteractable : XRBaseInteractable
    {
        public Transform attachTransform;
        public MovementType movementType = MovementType.Instantaneous;
        public bool trackPosition = true;
        public bool trackRotation = true;
        public bool throwOnDetach = true;

        public XRGrabInteractable()
        {
            selectMode = InteractableSelectMode.Multiple;
        }
    }

    public abstract class XRBaseInteractor : MonoBehaviour, IXRSelectInteractor
    {
        [SerializeField] private XRInteractionManager _interactionManager;
        [SerializeField] private Transform _attachTransform;
        private readonly List<IXRSelectInteractable> _interactablesSelected = new List<IXRSelectInteractable>();

        public SelectEnterEvent selectEntered = new SelectEnterEvent();
        public SelectExitEvent selectExited = new SelectExitEvent();
        public InteractionLayerMask interactionLayers;

        public XRInteractionManager interactionManager
        {
            get => _interactionManager = XRInteractionManager.Resolve(_interactionManager);
            set => _interactionManager = value;
        }

        public Transform attachTransform { get => _attachTransform != null ? _attachTransform : transform; set => _attachTransform = value; }
        public List<IXRSelectInteractable> interactablesSelected => _interactablesSelected;
        public bool hasSelection => _interactablesSelected.Count > 0;

        public void StartManualInteraction(IXRSelectInteractable interactable) => interactionManager.SelectEnter(this, interactable);

        protected virtual void OnDisable()
        {
            if (hasSelection && _interactionManager != null)
            {
                _interactionManager.CancelInteractorSelection(this);
            }
        }

        public virtual void OnSelectEntering(SelectEnterEventArgs args) => _interactablesSelected.Add(args.interactableObject);
        public virtual void OnSelectEntered(SelectEnterEventArgs args) => selectEntered.Invoke(args);
        public virtual void OnSelectExiting(SelectExitEventArgs args) => _interactablesSelected.Remove(args.interactableObject);
        public virtual void OnSelectExited(SelectExitEventArgs args) => selectExited.Invoke(args);
    }

    public abstract class XRBaseControllerInteractor : XRBaseInteractor
    {
        public enum InputTriggerType
        {
            State,
            StateChange,
            Toggle,
            Sticky
        }

        public InputTriggerType selectActionTrigger = InputTriggerType.StateChange;
    }

    public class XRDirectInteractor : XRBaseControllerInteractor
    {
    }

    public class XRRayInteractor : XRBaseControllerInteractor
    {
        public float maxRaycastDistance = 30f;

        /// <summary>
        /// Always the point maxRaycastDistance straight along forward and never shortened by a hit,
        /// unlike the toolkit, where it reports where the last cast ended.
        /// </summary>
        public Vector3 rayEndPoint => transform.position + transform.forward * maxRaycastDistance;
    }

    /// <summary>
    /// Empty: unlike the toolkit's socket, it never selects interactables that enter its area, so
    /// selection must come through StartManualInteraction or the manager.
    /// </summary>
    public class XRSocketInteractor : XRBaseInteractor
    {
    }

    public class XRInteractorReticleVisual : MonoBehaviour
    {
        public float maxRaycastDistance = 10f;
        public float prefabScalingFactor = 1f;

        public bool reticleActive { get; set; }
    }

    public struct InteractionState
    {
        public bool active;
        public bool activatedThisFrame;
    }

    /// <summary>
    /// Nothing here reads a device, so the transform isn't driven and uiPressInteractionState keeps
    /// whatever a caller writes. The toolkit's controllers update both from input every frame.
    /// </summary>
    public abstract class XRBaseController : MonoBehaviour
    {
        public bool enableInputTracking = true;
        public InteractionState uiPressInteractionState;
    }

    public class ActionBasedController : XRBaseController
    {
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Transformers
{
    public abstract class XRBaseGrabTransformer : MonoBehaviour
    {
    }

    public class XRGeneralGrabTransformer : XRBaseGrabTransformer
    {
    }
}
