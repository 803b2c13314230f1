/*
 * Lazily loads every game mode info asset from Resources into a lookup by mode. From their state
 * lists, it also builds a lookup from each state type to the first state asset of that type. Both
 * public finders trigger the load on first use. When nothing matches, they log a warning or an
 * error and return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class ModesInfoProvider
{
    private static readonly Dictionary<Type, State> _statesInfo = new Dictionary<Type, State>();

    private static Dictionary<GameMode.Modes, GameModeInfo> _modesInfo;

    private static void Init()
    {
        // ToDictionary throws if two assets share a Mode, so each mode needs exactly one info
        // asset.
        _modesInfo = Resources.LoadAll<GameModeInfo>("").ToDictionary(k => k.Mode);

        foreach (GameModeInfo modeInfo in _modesInfo.Values)
        {
            foreach (State state in modeInfo.States)
            {
                Type stateType = state.GetType();
                // A state type seen in several modes keeps the first asset met; later assets of
                // that type are skipped.
                if (_statesInfo.ContainsKey(stateType)) continue;

                _statesInfo.Add(stateType, state);
                Logger.Log($"[{nameof(ModesInfoProvider)}] State of type {stateType} is registered");
            }
        }

        Logger.Log($"[{nameof(ModesInfoProvider)}] Initialized");
    }

    public static GameModeInfo FindModeInfo(GameMode.Modes mode)
    {
        // A null mode map means Init hasn't run yet. Both finders check this before reading either
        // dictionary.
        if (_modesInfo == null) Init();

        if (!_modesInfo.ContainsKey(mode))
        {
            Logger.LogWarning($"{nameof(ModesInfoProvider)} didn't find info for mode {mode}");
            return null;
        }

        return _modesInfo[mode];
    }

    public static State FindState(Type type)
    {
        if (_modesInfo == null) Init();

        if (!_statesInfo.ContainsKey(type))
        {
            Logger.LogError($"{nameof(ModesInfoProvider)} didn't find state with type {type}");
            return null;
        }

        return _statesInfo[type];
    }
}
