/*
 * Decides on the server what happens when a game mode ends: either everyone gets a quit event, or
 * the mode reloads in place for the same players. Finish marks the server as in transition, picks
 * one of the two actions and runs it after a delay. ReloadGameMode counts the reload and starts
 * ReloadRoutine. That routine loads the reload scene, restarts the players, waits for them or
 * kicks the slow ones, despawns the old mode, restarts the server and reopens the room.
 * ReloadStarted and ReloadFinished mark the start and end of that routine.
 */
using System.Collections;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

using MasterServerToolkit.MasterServer;

using NaughtyAttributes;

public class ModeFinisher : MonoBehaviour
{
    [SerializeField] Game _game;
    [SerializeField] float _exitDelay = 0f;
    [SerializeField] float _reloadDelay;
    [SerializeField] int _reloadsAmountLimit = 0;
    [Scene]
    [SerializeField] string _reloadScene;
    [SerializeField] float _playersLoadingTimeout;
    [SerializeField] GameVersionValidator _versionValidator;

    public event UnityAction ReloadStarted;
    public event UnityAction ReloadFinished;

    private const string _logStart = "[ModeFinisher]";
    private bool _reloading;
    private int _reloads;

    public void Finish()
    {
        Logger.Log($"{_logStart} In Finish");
        _game.DedicatedServer.UpdateInTransitionState(true, true);

        System.Action targetAction = Exit;
        float delay = _exitDelay;
        int reloadLimit = _reloadsAmountLimit;

        // A RoomReloadsLimit argument other than -1 replaces the serialized limit.
        if (Mst.Args.RoomReloadsLimit != -1)
        {
            reloadLimit = Mst.Args.RoomReloadsLimit;
        }

        // belowLimit is fixed at this point, but the player count and the version check inside
        // CanReload are read again when the delay ends. Example: a limit of 3 after 3 reloads
        // gives false, so the mode exits unless the room is persistent.
        bool belowLimit = _reloads < reloadLimit;
        bool CanReload() => PlayersRegistry.Count > 1
                            && _versionValidator.UpToDate
                            && belowLimit;

        if (Mst.Args.RoomPersistent || CanReload())
        {
            targetAction = ReloadGameMode;
            delay = _reloadDelay;
        }
        
        Utils.WaitAndPerform(delay, () =>
        {
            // If players left or the version went stale during the delay, a planned reload becomes
            // an exit. Persistent rooms still reload.
            if (targetAction == ReloadGameMode
                && !Mst.Args.RoomPersistent
                && !CanReload())
            {
                    targetAction = Exit;
            }
            targetAction.Invoke();
        });
    }

    private void Exit()
    {
        Logger.Log($"{_logStart} Sending Quit Event");
        _game.GameMode.ClientServerInteractor.SendQuitEvent();
    }

    private void ReloadGameMode()
    {
        // Ignores the request while a reload is running, so the counter is not raised twice for
        // one reload.
        if (_reloading)
            return;

        _reloads++;
        Logger.Log($"{_logStart} Reloads amount changed to: {_reloads}");
        StartCoroutine(ReloadRoutine());
    }

    private IEnumerator ReloadRoutine()
    {
        Logger.Log($"======================= {_logStart} RELOAD STARTED!");
        _reloading = true;
        ReloadStarted?.Invoke();

        Logger.Log($"{_logStart} Destroying non-player network objects");
        NetworkSceneLoader.Instance.LoadLevel(_reloadScene, LoadSceneMode.Additive, false, false, 0);
        yield return StartCoroutine(Utils.WaitUntilSceneIsActiveRoutine(_reloadScene));

        Logger.Log($"{_logStart} Moving all players to CommonRoom");
        _game.GameMode.ClientServerInteractor.NetworkRestart();

        float waitingTime = _playersLoadingTimeout;
        float deltaTime = 0.25f;
        bool allLoaded = false;

        //wait for all players to load current scene
        while (!allLoaded)
        {
            allLoaded = true;
            for (int i = 0; i < PlayersRegistry.Players.Count; i++)
            {
                Player player = (Player)PlayersRegistry.Players[i];
                if(player != null)
                {
                    if (!player.Network.RestartLevelLoaded)
                    {
                        // Polls every 0.25 s. Once the timeout is used up, each player still
                        // loading is kicked and skipped, so the loop no longer waits on them. With
                        // a 10 s timeout this happens after 40 polls.
                        if(waitingTime <= 0)
                        {
                            player.Network.Kick(KickSource.LoadingTimeout);
                            continue;
                        }

                        allLoaded = false;
                        break;
                    }
                }
            }
            if(!allLoaded)
            {
                yield return Utils.WaitForSeconds(deltaTime);
                waitingTime -= deltaTime;
            }
        }

        Logger.Log($"{_logStart} Destroying old GameMode");
        _game.GameMode.Despawn();
        yield return Utils.WaitForSeconds(0.5f);

        Logger.Log($"{_logStart} Loading CommonRoom & Spawning new GameMode");
        _game.DedicatedServer.Restart();
        yield return Utils.WaitForSeconds(6);

        Logger.Log($"{_logStart} Opening Room");
        _game.DedicatedServer.OpenRoom(false);
        _game.DedicatedServer.UpdateInTransitionState(false, true);
        _reloading = false;
        Logger.Log($"======================= {_logStart} RELOAD FINISHED!");
        ReloadFinished?.Invoke();
    }
}
