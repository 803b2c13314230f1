/*
 * Client-side map vote panel. Once Init finds the ClientServerInteractor, it listens for the
 * server's current-map list, per-map vote counts and shuffle vote count, then requests a sync. A
 * new map list rebuilds one MapView per map with zero votes, and later counts update the labels.
 * Local toggles are mutually exclusive. Clearing the other toggles goes through their own change
 * handlers, so each cleared toggle sends its own removal vote to the server before the new vote is
 * sent.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MapVoting : MonoBehaviour
{
  [SerializeField]
  private MapView _mapViewTemplate;
  [SerializeField]
  private Transform _viewsContainer;
  [SerializeField]
  private Toggle _shuffleToggle;
  [SerializeField]
  private TMP_Text _shufflePercent;

  private const string _logStart = "[MapVoting]";
  
  private ClientServerInteractor _interactor;
  private readonly List<MapView> _views = new();
  private readonly Dictionary<Map, int> _mapVotes = new();
  private string _lastMapsString;
  private int _shuffleVotes;


  public void Init()
  {
    // Servers skip the UI entirely, and an already set _interactor makes a repeated call a no-op.
    if(Utils.IsServer)
    {
      return;
    }
    if(_interactor != null)
    {
      // already initialized;
      return;
    }
    if(ObjectsRegistry.TryGetObjectOfType(
        typeof(ClientServerInteractor), out MonoBehaviour result))
    {
      _interactor = (ClientServerInteractor)result;
      _interactor.MapVotingServer.CurrentMapsChanged += OnCurMapsChanged;
      _interactor.MapVotingServer.VotesChanged += OnVotesChanged;
      _interactor.MapVotingServer.ShuffleVotesChanged += OnShuffleVotesChanged;
      _shuffleToggle.onValueChanged.AddListener(OnShuffleToggleValueChanged);

      _interactor.MapVotingServer.RequestSync();
      Logger.Log(_logStart + " Initialized!");
    }
  }

  private void CreateViews()
  {
    if(_views.Count > 0)
    {
      DisposeViews();
    }
    foreach(var map in _mapVotes.Keys)
    {
      MapView view = Instantiate(_mapViewTemplate, _viewsContainer);
      view.Init(map);
      view.UpdateVotes(_mapVotes[map]);
      view.ToggleValueChanged += OnMapToggleValueChanged;
      _views.Add(view);
    }
  }

  private void DisposeViews()
  {
    for(int i = 0; i < _views.Count; i++)
    {
      // Destroyed Unity objects compare equal to null, so views already torn down are skipped but
      // the list is still cleared.
      if(_views[i] != null)
      {
        _views[i].ToggleValueChanged -= OnMapToggleValueChanged;
        Destroy(_views[i].gameObject);
      }
    }
    _views.Clear();
  }

  private void OnDestroy()
  {
    if(_interactor != null)
    {
      _interactor.MapVotingServer.CurrentMapsChanged -= OnCurMapsChanged;
      _interactor.MapVotingServer.VotesChanged -= OnVotesChanged;
      _interactor.MapVotingServer.ShuffleVotesChanged -= OnShuffleVotesChanged;
      _shuffleToggle.onValueChanged.RemoveListener(OnShuffleToggleValueChanged);
    }
    DisposeViews();
  }

  private void OnMapToggleValueChanged(MapView view, bool value)
  {
    string str = value ? "added for" : "removed from";
    Logger.Log($"Vote {str} {view.Map.Name} map!");
    if(value)
    {
      // Unticking the other toggles fires their handlers, which send removals first. Unity's
      // Toggle ignores setting isOn to the value it already has, so toggles that are already off
      // send nothing.
      RemoveAllVotesExcept(view);
    }
    _interactor.MapVotingServer.VoteClient(Utils.LocalPlayerId, view.Map, value);
  }

  private void OnShuffleToggleValueChanged(bool value)
  {
    int modifier = value ? 1 : -1;

    // Unticking while the shown tally is 0 sends nothing, because 0 + -1 is below zero.
    if(_shuffleVotes + modifier < 0)
    {
      return;
    }

    string str = value ? "added for" : "removed from";
    Logger.Log($"Vote {str} shuffle!");
    if(value)
    {
      RemoveAllMapVotes();
    }
    _interactor.MapVotingServer.VoteClient(Utils.LocalPlayerId, value);
  }

  private void RemoveAllVotesExcept(MapView view)
  {
    for(int i = 0; i < _views.Count; i++)
    {
      if(_views[i] != view)
      {
        if(_views[i].Toggle.isOn)
        {
          _views[i].Toggle.isOn = false;
        }
      }
    }
    _shuffleToggle.isOn = false;
  }
  private void RemoveAllMapVotes()
  {
    for(int i = 0; i < _views.Count; i++)
    {
      if(_views[i].Toggle.isOn)
      {
        _views[i].Toggle.isOn = false;
      }
    }
  }

  private void OnCurMapsChanged(string mapsInfo)
  {
    if(string.IsNullOrEmpty(mapsInfo))
    {
      throw new System.ArgumentNullException("mapsInfo",
          $"{_logStart} OnCurMapsChanged value is null or empty!");
    }
    if(mapsInfo == _lastMapsString)
    {
      return;
    }

    _lastMapsString = mapsInfo;
    _mapVotes.Clear();
    // Pieces are indices into GameScenes.Instance.AllMaps. For example, "3:7" yields two maps at 0
    // votes; non-numeric pieces are skipped, and a repeated id makes Add throw.
    var ids = mapsInfo.Split(':');
    foreach(string strId in ids)
    {
      if(int.TryParse(strId, out int id))
      {
        Map map = GameScenes.Instance.AllMaps[id];
        _mapVotes.Add(map, 0);
      }
    }
    
    CreateViews();
  }

  private void OnVotesChanged(Map map, int value)
  {
    if(_mapVotes.ContainsKey(map) && _mapVotes[map] == value)
    {
      return;
    }

    // An unknown map is added here, but only maps that have views show counts.
    _mapVotes[map] = value;
    for(int i = 0; i < _views.Count; i++)
    {
      _views[i].UpdateVotes(_mapVotes[_views[i].Map]);
    }
  }

  private void OnShuffleVotesChanged(int votes)
  {
    _shuffleVotes = votes;
    if(votes == 0)
    {
      // This fires OnShuffleToggleValueChanged(false) with _shuffleVotes already 0, so its guard
      // skips sending a removal.
      _shuffleToggle.isOn = false;
    }
    // Shows the raw vote count.
    _shufflePercent.text = $"{votes}";
  }

  /// <summary>
  /// Sums all map votes currently stored.
  /// </summary>
  private int TotalVotes()
  {
    int result = 0;
    foreach(int v in _mapVotes.Values)
    {
      result += v;
    }
    return result;
  }
}
