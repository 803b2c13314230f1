/*
 * Starts with empty text and shows the configured message when the scene's ClientToMasterConnector
 * raises its connection-failed event. The listener is added in OnEnable and removed in OnDisable,
 * so the text changes only while this component is enabled.
 */
using MasterServerToolkit.MasterServer;
using TMPro;
using UnityEngine;

public class InfoView : MonoBehaviour
{
    [SerializeField]
    private TMP_Text _text;
    [SerializeField, TextArea]
    private string _infoOnMasterConnectionFailed;

    private ClientToMasterConnector _connector;

    private void Awake()
    {
        _text.text = string.Empty;
        // Awake runs before OnEnable, so the connector is found before any subscription. If the
        // scene has none, the null checks skip subscribing and the text stays empty.
        _connector = FindObjectOfType<ClientToMasterConnector>();
    }

    private void OnEnable()
    {
        if (_connector != null)
        {
            _connector.OnConnectionFailedEvent.AddListener(OnConnectionFailed);
        }
    }

    private void OnDisable()
    {
        if (_connector != null)
        {
            _connector.OnConnectionFailedEvent.RemoveListener(OnConnectionFailed);
        }
    }

    private void OnConnectionFailed()
    {
        _text.text = _infoOnMasterConnectionFailed;
    }
}
