/*
 * ScriptableObject that holds the serialized map list and indexes it once in Init. Init gives each
 * map its list position as Id, builds a scene-name lookup, and builds a list of maps for every
 * game mode. Init also sets the static Instance. Calls after the first one, on any asset, return
 * early, so only the first asset is indexed. GetAllMapsForMode reads through Instance, so it needs
 * Init to have run first.
 */
using System.Collections;
using MasterServerToolkit.Logging;
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using System.Linq;
using System;
using MasterServerToolkit.Extensions;
using UnityEngine;

[CreateAssetMenu(fileName = "NewGameScenes", menuName = "SO/GameScenes", order = 51)]
public class GameScenes : ScriptableObject, IInitable
{
    [SerializeField] 
    private List<Map> _allMaps = new();
    private readonly Dictionary<string, Map> _maps = new();
    public IDictionary<string, Map> Maps => _maps;
    private readonly Dictionary<GameMode.Modes, List<Map>> _modeMaps = new();
    public IDictionary<GameMode.Modes, List<Map>> ModeMaps => _modeMaps;
    
    public List<Map> AllMaps => _allMaps;
    
    private const string _logStart = "[GameScenes]";
    public static GameScenes Instance;
    
    #region INITIALIZATION
    public void Init()
    {
        if(Instance!=null)
            return;

        Instance = this;
        
        for (int i = 0; i < _allMaps.Count; i++)
        {
            // Ids follow list order, so reordering _allMaps in the asset changes every map's Id.
            _allMaps[i].Id = i;
        }
        
        // Feel dictionaries
        var modes = Enum.GetValues(typeof(GameMode.Modes));
        // Unboxing into ushort requires the enum's underlying type to be ushort. Every mode gets a
        // list, even an empty one, so later lookups by mode always find a key.
        foreach (ushort mode in modes)
        {
            _modeMaps.Add((GameMode.Modes)mode, new List<Map>());
        }

        for (int i = 0; i < _allMaps.Count; i++)
        {
            // Of two maps that share a scene name, only the first goes into the lookup. Both are
            // still added to their mode lists.
            if (!_maps.ContainsKey(_allMaps[i].SceneName))
            {
                _maps.Add(_allMaps[i].SceneName, _allMaps[i]);
            }
            
            for (int j = 0; j < _allMaps[i].Modes.Count; j++)
            {
                // A map that lists the same mode twice shows up twice in that mode's list.
                _modeMaps[_allMaps[i].Modes[j]].Add(_allMaps[i]);
            }
        }
        
        Logger.Log($"{_logStart} Initialized!");
    }
    #endregion

    #region GETTERS
    /// <summary>
    /// Returns a copy, so callers can change it freely; it throws if Init never set Instance.
    /// </summary>
    public static List<Map> GetAllMapsForMode(GameMode.Modes mode) => Instance.ModeMaps[mode].ToList();
    #endregion
}
