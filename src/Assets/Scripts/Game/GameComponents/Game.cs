/*
 * Creates and owns the running game mode. Awake initialises the scenes. Init picks a mode template
 * from the room's 'roomMode' option, spawns it under this object, wires it to the server, room
 * controller and party settings, then raises GameModeCreated. GameMode stays null until Init has
 * run.
 */
using UnityEngine;
using UnityEngine.Events;

public class Game : MonoBehaviour
{
    [SerializeField] private AllGameModes _allModes;
    [SerializeField] private ServerRegister _serverRegister;
    [SerializeField] private DedicatedServer _dedicatedServer;
    [SerializeField] private GameScenes _gameScenes;
    [SerializeField] private PartySettings _partySettings;

    private GameMode _modeTemplate;
    private GameMode _mode;

    public event UnityAction GameModeCreated;

    public GameMode GameMode => _mode;
    public GameMode ModeTemplate
    {
        get
        {
            // The template is looked up lazily. A failed lookup leaves the field null, so the
            // lookup runs again on the next read.
            if (_modeTemplate == null)
            {
                string roomMode = _serverRegister.RoomOptions.CustomOptions.AsString("roomMode", "");

                _allModes.TryGetTemplateByName(roomMode, out _modeTemplate);
            }

            return _modeTemplate;
        }

        private set => _modeTemplate = value;
    }

    public DedicatedServer DedicatedServer => _dedicatedServer;

    private void Awake()
    {
        _gameScenes.Init();
    }

    public void Init()
    {
        GameMode template = ModeTemplate;

        // An unknown or empty room mode falls back to the first configured entry, so the mode list
        // must not be empty.
        if (template == null)
            template = _allModes.First().Template;
                
        Logger.Log($"Mode {template.ModeName} was requested; Spawning template prefab");
        
        _mode = Instantiate(template, transform);
        _mode.Init(_dedicatedServer, _serverRegister.RoomController, _partySettings);

        // Raised only after the new instance is initialised, so listeners can use GameMode at
        // once.
        GameModeCreated?.Invoke();
    }
}
