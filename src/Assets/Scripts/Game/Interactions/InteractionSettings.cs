/*
 * Settings panel for grab mode, a toggle, and grip angle, which the minus and plus buttons change
 * by _gripAngleStep within _gripMinMax. Start loads the saved values through DataSerializer and
 * then adds the listeners. Each change is saved, and if a local player exists, its hands reload
 * their settings.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InteractionSettings : MonoBehaviour
{
    [SerializeField]
    private Toggle _sticky;

    [SerializeField]
    private Button _gripAngleMinus;
    [SerializeField]
    private Button _gripAnglePlus;
    [SerializeField]
    private TMP_Text _gripAngleView;
    [SerializeField]
    private int _gripAngleStep;
    [SerializeField]
    private Vector2Int _gripMinMax;

    private int _gripAngle;

    private int GripAngle
    {
        get
        {
            return _gripAngle;
        }
        set
        {
            // Steps that leave the range are dropped, not clamped. With range (-30, 30) and step
            // 10, pressing plus at 30 asks for 40 and is rejected. Starting at 25, 30 is never
            // reached.
            if (_gripAngle == value)
                return;

            if (value < _gripMinMax.x || value > _gripMinMax.y)
                return;

            _gripAngle = value;
            OnGripAngleValueChanged(_gripAngle);
        }
    }

    private void Start()
    {
        // Loading before the listeners are added means setting the toggle does not save again or
        // reload the hands. The grip setter calls its handler directly, so a loaded angle still
        // updates the view and is saved.
        LoadOptions();

        _gripAngleMinus.onClick.AddListener(GripSubtract);
        _gripAnglePlus.onClick.AddListener(GripAdd);

        _sticky.onValueChanged.AddListener(OnGrabModeValueChanged);
    }

    private void OnDestroy()
    {
        _gripAngleMinus.onClick.RemoveListener(GripSubtract);
        _gripAnglePlus.onClick.RemoveListener(GripAdd);

        _sticky.onValueChanged.RemoveListener(OnGrabModeValueChanged);
    }

    private void LoadOptions()
    {
        // If no saved value is found, the control keeps its current state.
        if (DataSerializer.TryLoadValue(GeneralSettings.GrabMode, out bool grabMode))
            _sticky.isOn = grabMode;

        if (DataSerializer.TryLoadValue(GeneralSettings.AttachAngle, out int attachAngle))
            GripAngle = attachAngle;
    }

    private void OnGrabModeValueChanged(bool value)
    {
        DataSerializer.Save(GeneralSettings.GrabMode, value);

        if (PlayerUtils.LocalPlayerExists)
            PlayerUtils.LocalPlayer.LoadHandsSettings();
    }

    public void GripSubtract()
    {
        GripAngle -= _gripAngleStep;
    }

    public void GripAdd()
    {
        GripAngle += _gripAngleStep;
    }

    private void OnGripAngleValueChanged(int value)
    {
        _gripAngleView.text = value.ToString();
        DataSerializer.Save(GeneralSettings.AttachAngle, value);

        if (PlayerUtils.LocalPlayerExists)
            PlayerUtils.LocalPlayer.LoadHandsSettings();
    }
}
