/*
 * Lists the layout files under persistentDataPath/UserLayouts in a dropdown. Once a selection has
 * stayed unchanged for _loadAfterSec seconds, it is loaded through the PlayerLayout singleton.
 * Start fills the dropdown, hooks value changes and then restores the favourite layout stored with
 * DataSerializer. Every change to the selection clears the status text and restarts the countdown.
 * A successful load shows a coloured status, stores the name as the favourite and raises
 * PickedAndLoaded, while a failure shows an error status.
 */
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public class LayoutPicker : MonoBehaviour
{
        [SerializeField] private TMP_Dropdown _layoutDropdown;
        /// <summary>
        /// Seconds the dropdown selection must stay unchanged before it is loaded.
        /// </summary>
        [SerializeField] private float _loadAfterSec;
        [SerializeField] private TMP_Text _statusView;
        [SerializeField] private Color _successColor;
        [SerializeField] private Color _errorColor;
        
        private const string _logStart = "[LayoutPicker]";
        private string _savePath;
        private float _passedTime;
        /// <summary>
        /// Starts armed so the initial or restored selection loads without any user input.
        /// </summary>
        private bool _timerActive = true;

        public TMP_Dropdown Dropdown => _layoutDropdown;
        public event UnityAction PickedAndLoaded;

        private void Awake()
        {
                if (PlayerLayout.Instance == null)
                {
                        Logger.LogError($"{_logStart} PlayerLayout instance is null. Destroying this!");
                        // Only this component is removed, not its GameObject; the early return
                        // keeps the rest of the setup from running.
                        Destroy(this);
                        return;
                }
        }

        private void Start()
        {
                // Uses the same folder that PlayerLayout.Load reads from, so names listed here
                // resolve to files there.
                _savePath = Path.Combine(Application.persistentDataPath, "UserLayouts");
                LoadSavedLayouts();
                
                // The listener is added before the favourite is restored, so a restored selection
                // also goes through OnDropdownValueChanged and restarts the countdown.
                _layoutDropdown.onValueChanged.AddListener(OnDropdownValueChanged);
                TryLoadSavedOption();        
        }

        private void OnDestroy()
        {
                _layoutDropdown.onValueChanged.RemoveListener(OnDropdownValueChanged);
        }

        private void Update()
        {
                if (!_timerActive) return;
                
                // With no options the timer stops until a dropdown change re-arms it.
                if (_layoutDropdown.options.Count == 0)
                {
                        _timerActive = false;
                        return;
                }
                
                // For example, with _loadAfterSec at 2 and 60 fps, deltaTime builds up over about
                // 120 frames before the load fires. The timer is then disabled, so each selection
                // loads once.
                if (_passedTime >= _loadAfterSec)
                {
                        PlayerLayout.Instance.Load(_layoutDropdown.options[_layoutDropdown.value].text, OnLoadSuccess, OnLoadError);
                        _passedTime = 0;
                        _timerActive = false;
                }
                else
                {
                        _passedTime += Time.deltaTime;
                }
        }

        private void OnLoadSuccess()
        {
                _statusView.text = Utils.ToColor("Loaded", _successColor);
                // The name is read from the dropdown when the callback runs and saved as the
                // favourite for the next TryLoadSavedOption.
                DataSerializer.Save(GeneralSettings.FavoriteLayout, _layoutDropdown.options[_layoutDropdown.value].text);
                PickedAndLoaded?.Invoke();        
        }
        
        private void OnLoadError()
        {
                _statusView.text = Utils.ToColor("Error", _errorColor);
        }
        
        private void LoadSavedLayouts()
        {
                // A missing or empty folder leaves the dropdown with whatever options it already
                // had.
                if (Directory.Exists(_savePath))
                {
                        var info = new DirectoryInfo(_savePath);         
                        FileInfo[] fileInfo = info.GetFiles();
                        
                        if (fileInfo.Length > 0)
                        {
                                List<TMP_Dropdown.OptionData> data = new List<TMP_Dropdown.OptionData>();
                                for (var i = 0; i < fileInfo.Length; i++)
                                {
                                        // The full file name, extension included, becomes the
                                        // option text that PlayerLayout later combines with its
                                        // folder.
                                        data.Add(new TMP_Dropdown.OptionData(fileInfo[i].Name));
                                }

                                _layoutDropdown.ClearOptions();
                                _layoutDropdown.AddOptions(data);
                        }
                }
        }

        private void TryLoadSavedOption()
        {
                // If no favourite is stored or none matches, the default selection stays;
                // otherwise the first option with the same text is selected.
                if (DataSerializer.TryLoadValue(GeneralSettings.FavoriteLayout, out string savedOption))
                {
                        if (_layoutDropdown.options.Count > 0)
                        {
                                for (int i = 0; i < _layoutDropdown.options.Count; i++)
                                {
                                        if (savedOption == _layoutDropdown.options[i].text)
                                        {
                                                _layoutDropdown.value = i;
                                                return;
                                        }
                                }
                        }
                }
        }
        
        private void OnDropdownValueChanged(int value)
        {
                Logger.Log($"{_logStart} Dropdown layout changed to " + _layoutDropdown.options[value].text);
                
                // Resetting the status and _passedTime makes every change wait the full delay
                // again from zero.
                _statusView.text = string.Empty;
                _timerActive = true;
                _passedTime = 0;        
        }
}
