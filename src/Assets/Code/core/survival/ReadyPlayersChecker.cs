/*
 * Runs on the server and listens to both team counters. Once every connected player, with at least
 * two in total, is ready while the mode is still waiting for players, it marks the server as in
 * transition and closes the room. Five seconds later it counts again and finishes the waiting
 * state only if all connected players are still ready.
 */
using UnityEngine;

public class ReadyPlayersChecker : MonoBehaviour
{
    [SerializeField] private ReadyPlayersCounter _teamACounter;
    [SerializeField] private ReadyPlayersCounter _teamBCounter;
    private Game _game;

    private void Awake()
    {
        if (Utils.IsNotServer)
        {
            return;
        }

        _teamACounter.ReadyPlayersCountChanged += OnReadyPlayersCountChanged;
        _teamBCounter.ReadyPlayersCountChanged += OnReadyPlayersCountChanged;

        // The handler below relies on this lookup having found a Game.
        if (ObjectsRegistry.TryGetObjectOfType(typeof(Game), out MonoBehaviour registryObject))
        {
            _game = (Game)registryObject;
        }
    }
          
    private void OnDestroy()
    {
        if (Utils.IsNotServer)
        {
            return;
        }
        _teamACounter.ReadyPlayersCountChanged -= OnReadyPlayersCountChanged;
        _teamBCounter.ReadyPlayersCountChanged -= OnReadyPlayersCountChanged;
    }

    private void OnReadyPlayersCountChanged()
    {
        int readyPlayers = _teamACounter.Count + _teamBCounter.Count;        
        // Counts below two never start anything, so a lone player can't start a match.
        if (readyPlayers < 2)
        {
            return;
        }

        if (readyPlayers == _game.GameMode.ConnectedPlayers &&
            _game.GameMode.State is WaitingForPlayers waitingState)
        {
            _game.DedicatedServer.UpdateInTransitionState(true, false);
            _game.DedicatedServer.CloseRoom(true);

            // The delayed check covers players leaving or joining during the wait. If the counts
            // no longer match, the state is not finished here and nothing in this code reopens the
            // room.
            Utils.WaitAndPerform(5f, () =>
            {
                int curStateReadyPlayers = _teamACounter.Count + _teamBCounter.Count;
                if (curStateReadyPlayers < 2)
                {
                    return;
                }

                if (curStateReadyPlayers == _game.GameMode.ConnectedPlayers)
                {
                    waitingState.FinishState();
                }                
            });            
        }        
    }
}
