/*
 * Shows _onMsg or _offMsg depending on whether the Auth singleton reports a saved login token,
 * polling every physics step; it starts on the off message and logs an error when no Auth exists
 * at Start.
 */
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using Xsolla.Auth;
using Xsolla.Core;

public class AuthStatusView : MonoBehaviour
{
    [SerializeField] private TMP_Text _view;
    [SerializeField] private string _onMsg;
    [SerializeField] private string _offMsg;

    private const string _logStart = "[AuthStatusView]";

    private void Start()
    {
        if (Auth.Instance == null)
        {
            Logger.LogError($"{_logStart} Auth Instance is null!");
            return;
        }

        _view.text = _offMsg;
    }

    private void FixedUpdate()
    {
        if (Auth.Instance == null)
        {
            return;
        }

        _view.text = Auth.Instance.LoggedIn ? _onMsg : _offMsg;
    }
}
