/*
 * Shows a colored save or load result for _msgDuration seconds, then clears it. UpdateStatus
 * matches LayoutEditor.StatusChanged(isLoad, success). The first flag picks the load or save
 * messages, the second picks the success or error text and color, and each new status restarts the
 * timer.
 */
using System;
using TMPro;
using UnityEngine;

public class LayoutEditorStatusView : MonoBehaviour
{
    [Serializable]
    public class OpStatusMsg
    {
        public string Success;
        public string Error;
    }

    [SerializeField] private TMP_Text _text;
    [SerializeField] private OpStatusMsg _saveMsg;
    [SerializeField] private OpStatusMsg _loadMsg;
    [SerializeField] private Color _successColor;
    [SerializeField] private Color _errorColor;
    [SerializeField] private float _msgDuration;

    private bool _active;
    private float _passedTime;

    private void Update()
    {
        if (!_active) return;

        if (_passedTime >= _msgDuration)
        {
            _text.text = string.Empty;
            _passedTime = 0;
            _active = false;
        }
        else _passedTime += Time.deltaTime;
    }

    public void UpdateStatus(bool opLoading, bool success)
    {
        var msg = opLoading ? _loadMsg : _saveMsg;
        // The chosen message text and color go through Utils.ToColor to form the shown string.
        var result = success ? Utils.ToColor(msg.Success, _successColor) : Utils.ToColor(msg.Error, _errorColor);

        _text.text = result;
        _passedTime = 0;
        _active = true;
    }
}
