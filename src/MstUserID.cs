/*
 * Fetches this client's peer GUID and numeric ID from the master server. Opening the connection
 * starts a two-second wait, which Update advances only while connected. When the wait ends,
 * RequestID sends the request. The reply sets both values and raises the C# event and the
 * GameEvent.
 */
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using System;
using UnityEngine;
using UnityEngine.Events;

public class MstUserID : MonoBehaviour
{
    public event UnityAction<int> MstUserIdChanged;

    public bool Initialized => _id != -100;

    public string GUID => _guid;
    public int ID => _id;

    [SerializeField] private ClientToMasterConnector _masterConnector;

    [SerializeField] private GameEvent _mstUserIdChanged;

    private string _guid;

    /// <summary>
    /// -100 marks "not received yet" and is read by Initialized.
    /// </summary>
    private int _id = -100;

    private const string _logStart = "[MstUserID]";

    private const int _requestDelay = 2;

    private bool _timerActive;
    private float _passedTime;

    private void Start()
    {
        _masterConnector.OnConnectionOpenEvent.AddListener(OnConnectionOpened);
    }

    private void OnDestroy()
    {
        _masterConnector.OnConnectionOpenEvent.RemoveListener(OnConnectionOpened);
    }

    private void OnConnectionOpened()
    {
        _timerActive = true;
        _passedTime = 0;
    }

    private void Update()
    {
        if (!_timerActive)
            return;

        // The check comes before the increment, so the request goes out on the first frame after
        // two seconds have accrued.
        if (_passedTime >= _requestDelay)
        {
            _passedTime = 0;
            _timerActive = false;

            if (Mst.Connection.IsConnected)
                RequestID();

            return;
        }

        if (Mst.Connection.IsConnected)
        {
            _passedTime += Time.deltaTime;
            return;
        }

        // Losing the connection mid-wait cancels the request until the next open event.
        _passedTime = 0;
        _timerActive = false;
    }

    private void RequestID()
    {
        Mst.Connection.SendMessage((ushort)Opcodes.InitializePeerId, OnInitPeerIDCallback);
    }

    private void OnInitPeerIDCallback(ResponseStatus status, IIncomingMessage response)
    {
        var fullGuid = response.AsString();

        Logger.Log($"{_logStart} Parsing full guid: {fullGuid}");
        // The first ';' part is the GUID and the last part is the ID. "abc;x;7" gives "abc" and 7.
        // A non-numeric last part makes int.Parse throw.
        var components = fullGuid.Split(';');
        _guid = components[0];
        _id = int.Parse(components[components.Length - 1]);

        MstUserIdChanged?.Invoke(_id);

        _mstUserIdChanged.Raise(true);
    }
}
