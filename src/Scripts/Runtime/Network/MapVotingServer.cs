/*
 * Runs map voting on the server of a Netcode session and mirrors the results to clients. Init must
 * run first: it stores the ClientServerInteractor, hooks player disconnects and draws the first
 * set of candidate maps. Clients call VoteClient or RequestSync, which reach the server through
 * ServerRpcs. The server updates the tallies and answers with ClientRpcs that raise
 * CurrentMapsChanged, VotesChanged and ShuffleVotesChanged on each client. PickedMap turns the
 * tallies into a winner, and the component disables itself on the next scene load.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public class MapVotingServer : NetworkBehaviour
{
    /// <summary>
    /// Number of candidate maps drawn on each shuffle.
    /// </summary>
    [SnapRange(1, 20, 1)]
    [SerializeField] private int _mapsCount;

    private const string _logStart = "[MapVotingServer]";
    /// <summary>
    /// Keys are the current candidate maps, and each list holds the ids of clients voting for that
    /// map.
    /// </summary>
    private readonly Dictionary<Map, List<ulong>> _mapVotes = new Dictionary<Map, List<ulong>>();
    private readonly List<ulong> _shuffleVotes = new List<ulong>();

    private Map _pickedMap;
    public Map PickedMap
    {
        get
        {
            // Picks the most-voted map, randomly among ties or among all candidates if nobody
            // voted, and caches it in _pickedMap for later reads. Example: A=2, B=3, C=3 starts
            // with [A] at 2. B raises the maximum to 3 and evicts A, then C ties and joins, so B
            // or C is chosen at random.
            if (_pickedMap != null) return _pickedMap;
            else if (_mapVotes.Count == 0) return null;

            Map maxMap = System.Linq.Enumerable.First(_mapVotes.Keys);
            int maxVotes = _mapVotes[maxMap].Count;
            List<Map> maxMaps = new List<Map>() { maxMap };
            foreach (Map map in _mapVotes.Keys)
            {
                if (map == maxMap) continue;
                int votes = _mapVotes[map].Count;
                if (votes < maxVotes) continue;
                maxVotes = votes;
                // Drops earlier entries now below the new maximum, stepping i and j back after
                // each removal so the shifted list is still scanned fully.
                for (int i = maxMaps.Count, j = 0; j < i; j++)
                {
                    Map iMap = maxMaps[j];
                    if (_mapVotes[iMap].Count < maxVotes)
                    {
                        maxMaps.Remove(iMap);
                        i--;
                        j--;
                    }
                }
                maxMaps.Add(map);
            }
            if (maxVotes == 0)
            {
                _pickedMap = System.Linq.Enumerable.ElementAt(_mapVotes.Keys, Random.Range(0, _mapVotes.Count));
                return _pickedMap;
            }
            else if (maxMaps.Count > 1)
            {
                _pickedMap = maxMaps[Random.Range(0, maxMaps.Count)];
                return _pickedMap;
            }
            _pickedMap = maxMaps[0];
            return _pickedMap;
        }
    }

    public event UnityAction<string> CurrentMapsChanged;
    public event UnityAction<Map, int> VotesChanged;
    public event UnityAction<int> ShuffleVotesChanged;



    [SerializeField] private ClientServerInteractor _interactor;

    private void Start()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
        if (Utils.IsOnline && Utils.IsServer)
        {
            return;
        }
    }

    public override void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        if (_interactor != null)
        {
            _interactor.PlayerDisconnected -= OnDisconnectedPlayer;
        }
        base.OnDestroy();
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Unsubscribing first means only the first scene load after Start disables this component.
        SceneManager.sceneLoaded -= OnSceneLoaded;
        Logger.Log($"{_logStart} New scene loaded -> disabling!");
        enabled = false;
    }

    public void Init(ClientServerInteractor csi)
    {
        _interactor = csi;
        _interactor.PlayerDisconnected += OnDisconnectedPlayer;
        PerformShuffle();
        Logger.Log($"{_logStart} interactor initialized");
    }

    /// <summary>
    /// Draws n distinct maps for the interactor's mode, adding the custom layout when it is loaded.
    /// A pool of n or fewer maps is returned whole, in its given order.
    /// </summary>
    private bool TryGetNRandomMaps(int n, out List<Map> newMaps, List<Map> lastMaps = null)
    {
        newMaps = null;
        if (n <= 0) return false;

        List<Map> allMaps = GameScenes.GetAllMapsForMode(_interactor.Mode);
        if (_interactor.GameMode.CustomLayout.Loaded)
        {
            allMaps.Add(_interactor.GameMode.CustomLayout.Map);
        }
        if (allMaps.Count <= n)
        {
            newMaps = allMaps;
            return true;
        }

        newMaps = new List<Map>();

        // Previous candidates are removed only while more than n maps remain. Example: with 5
        // maps, n=3 and 3 previous, two are removed, leaving exactly 3, which are then all chosen.
        if (lastMaps != null && lastMaps.Count > 0)
        {
            for (int i = 0; i < lastMaps.Count; i++)
            {
                if (allMaps.Count <= n) break;
                allMaps.Remove(lastMaps[i]);
            }
        }

        for (int i = 0; i < n; i++)
        {
            int index = Random.Range(0, allMaps.Count);
            newMaps.Add(allMaps[index]);
            // The drawn entry leaves the pool, so later draws pick from what remains.
            allMaps.RemoveUnorderedAt(index);
        }
        return true;
    }

    public void VoteClient(ulong clientId, Map map, bool value)
    {
        Logger.Log($"{_logStart} Trying to send client vote {map.Name}:{value} to server!");
        // The map is sent as its byte Id, which the server uses as an index into
        // GameScenes.Instance.AllMaps.
        AcceptVoteServerRpc(clientId, (byte)map.Id, value);
    }

    public void VoteClient(ulong clientId, bool shuffle)
    {
        AcceptVoteServerRpc(clientId, shuffle);
    }

    [ServerRpc(RequireOwnership = false)]
    void AcceptVoteServerRpc(ulong clientId, byte mapId, bool value)
    {
        if (!NetworkManager || !NetworkManager.IsListening) return;
        Map map = GameScenes.Instance.AllMaps[mapId];
        // Votes for maps outside the current candidate set are ignored, and a repeated yes-vote
        // from the same client is dropped.
        if (!_mapVotes.ContainsKey(map)) return;
        if (value && _mapVotes[map].Contains(clientId)) return;
        int increment = value ? 1 : -1;
        int votes = _mapVotes[map].Count + increment;
        if (votes < 0) return; // shouldn't happen
        if (increment > 0)
        {
            _mapVotes[map].Add(clientId);
        }
        else
        {
            _mapVotes[map].Remove(clientId);
        }
        if (Utils.HasClients)
        {
            UpdateVotesClientRpc((byte)map.Id, (byte)votes);
        }
        Logger.Log($"{_logStart} Client voted; Map: {map.Name}; value: {value}; Votes: {votes}");
    }

    [ServerRpc(RequireOwnership = false)]
    void AcceptVoteServerRpc(ulong clientId, bool shuffle)
    {
        if (!NetworkManager || !NetworkManager.IsListening) return;
        if (shuffle && _shuffleVotes.Contains(clientId)) return;
        int increment = shuffle ? 1 : -1;
        int votes = _shuffleVotes.Count + increment;
        if (votes < 0) return; // shouldn't happen
        Logger.Log($"{_logStart} Client voted; shuffle: {shuffle}; Votes: {votes}");
        // Tested against the count this vote would produce. When the threshold is reached, the
        // shuffle clears all shuffle votes instead of recording this one, so 0 is broadcast below.
        if (ShuffleNeeded(votes))
        {
            PerformShuffle();
        }
        else if (increment > 0)
        {
            _shuffleVotes.Add(clientId);
        }
        else
        {
            _shuffleVotes.Remove(clientId);
        }
        if (Utils.HasClients)
        {
            UpdateVotesClientRpc((byte)_shuffleVotes.Count);
        }
    }

    [ClientRpc]
    void UpdateVotesClientRpc(byte mapId, byte votes)
    {
        if (!NetworkManager || !NetworkManager.IsListening) return;
        Map map = GameScenes.Instance.AllMaps[mapId];
        VotesChanged?.Invoke(map, votes);
    }

    [ClientRpc]
    void UpdateVotesClientRpc(byte shuffleVotes)
    {
        if (!NetworkManager || !NetworkManager.IsListening) return;
        ShuffleVotesChanged?.Invoke(shuffleVotes);
    }

    private int TotalVotes()
    {
        int ret = 0;
        foreach (List<ulong> votes in _mapVotes.Values)
        {
            ret += votes.Count;
        }
        return ret;
    }

    public void PerformShuffle()
    {
        Logger.Log($"{_logStart} PerformShuffle");
        // Shuffle votes reset even if no new map set is drawn.
        _shuffleVotes.Clear();

        List<Map> curMaps = new List<Map>(_mapVotes.Keys);
        // The current candidates are passed as the previous set, so the new draw avoids them where
        // the pool is large enough.
        if (TryGetNRandomMaps(_mapsCount, out var newMaps, curMaps))
        {
            _mapVotes.Clear();
            for (int i = 0; i < newMaps.Count; i++)
            {
                _mapVotes.Add(newMaps[i], new List<ulong>());
            }
            SyncCurMaps();
        }
    }

    private bool ShuffleNeeded(int votes)
    {
        Logger.Log($"{_logStart} Checking if Shuffle is needed. " +
            $"Connected players: {_interactor.ConnectedPlayers}; " +
            $"Shuffle votes: {votes}");
        // With no connected players, no shuffle is ever triggered.
        if (_interactor.ConnectedPlayers < 1)
        {
            return false; // if no players connected, no reason to vote
        }
        // Needs 60% of connected players: with 5 players the threshold is 3.0, so the third vote
        // triggers the shuffle, and with 1 player a single vote does.
        float threshold = _interactor.ConnectedPlayers * .6f;
        return votes >= threshold;
    }

    private void SyncCurMaps()
    {
        string mapsString = string.Empty;
        foreach (Map map in _mapVotes.Keys)
        {
            // Builds each id followed by a colon, e.g. "2:5:7:", in the dictionary's enumeration
            // order.
            mapsString += $"{map.Id}:";
        }
        if (Utils.HasClients)
        {
            SyncCurMapsClientRpc(mapsString);
        }
    }

    [ClientRpc]
    void SyncCurMapsClientRpc(string maps)
    {
        if (!NetworkManager || !NetworkManager.IsListening) return;
        CurrentMapsChanged?.Invoke(maps);
    }

    public void SyncVotesInfo()
    {
        if (Utils.HasClients)
        {
            foreach (Map map in _mapVotes.Keys)
            {
                UpdateVotesClientRpc((byte)map.Id, (byte)_mapVotes[map].Count);
            }
        }
    }

    public void RequestSync()
    {
        // Asks the server to resend the map list, every map's count and the shuffle count.
        PerformSyncServerRpc();
    }

    [ServerRpc(RequireOwnership = false)]
    void PerformSyncServerRpc(bool syncMaps = true)
    {
        if (!NetworkManager || !NetworkManager.IsListening) return;

        PerformSync(syncMaps);
    }

    private void PerformSync(bool syncMaps)
    {
        // Nothing is sent while there are no clients, including the map list.
        if (!Utils.HasClients) return;

        if (syncMaps) SyncCurMaps();

        SyncVotesInfo();
        UpdateVotesClientRpc((byte)_shuffleVotes.Count);
    }

    private void OnDisconnectedPlayer(ulong id)
    {
        // Removes the leaving client's votes from every list, then rebroadcasts the counts without
        // resending the map list.
        foreach (List<ulong> votes in _mapVotes.Values)
        {
            votes.Remove(id);
        }
        _shuffleVotes.Remove(id);
        PerformSync(false);
    }
}
