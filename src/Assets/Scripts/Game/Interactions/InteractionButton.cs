/*
 * Dwell-to-press button. When a collider on _interactionMask enters the trigger, progress fills
 * over _timeToInteract seconds while that object stays within _interactionZone of the trigger on X
 * and Y. Once it stops, progress drains at twice the speed, and when it is full, the state resets
 * and InteractionHappened is raised. Only one object is tracked at a time. Interactable switches
 * the trigger and tints the image, and Hide and Show, for subclasses, also toggle visuals and
 * interactability.
 */
using UnityEngine;
using UnityEngine.UI;

public class InteractionButton : MonoBehaviour
{
    [SerializeField]
    private LayerMask _interactionMask;

    [SerializeField]
    private Image _image;
    [SerializeField]
    private GameObject _visuals;
    [SerializeField]
    private Color _nonInteractableColor;

    [SerializeField]
    private Image _interactionIndicator;
    [SerializeField, SnapRange(0f, 2f, 0.1f)]
    private float _timeToInteract;

    [SerializeField]
    private Collider _trigger;
    [SerializeField]
    private Vector2 _interactionZone;

    public bool Interactable
    {
        get
        {
            return _interactable;
        }
        set
        {
            // An unchanged value returns early, so the trigger and color are not touched again.
            if (_interactable == value)
                return;

            _interactable = value;
            // A disabled trigger receives no new OnTriggerEnter, so no new interaction can start.
            _trigger.enabled = value;

            UpdateInteractableView();
        }
    }
    public bool Hidden
    {
        get
        {
            return _hidden;
        }
    }

    private bool _interactable = true;
    private bool _interacting;
    private GameObject _interactingObject;
    private float _progress;
    private Color _interactableColor;
    private bool _hidden;

    public UnityEngine.Events.UnityEvent InteractionHappened;

    private void Awake()
    {
        if (_image != null)
            _interactableColor = _image.color;

        // For a sphere trigger, both zone half-widths become its radius, so the serialized
        // _interactionZone counts only for other collider types.
        SphereCollider sphereCollider = _trigger as SphereCollider;
        if (ReferenceEquals(sphereCollider, null) == false)
        {
            _interactionZone = new Vector2(sphereCollider.radius, sphereCollider.radius);
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        // A second object entering is ignored while one is tracked.
        if (_interacting)
            return;

        if (Utils.HasLayer(_interactionMask, other.gameObject.layer))
        {
            _interactingObject = other.gameObject;
            _interacting = true;
            _progress = 0;
            _interactionIndicator.fillAmount = 0;
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (_interacting == false)
            return;

        if (_interactingObject == null)
            return;

        // Exits by any object other than the tracked one are ignored.
        if (other.gameObject != _interactingObject)
            return;

        _interactingObject = null;
        _interacting = false;
    }

    private void Update()
    {
        if (Interactable == false)
            return;

        // Idle state: nothing is tracked and there is no progress to drain.
        if (_progress == 0f && _interacting == false)
            return;

        // Leaving the X/Y zone stops the interaction without a trigger exit. It resumes only after
        // a new OnTriggerEnter.
        if (InInteractableZone() == false)
            _interacting = false;

        // With _timeToInteract of 1 s, 0.6 s of dwell gives 0.6, and stepping away drains that
        // back to 0 in 0.3 s.
        float fromMultiplier = (_interacting ? 1 : -2);
        _progress += fromMultiplier * Time.deltaTime;

        if (_progress < 0)
            _progress = 0f;

        _interactionIndicator.fillAmount = _progress / _timeToInteract;

        if (_progress >= _timeToInteract)
        {
            // State is cleared before the event fires, so the same object has to re-enter the
            // trigger to start again.
            _interactingObject = null;
            _interacting = false;
            _progress = 0f;
            _interactionIndicator.fillAmount = 0f;
            OnInteractionHappened();
        }
    }

    /// <summary>
    /// Subclasses can override this to add behavior. The base version only raises the event.
    /// </summary>
    protected virtual void OnInteractionHappened()
    {
        InteractionHappened?.Invoke();
    }

    private bool InInteractableZone()
    {
        if (_interactingObject == null)
            return false;

        float deltaX = Mathf.Abs(_interactingObject.transform.position.x - _trigger.transform.position.x);
        float deltaY = Mathf.Abs(_interactingObject.transform.position.y - _trigger.transform.position.y);

        // The comparison is strict and uses center-to-center distance against half-extents. Depth
        // along Z is not checked.
        return deltaX < _interactionZone.x && deltaY < _interactionZone.y;
    }

    private void UpdateInteractableView()
    {
        if (_image == null)
            return;

        // _interactableColor is the image's color captured in Awake.
        Color color = Interactable ? _interactableColor : _nonInteractableColor;
        _image.color = color;
    }

    protected void Hide()
    {
        if (_hidden)
            return;

        _visuals.SetActive(false);
        if (_image != null)
            _image.enabled = false;

        // This goes through the property, so the trigger is disabled too. Show sets Interactable
        // to true even if it was false before Hide.
        Interactable = false;
        _hidden = true;
    }

    protected void Show()
    {
        if ((_hidden == false))
            return;

        _visuals.SetActive(true);
        if (_image != null)
            _image.enabled = true;

        Interactable = true;
        _hidden = false;
    }
}
