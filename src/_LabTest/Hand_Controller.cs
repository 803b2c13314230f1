/*
 * Drives one VR hand. Selecting anything moves the hand model to the TransparentFX layer, and
 * deselecting moves it back to the Player layer. For the custom grab and simple interactables,
 * select also sets the animator Pose, turns on animator layer 3 and points Smooth_Follow at this
 * hand's target from the item's GrabInfos. Deselect undoes this. The component also starts a hop
 * when the trigger touches layerMask while airborne, swaps the single source of the IK
 * constraints, and applies a saved attach angle and grab mode.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.XR.Interaction.Toolkit;

public class HandController : MonoBehaviour
{
    [SerializeField] private Player _player;
    [SerializeField] private bool _isLeftHand;

    [SerializeField] private Transform _offsetModel;
    [SerializeField] private Transform _offsetAttach;
    [SerializeField] public Transform _attach;
    [SerializeField] private int _attachAngle;
    [SerializeField] private float _offsetRotOpenXR;
    [SerializeField] private float _offsetRotMouse;

    [SerializeField] private GameObject _handModel;
    public XRDirectInteractor _interactor;
    [SerializeField] private PositionConstraint _posConstraint;
    [SerializeField] private RotationConstraint _rotConstraint;
    [SerializeField] private PlayerMover _mover;

    [SerializeField] private int _defaultGripAngle = 15;
    public float _hopOnTime = 0.5f;

    [SerializeField] private Animator _animator;

    [SerializeField] private Smooth_Follow _smoothFollow;

    [SerializeField] public LayerMask layerMask;
    public Transform DefaultIKSource;
    private Transform _leftIKReference;
    private Transform _rightIKReference;

    public bool IsLeftHand => _isLeftHand;
    public Player Player => _player;

    private int _renderEnabled;
    private int _renderDisabled;

    #region Methods
    private void Start()
    {
        ResetIKSource();
        
        // Layer indices are looked up once by name and used for hiding and showing the hand model.
        _renderDisabled = LayerMask.NameToLayer("TransparentFX");
        _renderEnabled = LayerMask.NameToLayer("Player");
    }
    private void ApplyOffsetRot(float offset)
    {
        // Rotates both offset transforms about their local X axis by offset degrees; each call
        // adds to the current rotation.
        _offsetModel.Rotate(new Vector3(offset, 0, 0));
        _offsetAttach.Rotate(new Vector3(offset, 0, 0));
        var pos = _offsetModel.transform.localPosition;
        pos.y = 0;
        pos.z = 0;
        // Keeps only the x of the model's local position, zeroing y and z.
        _offsetModel.transform.localPosition = pos;
    }
    public void OnSelect(SelectEnterEventArgs eventArgs)
    {
        // Runs before the type checks, so selecting any interactable hides the model.
        _handModel.layer = _renderDisabled;
        // Получить значение руки и в зависимости от нее обращаться к таргет позиции 
        if (eventArgs.interactableObject is XRGrabInteractableCustom grabInteractable)
        {
            // targetId chooses the GrabInfos entry. If more than one interactor holds the item and
            // the first is not on the Socket layer, this is the second hand, and 2-1 picks index
            // 1. A lone hand, or a hand grabbing from a socket, picks index 0.
            var targetId = 1;
            if (grabInteractable.interactorsSelecting.Count > 1 && 
                grabInteractable.interactorsSelecting[0].transform.gameObject.layer != LayerMask.NameToLayer("Socket"))
            {
                targetId = 2;
            }
            targetId -= 1;

            _animator.SetFloat("Pose", grabInteractable.GrabInfos[targetId].HandPose);
            // Animator layer 3 carries the grip pose; OnDeselect sets its weight back to 0.
            _animator.SetLayerWeight(3, 1);

            _smoothFollow.enabled = true;

            Transform target;
            if (_isLeftHand)
                target = grabInteractable.GrabInfos[targetId].LeftTarget.transform;
            else
                target = grabInteractable.GrabInfos[targetId].RightTarget.transform;

            // Smooth_Follow moves toward the left or right target depending on which hand this is.
            _smoothFollow.to = target;

            Logger.Log($"[{nameof(HandController)}] {gameObject.name} Selected {eventArgs.interactableObject.transform.name}");
            Logger.Log($"[{nameof(HandController)}] {gameObject.name} " +
                $"targetId: {targetId}; handPose: {grabInteractable.GrabInfos[targetId].HandPose} " +
                       $"sourceTransform: {_smoothFollow.to}");

            // Returns so a grab interactable isn't also handled by the simple-interactable branch
            // below.
            return; 
        }

        // Same target selection as above, for simple interactables.
        if (eventArgs.interactableObject is XRSimpleInteractableCustom simpleInteractable)
        {
            var targetId = 1;
            if (simpleInteractable.interactorsSelecting.Count > 1 &&
                simpleInteractable.interactorsSelecting[0].transform.gameObject.layer != LayerMask.NameToLayer("Socket"))
            {
                targetId = 2;
            }
            targetId -= 1;

            _animator.SetFloat("Pose", simpleInteractable.GrabInfos[targetId].HandPose);
            _animator.SetLayerWeight(3, 1);

            _smoothFollow.enabled = true;

            Transform target;
            if (_isLeftHand)
                target = simpleInteractable.GrabInfos[targetId].LeftTarget.transform;
            else
                target = simpleInteractable.GrabInfos[targetId].RightTarget.transform;

            _smoothFollow.to = target;

            Logger.Log($"[{nameof(HandController)}] {gameObject.name} Selected {eventArgs.interactableObject.transform.name}");
            Logger.Log($"[{nameof(HandController)}] {gameObject.name} " +
                $"targetId: {targetId}; handPose: {simpleInteractable.GrabInfos[targetId].HandPose} " +
                       $"sourceTransform: {_smoothFollow.to}");
        }
    }
    public void OnDeselect(SelectExitEventArgs eventArgs)
    {
        _handModel.layer = _renderEnabled;
        if (eventArgs.interactableObject is XRGrabInteractableCustom grabInteractable)
        {
            _animator.SetLayerWeight(3, 0);
            _smoothFollow.enabled = false;
            // Puts the follow object back at its parent's origin and rotation, so the hand returns
            // to rest.
            _smoothFollow.gameObject.transform.localPosition = Vector3.zero;
            _smoothFollow.gameObject.transform.localRotation = Quaternion.identity;
        }
        else if (eventArgs.interactableObject is XRSimpleInteractableCustom simpleInteractable)
        {
            _animator.SetLayerWeight(3, 0);
            _smoothFollow.enabled = false;
            _smoothFollow.gameObject.transform.localPosition = Vector3.zero;
            _smoothFollow.gameObject.transform.localRotation = Quaternion.identity;
        }
    }
    private void OnTriggerStay(Collider other)
    {
        // Turns the layer index into a mask bit; for example layer 8 becomes 256, which is then
        // tested against layerMask.
        int interactedLayer = 1 << other.gameObject.layer;
        // A hop starts only while the player is airborne and not already hopping.
        if ((interactedLayer & layerMask) != 0 && !_mover.CheckGrounded() && !_mover.isHopping)
        {
            _mover.HopHandle(transform.position, _hopOnTime);
        }
    }
    public void TryPassIK()
    {
        // Uses the IKSource on the first selected interactable; without one, the constraint source
        // stays as it is.
        if(_interactor.interactablesSelected.Count > 0 && 
            _interactor.interactablesSelected[0].transform.TryGetComponent<IKSource>(out var source))
        {
            // This local transform hides the component's own transform property inside this block.
            var transform = _isLeftHand ? source.leftSource.transform : source.rightSource.transform;
            ChangeIkSource(transform);
        }
    }
    public void ResetIKSource()
    {
        ChangeIkSource(DefaultIKSource);
    }
    public void ChangeIkSource(Transform transform)
    {
        // The new source gets full weight 1.
        ConstraintSource source = new ConstraintSource();
        source.sourceTransform = transform;
        source.weight = 1;
        // Only the position constraint's count is checked, so both constraints are expected to
        // hold the same number of sources.
        if (_posConstraint.sourceCount > 0)
        {
            _posConstraint.RemoveSource(0);
            _rotConstraint.RemoveSource(0);
        }

        // Both constraints end up with this single source, which replaces the one removed above.
        _posConstraint.AddSource(source);
        _rotConstraint.AddSource(source);
    }
    public void LoadAttachAngle(bool load = true)
    {
        if(load)
        {
            // Uses the saved angle or falls back to _defaultGripAngle (15 by default). With load
            // false, the current _attachAngle is simply applied again.
            if(DataSerializer.TryLoadValue(GeneralSettings.AttachAngle, out int val))
            {
                _attachAngle = val;
            }
            else _attachAngle = _defaultGripAngle;
        }
        
        var rot = new Vector3(_attachAngle, 0, 0);
        // Tilts the attach point about its local X axis only.
        _attach.transform.localRotation = Quaternion.Euler(rot);
        
        Logger.Log($"[{nameof(HandController)}] [{nameof(LoadAttachAngle)}] angle: {_attachAngle}");
    }
    public void LoadGrabMode()
    {
        // Without a saved value, the interactor's trigger type is left unchanged. A saved true
        // gives Sticky and false gives StateChange.
        if(DataSerializer.TryLoadValue(GeneralSettings.GrabMode, out bool val))
        {
            var mask = val ? XRBaseControllerInteractor.InputTriggerType.Sticky : XRBaseControllerInteractor.InputTriggerType.StateChange;
            _interactor.selectActionTrigger = mask;
            Logger.Log($"[{nameof(HandController)}] [{nameof(LoadGrabMode)}] {mask}");
        }
    }
    #endregion
}
