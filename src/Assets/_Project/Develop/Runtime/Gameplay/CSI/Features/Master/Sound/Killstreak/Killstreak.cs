/*
 * Keeps two kill-streak counters per player on the server and rewards matching streak entries on
 * clients. Kills by this player raise both counters. Dying resets both, while OnRoundEnd resets
 * only the per-round one. Each counter is looked up separately in the streak table, so one kill
 * can fire two entries. A match may send a streak sound to every client, and it sends the banner
 * and XP to this player's owner.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public class Killstreak : NetworkBehaviour
{
    [SerializeField]
    private PlayerData _data;

    private const string _logStart = "[Killstreak]";

    private int _localStreak;
    private int _globalStreak;

    private int _totalScore;

    private KillstreakAudio _audio;

    public UnityAction ScoreChanged;

    /// <summary>
    /// The setter raises ScoreChanged only when the value actually changes.
    /// </summary>
    public int TotalScore
    {
        get => _totalScore;
        private set
        {
            if (_totalScore == value)
                return;

            _totalScore = value;
            ScoreChanged?.Invoke();
        }
    }

    [ServerRpc]
    private void OnOtherPlayerKilledTestServerRpc()
    {
        // Passes a null victim into the same path a real kill takes.
        OnOtherPlayerKilledServer(null);
    }

    [ServerRpc]
    private void OnResetTestServerRpc()
    {
        _localStreak = 0;
        _globalStreak = 0;
    }

    public void Start()
    {
        // Counting happens only on the server, so only the server subscribes.
        if (Utils.IsNotServer) return;

        _data.NetworkPlayer.Killed += OnPlayerDiedServer;
        _data.NetworkPlayer.KilledSomebody += OnOtherPlayerKilledServer;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();

        if (Utils.IsNotServer) return;

        _data.NetworkPlayer.Killed -= OnPlayerDiedServer;
        _data.NetworkPlayer.KilledSomebody -= OnOtherPlayerKilledServer;
    }

    private void OnPlayerDiedServer(NetworkPlayer player)
    {
        _localStreak = 0;
        _globalStreak = 0;
    }

    public void OnRoundEnd()
    {
        if (Utils.IsNotServer) return;
        _localStreak = 0;
    }

    private void OnOtherPlayerKilledServer(NetworkPlayer player)
    {
        _localStreak++;
        _globalStreak++;

        // The per-round counter is matched against non-global entries and the other counter
        // against global ones; with a local entry 3 and a global entry 5, the third kill fires one
        // and the fifth fires the other. Lookups clamp at MaxStreak, so past it the top entry
        // fires on every kill.
        if (_data.KillstreakInfo.TryGetStreak(_localStreak, false, out var streakInfo))
            HandleStreak(streakInfo);

        if (_data.KillstreakInfo.TryGetStreak(_globalStreak, true, out streakInfo))
            HandleStreak(streakInfo);
    }

    private void HandleStreak(KillstreakInfo.Info streakInfo)
    {
        // The sound goes to every client only when the entry asks for it, clients are connected,
        // and the game mode uses death particles.
        if (streakInfo.GlobalSound && Utils.HasClients && _data.NetworkPlayer.CSI != null)
            if (_data.NetworkPlayer.CSI.GameMode.ModeInfo.UseDeathParticles)
                GlobalStreakSoundClientRpc(streakInfo.Streak);

        // Only for killer
        var rpcParams = new ClientRpcParams()
        {
            Send = new ClientRpcSendParams()
            {
                TargetClientIds = _data.NetworkPlayer.RpcOwnerClientId,
            }
        };
        // Sent whatever GlobalSound says, addressed to this player's owner client.
        ShowStreakClientRpc(streakInfo.Streak, rpcParams);
    }

    [ClientRpc]
    private void ShowStreakClientRpc(int streak, ClientRpcParams rpcParams = default)
    {
        // Only the local or offline player's copy updates score and view.
        if (_data.NetworkPlayer.IsLocalOrOffline == false) return;

        // XP is added before the particles check, so the score grows even when the banner is
        // suppressed.
        TotalScore += _data.KillstreakInfo.GetXPForStreak(streak);

        if (ClientMasterInteractor.Instance.ModeInfo.UseDeathParticles == false) return;

        _data.KillstreakView.ShowStreak(streak);
    }

    [ClientRpc]
    private void GlobalStreakSoundClientRpc(int streak)
    {
        // The owning player skips this sound.
        if (_data.NetworkPlayer.IsLocalPlayer) return;

        Logger.Log($"{_logStart} [Player {_data.Player.OwnerClientId}] [{nameof(GlobalStreakSoundClientRpc)}]");
        // The audio component is looked up in the registry and cached once found.
        if (_audio == null)
            if (ObjectsRegistry.TryGetObjectOfType(typeof(KillstreakAudio), out var instance))
                _audio = (KillstreakAudio)instance;

        if (_audio != null)
            _audio.Play(streak);
    }
}
