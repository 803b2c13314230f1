/*
 * Ends the ranked game on a countdown clock instead of a round count. The clock is set when the
 * first preparation starts, runs only during rounds and pauses at round end. Each frame the
 * running clock drops by the frame time, is clamped at zero and is reported through TimeChanged.
 * At zero it stops and ends the game, and LastRound then reports true, so no rest teleport
 * follows.
 */
using UnityEngine;

public class GameModeXBall : GameModeRanked
{
    /// <summary>
    /// Game length in minutes as set in the inspector; Init turns it into seconds in place.
    /// </summary>
    [SerializeField, Tooltip("Minutes")] private float _timer = 7;

    private float _curTime;
    private bool _timerActive;
    
    public event UnityEngine.Events.UnityAction<float> TimeChanged;

    public override void Init(DedicatedServer server, MasterServerToolkit.MasterServer.RoomController controller, PartySettings partySettings)
    {
        // Example: the default 7 becomes 420 seconds.
        _timer *= 60; //convert to seconds
        base.Init(server, controller, partySettings);
    }

    private void StartTimer()
    {
        _timerActive = true;
    }

    private void StopTimer()
    {
        _timerActive = false;
    }

    protected override void ModeStateChanged(State from, State to)
    {
        if (to is FirstPreparation) UpdateTime(_timer);
        else if (to is InRound) StartTimer();
        else if (to is EndOfRound) StopTimer();
        else if (to is EndOfGame) StopTimer();
        
        base.ModeStateChanged(from, to);
    }
    
    public override bool LastRound()
    {
        // True once the clock reaches zero, so a round ending after expiry counts as the last.
        return _curTime <= 0;
    }

    protected override void Update()
    {
        if (_timerActive) UpdateTime(_curTime - Time.deltaTime);
        base.Update();
    }
    
    private void UpdateTime(float value)
    {
        // An unchanged value raises no event.
        if (_curTime == value) return;

        // A frame that overshoots, for example 0.01 left minus 0.016, is clamped to 0, so
        // listeners never see negative time.
        if (value < 0) value = 0;
        _curTime = value;
        
        TimeChanged?.Invoke(_curTime);

        if (_curTime <= 0) OnTimerExpired();
    }
    
    private void OnTimerExpired()
    {
        _timerActive = false;
        EndGame();
    }

    public override void ApplyDraw()
    {
        //Not allowed
        Logger.Log($"[{nameof(GameModeXBall)}] [{nameof(ApplyDraw)}]");
    }
}
