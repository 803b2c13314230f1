/*
 * Registers the logged-in player's account details with the master server once the connection is
 * open and Auth has logged in. Either event arms a two-second timer, but only if both conditions
 * hold. When the timer fires and they still hold, RequestSync sends the details. A successful
 * reply sets LoggedIn and raises the login events. A failed reply re-arms the timer, so the sync
 * retries every two seconds. Closing the connection or logging out stops the timer and clears
 * LoggedIn.
 */
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using UnityEngine;
using UnityEngine.Events;

public class MstUserXsolla : MonoBehaviour
{
    public event UnityAction MstXsollaLoginHappened;
    public event UnityAction<bool> MstXsollaLoginStateChanged;

    public static MstUserXsolla Instance { get; private set; }

    public static bool ExistsAndLoggedIn => Instance != null && Instance.LoggedIn;

    [SerializeField] private ClientToMasterConnector _masterConnector;

    [SerializeField] private GameEvent _mstXsollaLoginHappened;

    private const string _logStart = "[MstUserXsolla]";

    private const int _requestDelay = 2;

    private bool _timerActive;
    private float _passedTime;
    private bool _loggedIn;

    private bool Connected => _masterConnector.Connection.IsConnected;
    private bool XsollaInitialized => Auth.Instance.LoggedIn && Auth.Instance.UserInfo != null;
    private bool ReadyToSync => Connected && XsollaInitialized;

    public bool LoggedIn
    {
        get => _loggedIn;
        // Raises MstXsollaLoginStateChanged only on a real change, so repeated closes or logouts
        // fire it once.
        private set
        {
            if (_loggedIn == value) return;

            _loggedIn = value;
            MstXsollaLoginStateChanged?.Invoke(_loggedIn);
        }
    }


    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
        }
    }

    private void Start()
    {
        _masterConnector.OnConnectionOpenEvent.AddListener(OnConnectionOpened);
        _masterConnector.OnConnectionCloseEvent.AddListener(OnConnectionClosed);

        Auth.Instance.LoginFinished += OnLoginFinished;
        Auth.Instance.LogoutHappened += OnLogoutHappened;
    }

    private void OnDestroy()
    {
        _masterConnector.OnConnectionOpenEvent.RemoveListener(OnConnectionOpened);
        _masterConnector.OnConnectionCloseEvent.RemoveListener(OnConnectionClosed);

        Auth.Instance.LoginFinished -= OnLoginFinished;
        Auth.Instance.LogoutHappened -= OnLogoutHappened;
    }

    private void OnConnectionOpened()
    {
        _timerActive = ReadyToSync;
        _passedTime = 0;
    }

    private void OnConnectionClosed()
    {
        _timerActive = false;
        _passedTime = 0;
        LoggedIn = false;
    }

    private void OnLoginFinished()
    {
        _timerActive = ReadyToSync;
        _passedTime = 0;
    }

    private void OnLogoutHappened()
    {
        _timerActive = false;
        _passedTime = 0;
        LoggedIn = false;
    }

    private void Update()
    {
        if (!_timerActive)
            return;

        // Unlike MstUserID, time accrues whatever the connection state, and readiness is checked
        // only when the timer fires. If readiness fails then, the timer stays off until the next
        // open or login event.
        if (_passedTime >= _requestDelay)
        {
            _passedTime = 0;
            _timerActive = false;

            if (ReadyToSync)
                RequestSync();

            return;
        }

        _passedTime += Time.deltaTime;
    }

    private void RequestSync()
    {
        Logger.Log($"{_logStart} [RequestSync]");
        // Pipe-separated in the order MstXsolla reads it back: id, nickname, last login.
        var requestData = $"{Auth.Instance.UserInfo.id}|{Auth.Instance.UserInfo.nickname}|{Auth.Instance.UserInfo.last_login}";
        var message = MessageHelper.Create((ushort)Opcodes.XsollaSync, requestData);
        message.AckRequestId = Mst.Connection.Peer.Id;

        Mst.Connection.SendMessage(message, OnRequestSyncCallback);
    }

    private void OnRequestSyncCallback(ResponseStatus status, IIncomingMessage response)
    {
        if (status != ResponseStatus.Success)
        {
            Logger.LogError($"{_logStart} Couldn't sync xsolla info with master!", this);
            _timerActive = ReadyToSync;
            return;
        }

        LoggedIn = true;
        MstXsollaLoginHappened?.Invoke();

        _mstXsollaLoginHappened.Raise(true);
    }

    /// <summary>
    /// Public entry point for nickname edits. It does nothing until both the connection and the
    /// login are ready.
    /// </summary>
    public void OnXsollaNicknameChanged()
    {
        if(ReadyToSync)
            RequestNicknameChange();
    }

    private void RequestNicknameChange()
    {
        Logger.Log($"{_logStart} [RequestNicknameChange]");
        var nickname = Auth.Instance.UserInfo.nickname;
        // Sent without a callback, and the server's handler sends no reply.
        Mst.Connection.SendMessage((ushort)Opcodes.XollaSyncNickname, nickname);
    }
}
