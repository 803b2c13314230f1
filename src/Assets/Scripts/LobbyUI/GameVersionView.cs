/*
 * Shows the build version in a label and adds whether the game is up to date once the version
 * validator reports. Awake keeps the label's designed text up to its first underscore as a prefix
 * and appends the version. The status handler is subscribed in Start and removed in OnDestroy.
 */
using MasterServerToolkit.Extensions;
using TMPro;
using UnityEngine;

public class GameVersionView : MonoBehaviour
{
    [SerializeField] private PopupBuildInfo _buildInfo;
    [SerializeField] private TMP_Text _view;
    private string _startText;

    #region UNITY_FUNCS
    private void Awake()
    {
        // For example "Version_x" keeps "Version" as the prefix. Text without an underscore is
        // kept whole.
        var arr = _view.text.Split('_');
        _startText = arr[0];
        _view.text = _startText + _buildInfo.Version;
    }
    private void Start()
    {
        // If the interactor doesn't exist yet at Start, the label never shows a status.
        if (ClientMasterInteractor.Instance != null)
        {
            ClientMasterInteractor.Instance.VersionValidator.UpToDateChanged += OnUpToDateChanged;
        }
    }
    private void OnDestroy()
    {
        if (ClientMasterInteractor.Instance != null)
        {
            ClientMasterInteractor.Instance.VersionValidator.UpToDateChanged -= OnUpToDateChanged;
        }
    }
    #endregion

    #region MY
    private void OnUpToDateChanged(bool value)
    {
        var str = string.Empty;
        if (value) 
        { 
            str = $"Up To Date";
            str = str.ToGreen();
        }
        else
        {
            str = $"Outdated";
            str = str.ToRed();
        }
        // Rebuilds the whole text from the prefix each time, so repeated events don't stack
        // suffixes.
        _view.text = _startText + _buildInfo.Version + " - " + str + "!";
    }
    #endregion
}
