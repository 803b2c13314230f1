/*
 * A grabbable control panel that passes save, load, clear and play-test commands to the scene's
 * LayoutEditor and shows that editor's events in its UI. The editor's events set the save button's
 * enabled state, update the status view and refill the load dropdown. Awake records the panel's
 * starting pose and subscribes to three editor events, which OnDestroy removes again. Before a
 * play test starts or stops, the panel is returned to its starting pose.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LayoutEditorTablet : MonoBehaviour
{
        [SerializeField] private TMP_InputField _saveInput;
        [SerializeField] private TMP_Dropdown _loadDropdown;
        [SerializeField] private Button _saveBtn;
        [SerializeField] private LayoutEditorStatusView _statusView;

        private LayoutEditor _editor;
        private Vector3 _startPos;
        private Quaternion _startRot;
        private UnityEngine.XR.Interaction.Toolkit.XRGrabInteractable _interactable;

        /// <summary>
        /// Expects a LayoutEditor in the scene, because the subscriptions below use the found
        /// instance directly. The pose is captured here, before any grab can move the panel.
        /// </summary>
        private void Awake()
        {
                _interactable = GetComponent<UnityEngine.XR.Interaction.Toolkit.XRGrabInteractable>();
                _startPos = transform.position;
                _startRot = transform.rotation;
                
                _editor = FindAnyObjectByType<LayoutEditor>();
                _editor.UnitsAmountChanged += OnUnitsAmountChanged;
                _editor.StatusChanged += OnStatusChanged;
                _editor.SavedLayoutsLoaded += OnSavedLayoutsLoaded;
        }

        private void OnDestroy()
        {
                if (_editor != null)
                {
                        _editor.UnitsAmountChanged -= OnUnitsAmountChanged;
                        _editor.StatusChanged -= OnStatusChanged;
                        _editor.SavedLayoutsLoaded -= OnSavedLayoutsLoaded;
                }
        }

        public void Load()
        {
                // Indexing options with the dropdown value would go out of range on an empty list,
                // so the load is skipped.
                if (_loadDropdown.options.Count == 0) return;
                
                // The text of the selected option is used as the layout name passed to the editor.
                string name = _loadDropdown.options[_loadDropdown.value].text;
                _editor.Load(name);
        }

        public void Save() => _editor.Save(_saveInput.text);
        
        public void Clear() => _editor.Clear();

        public void PlayTest()
        {       
                GoToStart();
                _editor.PlayTest();
        }

        public void StopPlayTest()
        {
                GoToStart();
                _editor.StopPlayTest();
        }

        private void GoToStart()
        {
                // When the panel can be grabbed, its selection is cancelled first and the pose
                // reset is handed to Utils.W2Frames as a callback instead of running at once.
                if (_interactable != null)
                {
                        Utils.CancelSelection(_interactable);
                        Utils.W2Frames(() => transform.SetPositionAndRotation(_startPos, _startRot));
                }
                else
                {
                        // Without an interactable nothing can hold the panel, so the pose is
                        // restored immediately.
                        transform.SetPositionAndRotation(_startPos, _startRot);
                }
        }

        private void OnUnitsAmountChanged(bool interactable)
        {
                _saveBtn.interactable = interactable;
        }
        
        private void OnStatusChanged(bool opLoading, bool success)
        {
                _statusView.UpdateStatus(opLoading, success);
        }
        
        /// <summary>
        /// The old options are cleared first, so each refresh replaces the list rather than
        /// appending duplicate names.
        /// </summary>
        private void OnSavedLayoutsLoaded(System.Collections.Generic.List<TMP_Dropdown.OptionData> options)
        {
                _loadDropdown.ClearOptions();
                _loadDropdown.AddOptions(options);
        }
}
