/*
 * Runs the pre-game waiting room. On entry it creates the teams, loads the configured waiting time
 * and subscribes to max-wait changes, connected-player counts and party join requests. The
 * countdown ticks only while more than one player is connected, and it closes the room once a
 * fifth of the time is left. At zero it leaves for the first possible next state, provided at
 * least two players are connected. Leaving closes the room, unsubscribes, clears ready icons a
 * frame later and waits for the join queue to empty.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/WaitingForPlayers", order = 51)]
public class WaitingForPlayers : State
{
    public UnityAction<float> WaitingTimeChanged;

    protected float TimerTime;
    protected bool TimerTicks;

    private const string _logStart = "[WaitingForPlayers]";
    private float _waitingTime;
    private float _closeAtTime;
    private DedicatedServer _server;

    /// <summary>
    /// The setter raises WaitingTimeChanged only on a real change. The value -1 marks the timer as
    /// stopped.
    /// </summary>
    public float WaitingTime
    {
        get => _waitingTime;
        set
        {
            if (_waitingTime == value) return;
            _waitingTime = value;
            WaitingTimeChanged?.Invoke(_waitingTime);
        }
    }

    public override void OnEnteredStarted()
    {
        GameMode.TeamDistributor.CreateTeams();
        TimerTime = GameMode.ModeInfo.InRoomWaitingTime;
        _waitingTime = TimerTime;

        // The room-closing threshold is a fifth of the starting time: 60 seconds gives 12.
        _closeAtTime = TimerTime * 0.2f;
        GameMode.ModeInfo.WaitingTimeChanged += OnMaxWaitingTimeChanged;

        GameMode.ConnectedPlayersChanged += OnPlayersCountChanged;

        _server = GameMode.Server;
        _server.PartyJoinRequested += OnPartyJoinRequested;

        // Called with the current count right away, so the timer starts at once if two or more
        // players are already connected.
        OnPlayersCountChanged(GameMode.ConnectedPlayers);
    }

    private void OnPartyJoinRequested()
    {
        // A party join adds the party connection time only while the countdown runs. For example,
        // 20 seconds left plus 15 gives 35.
        if (TimerTicks)
            WaitingTime += GameMode.PartySettings.GameConnectionTime;
    }

    private void OnMaxWaitingTimeChanged(float value)
    {
        TimerTime = value;
        WaitingTime = TimerTime;
    }

    /// <summary>
    /// Start or stop the waiting timer depending on the players count
    /// </summary>
    protected virtual void OnPlayersCountChanged(int count)
    {
        Logger.Log($"{_logStart} Players count in Common Room changed to {count}; _timerTime: {TimerTime}");

        bool wasTicking = TimerTicks;
        // Going from one player to two resets the countdown to the full time. Dropping below two
        // sets it to -1, so any restart begins from full time.
        TimerTicks = count > 1;

        // Start ticking
        if (!wasTicking && TimerTicks)
        {
            WaitingTime = TimerTime;
        }
        // Reset ticking trigger and timers
        else if (wasTicking && !TimerTicks)
        {
            WaitingTime = -1;
        }
    }

    protected override void Update()
    {
        if (!TimerTicks) return;

        if (WaitingTime <= 0)
        {
            ResetTimers();

            // Stop the ticking in case there is only 1 player - host in the Common room for example
            if (GameMode.ConnectedPlayers < 2) return;

            OnExited(this, PossibleNextStates[0]);
        }
        else
        {
            // The room closes when the remaining time first falls to the threshold; RoomClosed
            // keeps it from closing twice.
            if (!_server.RoomClosed && WaitingTime <= _closeAtTime)
                CloseRoom();

            WaitingTime -= Time.deltaTime;
        }
    }

    public void FinishState()
    {
        ResetTimers();
        OnExited(this, PossibleNextStates[0]);
    }

    private void ResetTimers()
    {
        WaitingTime = -1;
        TimerTicks = false;
    }

    private void DisableReadyToPlayIcons()
    {
        for (int i = 0; i < PlayersRegistry.Players.Count; i++)
        {
            ((Player)PlayersRegistry.Players[i]).Network.UpdateReadyToPlay(false);
        }
    }

    private void CloseRoom()
    {
        if (_server.RoomClosed)
            return;

        _server.UpdateInTransitionState(true, false);
        _server.CloseRoom(true);
    }

    protected override void OnExited(State curState, State nextState)
    {
        // An exit on an inactive state returns at once and leaves subscriptions and timers
        // untouched.
        if (!Active) return;

        CloseRoom();

        GameMode.ModeInfo.WaitingTimeChanged -= OnMaxWaitingTimeChanged;
        GameMode.ConnectedPlayersChanged -= OnPlayersCountChanged;
        _server.PartyJoinRequested -= OnPartyJoinRequested;

        Utils.W1(() => { DisableReadyToPlayIcons(); });
        ResetTimers();

        // The base exit, which clears Active and makes the transition, is deferred until the
        // server reports no queued joins.
        Utils.WaitUntil(
            () => { return _server.JoinQueueCount == 0; },
            () => { base.OnExited(curState, nextState); }
        );
    }
}
