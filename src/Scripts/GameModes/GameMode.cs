/*
 * Runs a server-side match as a sequence of State objects taken from the configured GameModeInfo,
 * and relays events from states, teams and client connections through its own public events. Init
 * stores the server, room controller and party settings, then starts InitRoutine. After staggered
 * delays, InitRoutine initializes the states, the team distributor and a spawned client-server
 * interactor, then enters the first configured state. FixedUpdate ticks the current state, and
 * MakeTransitionTo switches states while tracking game start, finished rounds and game end, and
 * ends the game early when a team becomes empty. OnDestroy removes the subscriptions made during
 * initialization.
 */
using System.Collections;
using MasterServerToolkit.MasterServer;
using NaughtyAttributes;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public abstract class GameMode : MonoBehaviour
{
    /// <summary>
    /// Backed by ushort, and each member's numeric value follows its position, so inserting or
    /// reordering members shifts the values of those after it.
    /// </summary>
    public enum Modes : ushort
    {
        CTF,
        MIVOBEX,
        KOTH,
        ELM,
        OneVOne,
        MIVOBEXPro,
        MIVOBEXRanked,
        XBall,
        XBallRanked,
        KillConfirmed,
        ESPN
    }
    
    /// <summary>
    /// Raised with the previous and next state after ModeStateChanged runs and before the new
    /// state's OnEntered.
    /// </summary>
    public event UnityAction<State, State> StateChanged;
    public event UnityAction TeamsCreated;
    public event UnityAction TeamsInited;
    /// <summary>
    /// Raised only from CalculateGameWinner, when an EndOfGame state is entered.
    /// </summary>
    public event UnityAction<TeamName> GameWinnerSet;
    public event UnityAction<int> ConnectedPlayersChanged;
    public event UnityAction<float> CommonRoomWaitingTimeChanged;
    public event UnityAction<int> RoundChanged;
    public event UnityAction GameStarted;
    public event UnityAction AllPlayersModeLevelLoaded;

    [SerializeField] private ClientServerInteractor _clientServerInteractorTemplate;
    [SerializeField, Expandable] private GameModeInfo _modeInfo;
    
    protected const string LogStart = "[GameMode]";

    /// <summary>
    /// A single instance created at the end of InitRoutine and overwritten for each player in
    /// UpdatePlayerModeInfo; it is null until then.
    /// </summary>
    protected PlayerGameModeInfo PlayerModeInfo;

    /// <summary>
    /// Incremented each time a Preparation state reports players teleported, so 0 means no
    /// preparation has completed yet.
    /// </summary>
    private int _round;
    /// <summary>
    /// Counted in MakeTransitionTo each time an EndOfRound state is entered.
    /// </summary>
    private int _finishedRounds;
    private bool _gameStarted;
    private bool _gameEnded;
    private int _connectedPlayers;
    private int _connectedClients;
    private DedicatedServer _server;
    private ClientServerInteractor _clientServerInteractor;
    private TeamDistributor _teamDistributor;
    private RoomController _roomController;
    private Team _teamA;
    private Team _teamB;
    private PartySettings _partySettings;
    private CustomLayoutServer _customLayout;
    private RoomAdmin _roomAdmin;

    public State State { get; private set; }
    public GameModeInfo ModeInfo => _modeInfo;
    public Modes ModeName => _modeInfo.Mode;

    public int Round
    {
        get => _round;
        set
        {
            // Raises RoundChanged only when the value actually changes.
            if (_round == value)
                return;
            _round = value;
            RoundChanged?.Invoke(_round);
        }
    }

    public int FinishedRounds => _finishedRounds;

    public int PointsToWin => _modeInfo.PointsToWin;
    public int PointsAdvantageToWin => _modeInfo.AdvantageToWin;
    public bool GameEnded => _gameEnded;
    /// <summary>
    /// True from entering FirstPreparation until entering EndOfGame.
    /// </summary>
    public bool GameInProgress => _gameStarted && !_gameEnded;
    
    public int ConnectedPlayers
    {
        get => _connectedPlayers;
        set
        {
            if (_connectedPlayers == value)
                return;
            _connectedPlayers = value;
            ConnectedPlayersChanged?.Invoke(_connectedPlayers);
        }
    }

    public Team TeamA => _teamA;
    public Team TeamB => _teamB;
    public ClientServerInteractor ClientServerInteractor => _clientServerInteractor;
    public TeamDistributor TeamDistributor => _teamDistributor;
    public RoomController RoomController => _roomController;
    public RoomOptions RoomOptions => _roomController.Options;
    public DedicatedServer Server => _server;
    public PartySettings PartySettings => _partySettings;
    public CustomLayoutServer CustomLayout => _customLayout;
    public RoomAdmin RoomAdmin => _roomAdmin;

    /// <summary>
    /// Teams, distributor, interactor and PlayerModeInfo stay null until InitRoutine finishes about
    /// one second later, so members that dereference them must not run before that.
    /// </summary>
    public virtual void Init(DedicatedServer server, RoomController controller, PartySettings partySettings)
    {
        _server = server;
        _roomController = controller;
        _partySettings = partySettings;
        NetworkManager.Singleton.OnTransportFailure += OnTransportFailure;
        StartCoroutine(InitRoutine());
    }

    /// <summary>
    /// The null checks cover destruction before InitRoutine has created those objects; both teams
    /// are disposed here.
    /// </summary>
    protected virtual void OnDestroy()
    {
        ClearStatesEvents();
        
        if (_teamDistributor != null)
        {
            _teamDistributor.TeamsCreated -= AllTeamsCreated;
            _teamDistributor.TeamsInited -= AllTeamsInited;
        }
        
        if (_teamA != null)
        {
            _teamA.TeamPlayersChanged -= OnTeamPlayersChanged;
            _teamA.TeamPlayerAdded -= OnTeamPlayerAdded;
            _teamA.Dispose();
        }
        
        if (_teamB != null)
        {
            _teamB.TeamPlayersChanged -= OnTeamPlayersChanged;
            _teamB.TeamPlayerAdded -= OnTeamPlayerAdded;
            _teamB.Dispose();
        }
        
        if (_clientServerInteractor != null)
        {
            _clientServerInteractor.ClientConnected -= OnClientConnected;
            _clientServerInteractor.ClientDisconnected -= OnClientDisconnected;
        }
        
        if (NetworkManager.Singleton != null)
        {
            NetworkManager.Singleton.OnTransportFailure -= OnTransportFailure;
        }
    }

    /// <summary>
    /// Waits 0.25 + 0.25 + 0.5 seconds in total. Handlers are attached before the server gets the
    /// interactor's connection events, and the first state is entered only after the interactor is
    /// spawned.
    /// </summary>
    private IEnumerator InitRoutine()
    {
        yield return Utils.WaitForSeconds(0.25f);

        InitStates();
        
        yield return Utils.WaitForSeconds(0.25f);

        _teamDistributor = GetComponent<TeamDistributor>();
        _teamDistributor.Init(this);
        _teamDistributor.TeamsCreated += AllTeamsCreated;
        _teamDistributor.TeamsInited += AllTeamsInited;

        _customLayout = _server.GetComponent<CustomLayoutServer>();
        _roomAdmin = _server.GetComponent<RoomAdmin>();

        _clientServerInteractor = Instantiate(_clientServerInteractorTemplate, Vector3.zero, Quaternion.identity);
        _clientServerInteractor.Init(this);
        _clientServerInteractor.ClientConnected += OnClientConnected;
        _clientServerInteractor.ClientDisconnected += OnClientDisconnected;

        _server.InitConnectionEvents(_clientServerInteractor);

        yield return Utils.WaitForSeconds(0.5f);

        // Spawns the interactor on the network before any state runs.
        _clientServerInteractor.GetComponent<NetworkObject>().Spawn();

        // Enters the first state directly rather than through MakeTransitionTo, so StateChanged
        // and ModeStateChanged are not raised for it. States must contain at least one entry.
        State = _modeInfo.States[0];
        State.OnEntered();

        PlayerModeInfo = new PlayerGameModeInfo(false);
    }

    private void InitStates()
    {
        foreach (State state in _modeInfo.States)
        {
            state.Init(this);
            SubscribeForStateEvents(state);
        }
    }

    /// <summary>
    /// Only these three state types have events relayed; any other state type matches no case.
    /// </summary>
    private void SubscribeForStateEvents(State state)
    {
        switch (state)
        {
            case WaitingForPlayers playersWaiting:
                playersWaiting.WaitingTimeChanged += OnCommonRoomWaitingTimeChanged;
                break;
            
            case ModeLevelLoaded modeLevelLoaded:
                modeLevelLoaded.AllLoaded += OnAllPlayersModeLoaded;
                break;
            
            case Preparation preparation:
                preparation.PlayersTeleported += OnPreparationPlayersTeleported;
                break;
        }
    }
    
    private void ClearStatesEvents()
    {
        foreach (State state in _modeInfo.States)
        {
            UnsubscribeFromStateEvents(state);
        }
    }

    /// <summary>
    /// Must mirror SubscribeForStateEvents so that every handler added there is removed here.
    /// </summary>
    private void UnsubscribeFromStateEvents(State state)
    {
        switch (state)
        {
            case WaitingForPlayers playersWaiting:
                playersWaiting.WaitingTimeChanged -= OnCommonRoomWaitingTimeChanged;
                break;
            
            case ModeLevelLoaded modeLevelLoaded:
                modeLevelLoaded.AllLoaded -= OnAllPlayersModeLoaded;
                break;
            
            case Preparation preparation:
                preparation.PlayersTeleported -= OnPreparationPlayersTeleported;
                break;
        }
    }

    private void OnCommonRoomWaitingTimeChanged(float time)
    {
        CommonRoomWaitingTimeChanged?.Invoke(time);
    }

    private void OnAllPlayersModeLoaded()
    {
        AllPlayersModeLevelLoaded?.Invoke();
    }

    private void OnPreparationPlayersTeleported()
    {
        Round++;
    }

    /// <summary>
    /// The totals come from the interactor rather than being counted here. ConnectedPlayers raises
    /// its event only on change, but SyncConnectedPlayers runs on every connect.
    /// </summary>
    protected virtual void OnClientConnected(ulong id, PlayerPrefabType playerType, int totalClients, int totalPlayers)
    {
        Logger.Log($"{LogStart} Client {id} connected; Prefab type: {playerType}");

        _connectedClients = totalClients;
        ConnectedPlayers = totalPlayers;
        
        _clientServerInteractor.SyncConnectedPlayers(ConnectedPlayers);

        Logger.Log($"{LogStart} Clients amount {_connectedClients}");
        Logger.Log($"{LogStart} Clients in NetworkManager list: {Utils.NetworkClientsCount}");
        Logger.Log($"{LogStart} Players amount {ConnectedPlayers}");
    }

    protected virtual void OnClientDisconnected(ulong id, PlayerPrefabType playerType, int totalClients, int totalPlayers)
    {
        Logger.Log($"{LogStart} Client {id} disconnected; Prefab type: {playerType}");

        _connectedClients = totalClients;
        ConnectedPlayers = totalPlayers;
        
        _clientServerInteractor.SyncConnectedPlayers(ConnectedPlayers);

        Logger.Log($"{LogStart} Clients amount {_connectedClients}");
        Logger.Log($"{LogStart} Clients in NetworkManager list: {Utils.NetworkClientsCount}");
        Logger.Log($"{LogStart} Players amount {ConnectedPlayers}");
        
        Logger.Log("[GameMode] Disconnect Reason: " + NetworkManager.Singleton.DisconnectReason);
    }
    
    private void OnTransportFailure() => Logger.Log("[GameMode] --- In OnTransportFailure");

    protected virtual void Update() { }

    /// <summary>
    /// States advance on the physics timestep rather than per frame.
    /// </summary>
    private void FixedUpdate()
    {
        if (State != null)
            State.UpdateState();
    }

    /// <summary>
    /// Ignored once the game has ended or when nextState is already current; entering EndOfGame
    /// sets _gameEnded, so every later call returns immediately.
    /// </summary>
    public virtual void MakeTransitionTo(State curState, State nextState)
    {
        if (_gameEnded)
            return;
        if (State == nextState)
            return;

        State = nextState;

        if (State is FirstPreparation)
        {
            _gameStarted = true;
            GameStarted?.Invoke();
        }
        else if (State is EndOfRound)
            _finishedRounds++;
        else if (State is EndOfGame)
        {
            _gameEnded = true;
            CalculateGameWinner();
        }

        // EndGameIfTeamEmpty may run a nested transition to EndOfGame, which does its own logging,
        // events and OnEntered. For example, entering FirstPreparation with team B empty starts
        // the game, jumps to EndOfGame, and this call then returns without announcing
        // FirstPreparation.
        if (GameInProgress)
        {
            EndGameIfTeamEmpty();
            if (State != nextState)
                return;
        }

        Logger.Log("==============================================================================================");
        Logger.Log($"{LogStart} Mode state changed from [{curState.GetType()}] to [{nextState.GetType()}]");
        Logger.Log("==============================================================================================");

        ModeStateChanged(curState, nextState);

        StateChanged?.Invoke(curState, nextState);

        State.OnEntered();
    }

    /// <summary>
    /// The base version pushes mode info to every registered player on entering ModeLevelLoaded, so
    /// overrides should call it to keep that behaviour.
    /// </summary>
    protected virtual void ModeStateChanged(State from, State to)
    {
        if (to is ModeLevelLoaded)
            OnModeLevelLoaded();
    }

    /// <summary>
    /// Team A maps to Red, and because the comparison is strict, ties go to Blue: 3 versus 3 makes
    /// Blue the winner.
    /// </summary>
    private void CalculateGameWinner()
    {
        if (_teamA == null || _teamB == null)
            return;
        
        var winner = _teamA.WinningPoints > _teamB.WinningPoints ? TeamName.Red : TeamName.Blue;
        GameWinnerSet?.Invoke(winner);
    }
    
    /// <summary>
    /// Team references come from TeamsRegistry. TeamsCreated fires before team handlers are
    /// attached.
    /// </summary>
    private void AllTeamsCreated()
    {
        _teamA = TeamsRegistry.TeamA;
        _teamB = TeamsRegistry.TeamB;
        
        TeamsCreated?.Invoke();
        
        SubscribeForTeamEvents();
    }
    
    private void AllTeamsInited()
    {
        TeamsInited?.Invoke();
    }

    protected virtual void SubscribeForTeamEvents()
    {
        _teamA.TeamPlayerAdded += OnTeamPlayerAdded;
        _teamB.TeamPlayerAdded += OnTeamPlayerAdded;
        
        _teamA.TeamPlayersChanged += OnTeamPlayersChanged;
        _teamB.TeamPlayersChanged += OnTeamPlayersChanged;
    }

    private void OnTeamPlayerAdded(Team team, Player player)
    {
        UpdatePlayerModeInfo(player);
    }

    /// <summary>
    /// Null registry entries are skipped.
    /// </summary>
    private void OnModeLevelLoaded()
    {
        for (int i = 0; i < PlayersRegistry.Count; i++)
        {
            Player player = (Player)PlayersRegistry.Players[i];
            if (player != null)
            {
                UpdatePlayerModeInfo(player);
            }
        }
    }

    /// <summary>
    /// Copies the mode's settings into the shared PlayerModeInfo and sends it to the player, so
    /// this needs InitRoutine to have finished.
    /// </summary>
    protected virtual void UpdatePlayerModeInfo(Player player)
    {
        Logger.Log($"{LogStart} Updating Player {player.Network.OwnerClientId} mode info");

        PlayerModeInfo.RampingEnabled = _modeInfo.RampingEnabled;
        
        PlayerModeInfo.FireRate = _modeInfo.FireRate;
        PlayerModeInfo.InfiniteAmmo = _modeInfo.InfiniteAmmo;
        PlayerModeInfo.InfiniteStamina = _modeInfo.InfiniteStamina;
        
        player.Network.UpdatePlayerModeInfo(PlayerModeInfo);
    }

    /// <summary>
    /// In ranked modes, team spots are updated on every change, even outside a running game.
    /// </summary>
    private void OnTeamPlayersChanged(TeamName team, int playersLeft)
    {
        if (_modeInfo.Ranked)
        {
            _server.UpdateTeamsSpots(_teamA, _teamB);
        }
        
        if (!GameInProgress)
        {
            return;
        }
        
        EndGameIfTeamEmpty();
    }
    
    /// <summary>
    /// If both teams are empty, team A is logged as empty and team B wins with PointsToWin.
    /// </summary>
    protected void EndGameIfTeamEmpty()
    {
        if (_teamA.IsNotEmpty && _teamB.IsNotEmpty)
        {
            return;
        }
        
        var emptyTeam = _teamA.IsNotEmpty ? _teamB : _teamA;
        
        Logger.Log("[GameMode] Player disconnected and now team " + emptyTeam.StartArea.ColorName + " is empty!");

        var winner = _teamA.IsNotEmpty ? _teamA : _teamB;
        winner.WinGame(PointsToWin);
        
        EndGame();
    }

    /// <summary>
    /// Transitions to the first EndOfGame state in the list; any later ones are ignored because
    /// _gameEnded is already set.
    /// </summary>
    protected void EndGame()
    {
        foreach (State state in _modeInfo.States)
        {
            if (state is EndOfGame)
                MakeTransitionTo(State, state);
        }
    }

    /// <summary>
    /// The team whose last death came later wins the round, and equal times go to team B.
    /// </summary>
    public virtual void ApplyDraw()
    {
        if (_teamA.LastDeathTime().Time > _teamB.LastDeathTime().Time)
            _teamA.WinRound();
        else
            _teamB.WinRound();
    }

    public bool FirstRound()
    {
        return Round == 0;
    }

    /// <summary>
    /// Needs one team to reach PointsToWin and the scores to differ: with PointsToWin 5, scores of
    /// 5 and 5 give false, while 6 and 5 give true.
    /// </summary>
    public virtual bool LastRound()
    {
        var canFinish = _teamA.WinningPoints >= PointsToWin || _teamB.WinningPoints >= PointsToWin;
        var advantage = Mathf.Abs(_teamA.WinningPoints - _teamB.WinningPoints);

        return canFinish && advantage > 0;
    }

    public void Despawn()
    {
        Destroy(gameObject);
    }

    /// <summary>
    /// Picks team A if player1 is in it and team B otherwise, including when player1 is in neither
    /// team, then checks player2 against that team.
    /// </summary>
    public bool SameTeam(ulong player1, ulong player2)
    {
        return (TeamA.ContainsWithId(player1) ? TeamA : TeamB).ContainsWithId(player2);
    }
}
