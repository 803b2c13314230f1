/*
 * Measures the player's height while the main camera stays aimed at something in _layerMask. A
 * fill bar grows over _duration seconds of unbroken gaze while the camera's world height plus
 * _heightFaultMeters is shown live. A full bar saves the height and starts the boot transition.
 * The manual toggle stops the camera from overwriting the value, and ChangeHeight adjusts it
 * instead.
 */
using NaughtyAttributes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HeightCalculator : MonoBehaviour
{
    [SerializeField] private Boot _boot;
    [SerializeField] private Image _progress;
    [SerializeField] private float _duration;
    [SerializeField] private TMP_Text _view;
    [SerializeField] private LayerMask _layerMask;
    [SerializeField] private float _heightFaultMeters;
    [SerializeField] private Toggle _manualToggle;
    [SerializeField] private GameObject _manualRoot;
    [MinMaxSlider(1f, 5f), SerializeField] private Vector2 _minMaxPlayerHeight;

    private Camera _camera;
    private float _progressValue;
    private float _height;
    private bool _manual;

    private void Awake()
    {
        _manual = _manualToggle.isOn;
        _manualToggle.onValueChanged.AddListener(OnManualToggleValueChanged);
        _manualRoot.SetActive(_manual);
    }

    private void OnDestroy()
    {
        _manualToggle.onValueChanged.RemoveListener(OnManualToggleValueChanged);
    }

    private void Start()
    {
        _camera = Camera.main;
    }

    private void Update()
    {
        bool camLooking = IsCamLooking();
        UpdateState(camLooking);
    }

    private bool IsCamLooking()
    {
        // The ray has unlimited length along the camera's forward axis and counts a hit on any
        // collider in _layerMask.
        Ray ray = new Ray(_camera.transform.position, _camera.transform.forward);
        bool photodiode = Physics.Raycast(ray, Mathf.Infinity, _layerMask);
        return photodiode;
    }

    private void UpdateState(bool state)
    {
        float sign = state ? 1 : -1;
        float delta = Time.deltaTime * sign;
        _progressValue = Mathf.Clamp(_progressValue + delta, 0f, _duration);
        if (sign > 0f)
        {
            _progress.fillAmount = _progressValue / _duration;
            if (!_manual)
            {
                float height = _camera.transform.position.y + _heightFaultMeters;
                _height = height;
                ShowHeight(_height);
            }
        }
        else
        {
            // Any frame without a hit drops progress straight back to zero, so the gaze must hold
            // for the whole _duration.
            _progressValue = 0f;
            _progress.fillAmount = 0f;
            if (!_manual)
            {
                _view.text = "";
            }
        }

        // Once full, progress stays clamped at _duration, so the save and StartTransition run
        // again on every later frame while the gaze holds.
        if (_progress.fillAmount >= 1f)
        {
            _progress.color = Color.green;
            DataSerializer.Save(GeneralSettings.PlayerHeight, _height);
            _boot.StartTransition();
        }
        else
        {
            _progress.color = Color.white;
        }
    }

    private void ShowHeight(float height)
    {
        // Example: 1.75 m gives 175 cm and 5.74 ft, so 5 feet and 8.9 inches, shown as 5' 9" (175
        // cm).
        float cm = height * 100f;
        float heightInFeet = cm / 2.54f / 12f;
        int feet = Mathf.FloorToInt(heightInFeet);
        float inches = (heightInFeet - feet) * 12f;
        _view.text = $"{feet:0}\' {inches:0}\" ({cm:0} cm)";
    }

    /// <summary>
    /// Adds value to the current height and clamps the result into _minMaxPlayerHeight; for example
    /// 1.95 + 0.1 with a maximum of 2 gives 2.
    /// </summary>
    public void ChangeHeight(float value)
    {
        _height += value;
        if (_height < _minMaxPlayerHeight.x)
        {
            _height = _minMaxPlayerHeight.x;
        }

        if (_height > _minMaxPlayerHeight.y)
        {
            _height = _minMaxPlayerHeight.y;
        }
        ShowHeight(_height);
    }

    private void OnManualToggleValueChanged(bool value)
    {
        _manual = value;
        _manualRoot.SetActive(value);
        // Switching to manual redraws the last height so the label isn't left empty.
        if (_manual)
        {
            ShowHeight(_height);
        }
    }
}
