/*
 * Lists game servers from the master's matchmaker and lets the player join one or quick-play. A
 * refresh first asks for the number of matching servers, then a coroutine fetches them page by
 * page; each page is appended to _servers and the whole list is redrawn as ServerView items. The
 * _busy flag blocks overlapping searches and causes late page responses to be dropped, and closing
 * the master connection resets everything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Utils;
using UnityEngine;
using UnityEngine.UI;

public class ServersBrowser : MonoBehaviour
{
    [SnapRange(3, 10, 0.5f)]
    [SerializeField]
    private float _refreshAvailableDelay;
    [SerializeField]
    private Button _refreshBtn;
    [SerializeField]
    private Transform _container;
    [SerializeField]
    private ServerView _serverViewTemplate;
    [SerializeField]
    private MatchmakingFilters _filters;
    [SerializeField]
    private AllGameModes _allModes;
    [SerializeField]
    private List<ModeToggle> _modeToggles = new List<ModeToggle>();
    
    [SnapRange(1, 10, 1)]
    [SerializeField]
    private int _serversPerRequest;
    [SnapRange(0.5f, 5f, 0.1f)]
    [SerializeField]
    private float _nextRequestDelay;

    /// <summary>
    /// Pairs a game mode with the toggle that selects it for quick play.
    /// </summary>
    [Serializable]
    public struct ModeToggle
    {
        public GameModeInfo ModeInfo;
        public Toggle Toggle;
    }
    private readonly List<GameInfoPacket> _servers = new List<GameInfoPacket>();

    private const string _logStart = "[" + nameof(ServersBrowser) + "]";

    /// <summary>
    /// True from the count request until the paging coroutine ends or no servers are found; page
    /// callbacks are ignored while it is false.
    /// </summary>
    private bool _busy;

    private void Start()
    {
        Mst.Connection.OnConnectionCloseEvent += OnConnectionClosed;
        Refresh();
    }

    private void OnDestroy()
    {
        Mst.Connection.OnConnectionCloseEvent -= OnConnectionClosed;
    }

    private void OnConnectionClosed()
    {
        ResetValues();
    }

    private void ResetValues()
    {
        StopAllCoroutines();
        ClearGamesList();
        _busy = false;
        _refreshBtn.interactable = true;
    }

    public void QuickPlay()
    {
        List<GameModeInfo> modes= new List<GameModeInfo>();
        for (int i = 0; i < _modeToggles.Count; i++)
        {
            if (_modeToggles[i].Toggle.isOn)
            {
                modes.Add(_modeToggles[i].ModeInfo);
            }
        }

        // Random.Range with integers excludes the upper bound, so names run from Room 0 to Room
        // 9999.
        RoomInfo parameters = new RoomInfo(name:$"Room {UnityEngine.Random.Range(0,10000)}", modesInfo:modes);
        Logger.Log($"{_logStart} {parameters.ModeFilter()}");
        
        ClientMasterInteractor.FindGame(parameters, onlyJoin:false);
    }

    public void Refresh()
    {
        _refreshBtn.interactable = false;

        FindServers();

        // Waiting to restore interactibility
        Utils.WaitAndPerform(_refreshAvailableDelay, () =>
        {
            // The check covers the button being destroyed, for example by a scene change, before
            // the delay ends.
            if (_refreshBtn != null)
                _refreshBtn.interactable = true;
        });
    }

    private void FindServers()
    {
        // A refresh while a search is running still restarts the button timer but starts no new
        // search.
        if (_busy)
            return;

        _busy = true;

        ClearGamesList();

        MstProperties filters = _filters.CreateForBrowsing();
        Mst.Client.Matchmaker.FindGamesCount(filters, OnServersCountCallback);
    }

    private void OnServersCountCallback(int count)
    {
        Logger.Log(string.Format("{0} Servers count is {1}", _logStart, count));

        // With no servers the coroutine never runs, so _busy must be cleared here.
        if (count == 0)
        {
            _busy = false;
            return;
        }

        // Stops any earlier paging run before starting a new one.
        StopAllCoroutines();
        StartCoroutine(FindServersRoutine(count));       
    }

    private IEnumerator FindServersRoutine(int serversCount)
    {
        MstProperties filters = _filters.CreateForBrowsing();

        float fRequestsCount = serversCount / (float)_serversPerRequest;
        // Rounds up so a partial last page is fetched, e.g. 7 servers at 3 per request gives 2.33,
        // so 3 requests at offsets 0, 3 and 6.
        int requestsCount = (int)Mathf.Ceil(fRequestsCount);

        for (int i = 0; i < requestsCount; i++)
        {
            int offset = i * _serversPerRequest;
            Mst.Client.Matchmaker.FindGamesWithOffset(filters, offset, _serversPerRequest, OnFindGamesCallback);

            // The last request skips this wait; the single wait after the loop gives its response
            // time to arrive while _busy is still true.
            if (i + 1 == requestsCount)
                break;

            yield return Utils.WaitForSeconds(_nextRequestDelay);
        }

        yield return Utils.WaitForSeconds(_nextRequestDelay);

        _busy = false;
    }

    private void OnFindGamesCallback(List<GameInfoPacket> servers)
    {
        if (!_busy)
            return;

        if (servers != null)
        {
            Logger.Log($"=====================================================================");
            Logger.Log($"{_logStart} FOUND SERVERS");
            Logger.Log($"=====================================================================");
            for (int i = 0; i < servers.Count; i++)
            {
                Logger.Log($"{_logStart} {servers[i]}");
                Logger.Log($"----------------------------------------------------------------------");
            }
            _servers.AddRange(servers);
            DrawServersList();
        }
    }

    private void DrawServersList()
    {
        // Rebuilds every view from the full accumulated list, so each page redraws the earlier
        // pages as well.
        ClearContent();

        for (int i = 0; i < _servers.Count; i++)
        {
            ServerView server = Instantiate(_serverViewTemplate, _container);
            string modeName = _allModes.GetNameFromMode(_servers[i].Properties.AsString("roomMode"));
            server.Init(_servers[i], modeName, Join);
        }
    }

    void Join(GameInfoPacket game)
    {
        ClientMasterInteractor.Instance.RequestJoin(game);
    }

    private void ClearGamesList()
    {
        _servers.Clear();
        ClearContent();
    }

    private void ClearContent()
    {
        // Destroy is deferred to the end of the frame, so the old views are still present until
        // then.
        foreach (Transform nodeTransform in _container)
        {
            Destroy(nodeTransform.gameObject);
        }
    }
}
