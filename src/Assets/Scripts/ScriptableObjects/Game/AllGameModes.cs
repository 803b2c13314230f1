using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "AllGameModes", menuName = "SO/Game Mode/All Game Modes", order = 51)]
public class AllGameModes : ScriptableObject
{
    [SerializeField] private List<GameModeInfo> _gameModes = new List<GameModeInfo>();

    private readonly List<GameModeInfo> _allQuick = new List<GameModeInfo>();

    private const string _logStart = "[AllGameModes]";

    /// <summary>
    /// Returns a list of all game modes whose 'QuickPlay' value is true.
    /// </summary>
    /// <returns>List of strings representing game mode names.</returns>
    public List<string> GetQuickModesNames()
    {
        List<string> ret = new List<string>();

        for (int i = 0; i < _gameModes.Count; i++)
        {
            if (_gameModes[i].QuickPlay)
                ret.Add(_gameModes[i].Mode.ToString());
        }

        return ret;
    }

    /// <summary>
    /// Throws when no modes are configured.
    /// </summary>
    public GameModeInfo First()
    {
        return _gameModes[0];
    }

    /// <summary>
    /// The cache is filled once, on the first call that finds it empty. Later changes to Active or
    /// QuickPlay are not picked up. With no active quick mode the list stays empty and the indexing
    /// throws.
    /// </summary>
    public GameModeInfo RandomQuick()
    {
        if (_allQuick.Count == 0)
        {
            for (int i = 0; i < _gameModes.Count; i++)
            {
                if (_gameModes[i].Active && _gameModes[i].QuickPlay)
                    _allQuick.Add(_gameModes[i]);
            }
        }

        // The int overload of Random.Range excludes the max, so any cached index can be picked.
        return _allQuick[Random.Range(0, _allQuick.Count)];
    }

    /// <summary>
    /// Tries to get game mode with a given name.
    /// </summary>
    /// <param name="name">Name of the game mode we want to find. Should be equal to enum value.</param>
    /// <param name="mode">If found - this var will hold the game mode info with the given name. Else the value will be null.</param>
    /// <returns>True if game with the given name was found. False if not.</returns>
    public bool TryGetModeByEnumName(string name, out GameModeInfo mode)
    {
        mode = null;

        for (int i = 0; i < _gameModes.Count; i++)
        {
            if (_gameModes[i].Mode.ToString() == name)
            {
                mode = _gameModes[i];
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Case-insensitive match on the display Name. For example, "Capture" matches a Name of
    /// "capture". A null name throws.
    /// </summary>
    public bool TryGetModeByName(string name, out GameModeInfo mode)
    {
        mode = null;

        name = name.ToLower();

        for (int i = 0; i < _gameModes.Count; i++)
        {
            if (_gameModes[i].Name.ToLower() == name)
            {
                mode = _gameModes[i];
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Tries to get game mode with a given enum type.
    /// </summary>
    /// <param name="mode">The enum type of a game mode we want to find.</param>
    /// <param name="modeInfo">If found - this var will hold the game mode info with the given enum type. Else the value will be null.</param>
    /// <returns>True if game with the given enum type was found. False if not.</returns>
    public bool TryGetModeByEnum(GameMode.Modes mode, out GameModeInfo modeInfo)
    {
        modeInfo = null;

        for (int i = 0; i < _gameModes.Count; i++)
        {
            if (_gameModes[i].Mode == mode)
            {
                modeInfo = _gameModes[i];
                return true;
            }
        }

        return false;
    }

    public void ResetValues()
    {
        for (int i = 0; i < _gameModes.Count; i++)
        {
            _gameModes[i].ResetValues();
        }
    }

    /// <summary>
    /// Gets the reference to the game mode with a give name.
    /// </summary>
    /// <param name="name">Name of the game mode.</param>
    /// <param name="template">Holder variable to be outputted.</param>
    /// <returns>True if game mode was found. False if not.</returns>
    public bool TryGetTemplateByName(string name, out GameMode template)
    {
        template = null;

        for (int i = 0; i < _gameModes.Count; i++)
        {
            if (_gameModes[i].Mode.ToString() == name)
            {
                template = _gameModes[i].Template;
                return true;
            }
        }

        if (template == null)
        {
            Logger.LogError(_logStart + $" Couldn't find game mode with name {name}!");
        }

        return false;
    }

    /// <summary>
    /// Returns null when the enum value has no configured entry.
    /// </summary>
    public ModeEvents GetEventsByEnum(GameMode.Modes mode)
    {
        for (int i = 0; i < _gameModes.Count; i++)
        {
            if (_gameModes[i].Mode == mode)
                return _gameModes[i].Events;
        }

        return null;
    }

    /// <summary>
    /// Maps an enum name to its display name, or null when nothing matches.
    /// </summary>
    public string GetNameFromMode(string mode)
    {
        for (int i = 0; i < _gameModes.Count; i++)
        {
            if (_gameModes[i].Mode.ToString() == mode)
                return _gameModes[i].Name;
        }

        return null;
    }
}
