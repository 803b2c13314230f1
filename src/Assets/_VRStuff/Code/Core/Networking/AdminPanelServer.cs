/*
 * Keeps a room's game-mode settings in network variables that the server writes and every client
 * reads, and lets the room admin change them through server RPCs. Init must run first: it stores
 * the mode info, room controller and interactor, copies the mode info into the variables on the
 * server, and sets a join code for private rooms. The join code comes either from the room name or
 * from the master server. Each setting RPC checks the sender, then writes the shared mode info
 * object and the matching variable. Max-player changes and going public also save new room options
 * through the room controller.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;

public class AdminPanelServer : NetworkBehaviour
{
    /// <summary>
    /// Prefix put on every log line from this component.
    /// </summary>
    private const string _logStart = "[AdminPanelServer]";
    /// <summary>
    /// This field and the two below are only set by Init. The RPCs and handlers here read them, so
    /// Init has to run before any of those do.
    /// </summary>
    private GameModeInfo _modeInfo;
    private RoomController _roomController;
    private ClientServerInteractor _interactor;

    #region NetworkVariables
    /// <summary>
    /// Only GoPublicServerRpc sets this, and only to true. InitNetworkVariables does not seed it.
    /// </summary>
    public NetworkVariable<bool> MadePublic = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// The server seeds this and the other setting variables in InitNetworkVariables. After that,
    /// only the admin-checked RPCs below change them.
    /// </summary>
    public NetworkVariable<int> WaitingTime = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<int> MaxPlayers = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<int> WarmupTime = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<int> RoundTime = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<int> BreakTime = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<int> PointsToWin = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<int> HitCount = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<float> FireRate = new NetworkVariable<float>(0.0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<bool> FriendlyFire = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<bool> RampingEnabled = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<bool> EndlessRounds = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<bool> InfiniteAmmo = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<bool> InfiniteStamina = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<bool> InfiniteHealth = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    #endregion

    /// <summary>
    /// Raised by the JoinCode setter only when the code actually changes.
    /// </summary>
    public event UnityAction<string> JoinCodeChanged;
    private string _joinCode;

    /// <summary>
    /// Set by Init or the master-server callback on the server, and by SendJoinCodeClientRpc on
    /// clients.
    /// </summary>
    public string JoinCode
    {
        get => _joinCode;
        set
        {
            // If the value is unchanged the setter returns here, so listeners are not notified
            // twice for the same code.
            if (_joinCode == value) return;

            _joinCode = value;
            JoinCodeChanged?.Invoke(_joinCode);
        }
    }

    private void Start()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    /// <summary>
    /// The interactor subscription exists only if Init ran, so it is removed only when the
    /// interactor was stored.
    /// </summary>
    public override void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        if (_interactor != null) _interactor.ConnectedPlayersChanged -= OnConnectedPlayersChanged;
        base.OnDestroy();
    }

    /// <summary>
    /// Unsubscribes itself first, so only the first scene load after Start disables the component.
    /// </summary>
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        Logger.Log($"{_logStart} New scene loaded -> disabling!");
        enabled = false;
    }

    /// <summary>
    /// The fields must be assigned first because InitNetworkVariables reads _modeInfo.
    /// </summary>
    public void Init(GameModeInfo info, RoomController controller, ClientServerInteractor interactor)
    {
        _interactor = interactor;
        _roomController = controller;
        _modeInfo = info;

        InitNetworkVariables();

        // When the number of connected players changes, the current max-player value is clamped
        // again.
        _interactor.ConnectedPlayersChanged += OnConnectedPlayersChanged;

        // Public rooms get no join code, so JoinCode stays at its default.
        if (_roomController.Options.IsPublic) return;

        // A name of five characters or fewer becomes the code as is; "12345" is used directly. A
        // longer name such as "My Room" (seven characters) makes the server ask the master server
        // for a code.
        if (_roomController.Options.Name.Length > 5) GenerateJoinCode();
        else JoinCode = _roomController.Options.Name;
    }

    #region SetupNetworkVariables

    public void InitNetworkVariables()
    {
        // Only the server may write these variables. Clients receive the values through network
        // sync instead.
        if (!Utils.IsServer) return;

        // The int casts drop any fractional part, so 29.9 seconds would sync as 29.
        WaitingTime.Value = (int)_modeInfo.InRoomWaitingTime;
        MaxPlayers.Value = _modeInfo.RequiredPlayers;
        WarmupTime.Value = (int)_modeInfo.TimeForFirstPreparation;
        RoundTime.Value = (int)_modeInfo.TimeForRound;
        BreakTime.Value = (int)_modeInfo.TimeForRoundEnd;
        PointsToWin.Value = _modeInfo.PointsToWin;
        HitCount.Value = _modeInfo.HitCount;
        FriendlyFire.Value = _modeInfo.FriendlyFire;
        RampingEnabled.Value = _modeInfo.RampingEnabled;
        FireRate.Value = _modeInfo.FireRate;
        EndlessRounds.Value = _modeInfo.EndlessRounds;
        InfiniteAmmo.Value = _modeInfo.InfiniteAmmo;
        InfiniteStamina.Value = _modeInfo.InfiniteStamina;
        InfiniteHealth.Value = _modeInfo.InfiniteHealth;
    }

    #endregion

    #region Join code
    private void GenerateJoinCode()
    {
        // Asks the master server for a code for this room id. The ack id is this connection's own
        // peer id.
        IOutgoingMessage message = MessageHelper.Create((ushort)MstMessageType.GenerateJoinCode, _roomController.RoomId);
        message.AckRequestId = Mst.Connection.Peer.Id;
        // The reply is handled asynchronously in OnGenerateJoinCodeCallback.
        Mst.Connection.SendMessage(message, OnGenerateJoinCodeCallback);
    }
    private void OnGenerateJoinCodeCallback(ResponseStatus status, IIncomingMessage response)
    {
        // On success, the integer in the response becomes the code as text. On any other status,
        // the red rich-text error string is stored as the code.
        JoinCode = status == ResponseStatus.Success ? response.AsInt().ToString() : "<color=red>Server Error</color>";
        // The code, or the error string, is written into the room name locally. It is not saved
        // through SaveOptions here.
        _roomController.Options.Name = JoinCode;
        Logger.Log($"{_logStart} In OnGenerateJoinCodeCallback; Join code is: {JoinCode}");
    }

    /// <summary>
    /// Any client may call this. The reply goes only to the clientId argument, which need not be
    /// the sender.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void RequestJoinCodeServerRpc(ulong clientId)
    {
        ClientRpcParams param = new ClientRpcParams
        {
            Send = new ClientRpcSendParams
            {
                TargetClientIds = new ulong[] { clientId },
            }
        };

        // Nothing is sent when there are no clients to receive it.
        if (Utils.HasClients) SendJoinCodeClientRpc(JoinCode, param);
    }

    [ClientRpc]
    private void SendJoinCodeClientRpc(string joinCode, ClientRpcParams clientRpcParams = default)
    {
        // Runs on the targeted client. Going through the property raises JoinCodeChanged there if
        // the code is new.
        JoinCode = joinCode;
    }

    #endregion

    #region Set Values
    // Only the room's admin (or the server itself) changes the settings.
    private bool SentByAdmin(ServerRpcParams serverRpcParams)
    {
        // Netcode fills in the sender id. A server calling its own RPC reports ServerClientId.
        ulong senderId = serverRpcParams.Receive.SenderClientId;
        return senderId == NetworkManager.ServerClientId || senderId == _interactor.GameMode.RoomAdmin.AdminId;
    }

    /// <summary>
    /// Sends the current value back through the clamp. A higher player count can therefore raise
    /// MaxPlayers without any admin request.
    /// </summary>
    private void OnConnectedPlayersChanged(int players) {
        UpdateMaxPlayers(MaxPlayers.Value);
    }

    [ServerRpc(RequireOwnership = false)]
    public void UpdateWaitingTimeServerRpc(int value, ServerRpcParams serverRpcParams = default)
    {
        if (!SentByAdmin(serverRpcParams)) return;
        // Each setter updates the shared mode info as well as the variable, so code reading either
        // one sees the new value.
        _modeInfo.InRoomWaitingTime = value;
        WaitingTime.Value = value;
    }

    [ServerRpc(RequireOwnership = false)]
    public void UpdateMaxPlayersServerRpc(int value, ServerRpcParams serverRpcParams = default)
    {
        if (!SentByAdmin(serverRpcParams)) return;
        UpdateMaxPlayers(value);
    }

    /// <summary>
    /// Never lets the limit fall below the connected count rounded up to even, or below 2. With 3
    /// connected the count becomes 4, so a request for 2 becomes 4. With 0 connected the minimum is
    /// 2.
    /// </summary>
    private void UpdateMaxPlayers(int value)
    {
        int realMinPlayers = _interactor.ConnectedPlayers;
        if (realMinPlayers % 2 != 0) realMinPlayers++;

        int minPlayers = Mathf.Max(2, realMinPlayers);
        if (value < minPlayers) value = minPlayers;

        // If the clamped value is unchanged, the function returns here. This skips writing the
        // variable and saving room options again.
        if (MaxPlayers.Value == value) return;

        _modeInfo.RequiredPlayers = value;
        MaxPlayers.Value = value;
        // Only this path, after the clamp, pushes the new limit to the room's MaxConnections.
        UpdateRoomMaxPlayers(value);
    }

    [ServerRpc(RequireOwnership = false)]
    public void UpdateWarmupTimeServerRpc(int value, ServerRpcParams serverRpcParams = default)
    {
        if (!SentByAdmin(serverRpcParams)) return;
        _modeInfo.TimeForFirstPreparation = value;
        WarmupTime.Value = value;
    }

    [ServerRpc(RequireOwnership = false)]
    public void UpdateRoundTimeServerRpc(int value, ServerRpcParams serverRpcParams = default)
    {
        if (!SentByAdmin(serverRpcParams)) return;
        _modeInfo.TimeForRound = value;
        RoundTime.Value = value;
    }

    [ServerRpc(RequireOwnership = false)]
    public void UpdateBreakTimeServerRpc(int value, ServerRpcParams serverRpcParams = default)
    {
        if (!SentByAdmin(serverRpcParams)) return;
        _modeInfo.TimeForRoundEnd = value;
        BreakTime.Value = value;
    }

    [ServerRpc(RequireOwnership = false)]
    public void UpdatePointsToWinServerRpc(int value, ServerRpcParams serverRpcParams = default)
    {
        if (!SentByAdmin(serverRpcParams)) return;
        _modeInfo.PointsToWin = value;
        PointsToWin.Value = value;
    }

    [ServerRpc(RequireOwnership = false)]
    public void UpdateHitCountServerRpc(int value, ServerRpcParams serverRpcParams = default)
    {
        if (!SentByAdmin(serverRpcParams)) return;
        _modeInfo.HitCount = value;
        HitCount.Value = value;
    }

    [ServerRpc(RequireOwnership = false)]
    public void UpdateFriendlyFireServerRpc(bool value, ServerRpcParams serverRpcParams = default)
    {
        if (!SentByAdmin(serverRpcParams)) return;
        _modeInfo.FriendlyFire = value;
        FriendlyFire.Value = value;
    }

    [ServerRpc(RequireOwnership = false)]
    public void UpdateRampingEnabledServerRpc(bool value, ServerRpcParams serverRpcParams = default)
    {
        if (!SentByAdmin(serverRpcParams)) return;
        _modeInfo.RampingEnabled = value;
        RampingEnabled.Value = value;
    }

    [ServerRpc(RequireOwnership = false)]
    public void UpdateFireRateServerRpc(float value, ServerRpcParams serverRpcParams = default)
    {
        if (!SentByAdmin(serverRpcParams)) return;
        _modeInfo.FireRate = value;
        FireRate.Value = value;
    }

    [ServerRpc(RequireOwnership = false)]
    public void UpdateInfiniteAmmoServerRpc(bool value, ServerRpcParams serverRpcParams = default)
    {
        if (!SentByAdmin(serverRpcParams)) return;
        _modeInfo.InfiniteAmmo = value;
        InfiniteAmmo.Value = value;
    }

    [ServerRpc(RequireOwnership = false)]
    public void UpdateInfiniteStaminaServerRpc(bool value, ServerRpcParams serverRpcParams = default)
    {
        if (!SentByAdmin(serverRpcParams)) return;
        _modeInfo.InfiniteStamina = value;
        InfiniteStamina.Value = value;
    }

    [ServerRpc(RequireOwnership = false)]
    public void UpdateInfiniteHealthServerRpc(bool value, ServerRpcParams serverRpcParams = default)
    {
        if (!SentByAdmin(serverRpcParams)) return;
        _modeInfo.InfiniteHealth = value;
        InfiniteHealth.Value = value;
    }

    [ServerRpc(RequireOwnership = false)]
    public void UpdateEndlessRoundsServerRpc(bool value, ServerRpcParams serverRpcParams = default)
    {
        if (!SentByAdmin(serverRpcParams)) return;
        _modeInfo.EndlessRounds = value;
        EndlessRounds.Value = value;
    }

    /// <summary>
    /// MadePublic is set right after the save is requested, before RoomUpdateOptionsSuccessCallback
    /// reports the result.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void GoPublicServerRpc(ServerRpcParams serverRpcParams = default)
    {
        if (!SentByAdmin(serverRpcParams)) return;
        MakeRoomPublic();
        MadePublic.Value = true;
    }
    #endregion

    #region Room Options
    private void UpdateRoomMaxPlayers(int maxPlayers)
    {
        Logger.Log($"{_logStart} Updating room options; Max players before change: {_roomController.Options.MaxConnections}");

        RoomOptions options = _roomController.Options;
        // Only MaxConnections changes; the other fields of the current options are saved
        // unchanged.
        options.MaxConnections = maxPlayers;

        _roomController.SaveOptions(options, RoomUpdateOptionsSuccessCallback);
    }

    private void MakeRoomPublic()
    {
        Logger.Log($"{_logStart} Updating room options; Is public before change: {_roomController.Options.IsPublic}");

        RoomOptions options = _roomController.Options;

        options.IsPublic = true;
        // The public state is stored twice, in the IsPublic flag and as a custom option.
        options.CustomOptions.Set("mst.roomIsPublic", true);

        // The Has check means the marker is added at most once, even if the room is made public
        // again.
        if (!options.CustomOptions.Has("mst.roomWasPrivate"))
        {
            options.CustomOptions.Add("mst.roomWasPrivate");
        }

        _roomController.SaveOptions(options, RoomUpdateOptionsSuccessCallback);
    }

    /// <summary>
    /// Both saves report here. A failed save is only logged; the variables and mode info already
    /// changed stay as they are.
    /// </summary>
    private void RoomUpdateOptionsSuccessCallback(bool isSuccessful, string error)
    {
        if (!isSuccessful)
        {
            Logger.Log($"{_logStart} Error occured while updating room options. {error}");
            return;
        }

        Logger.Log($"{_logStart} Room {_roomController.Options.Name} with controller id {_roomController.RoomId}" +
            $" updated.");
        Logger.Log($"{_logStart} Max players: {_roomController.Options.MaxConnections}");
        Logger.Log($"{_logStart} Is public: {_roomController.Options.IsPublic}");
        // Prints whether the private-room marker is present.
        Logger.Log($"{_logStart} Was private: {_roomController.Options.CustomOptions.Has("mst.roomWasPrivate")}");
    }

    #endregion
}
