/*
 * When _setupPortActive is set, picks the master-server port in Awake, choosing between the
 * development and release port according to the build info, and passes it to the connector.
 */
using MasterServerToolkit.MasterServer;
using NaughtyAttributes;
using UnityEngine;

public class MasterConnectorHelper : MonoBehaviour
{
    [SerializeField]
    private bool _setupPortActive = default;

    [SerializeField]
    [ShowIf(nameof(_setupPortActive), false)]
    private ClientToMasterConnector _connector = default;
    [SerializeField]
    [ShowIf(nameof(_setupPortActive), false)]
    private int _releasePort = default;
    [ShowIf(nameof(_setupPortActive), false)]
    [SerializeField]
    private int _devPort = default;

    [SerializeField]
    private PopupBuildInfo _buildInfo = default;

    private void Awake()
    {
        if (_setupPortActive)
        {
            SetupConnectorPort();
        }
    }

    private void SetupConnectorPort()
    {
        // A development build gets _devPort; any other build gets _releasePort.
        var port = _buildInfo.DevelopmentBuild ? _devPort : _releasePort;
        _connector.SetPort(port);
    }
}
