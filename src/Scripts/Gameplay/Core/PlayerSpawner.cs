/*
 * Scene singleton that creates the player from a template at the spawn point in Start. In layout
 * editor mode it scales the player and applies the layout editor setup, and it freezes the player
 * when input is disabled. ApplyDontDestroyOnLoad is overridden with an empty body.
 */
using NaughtyAttributes;
using UnityEngine;

public class PlayerSpawner : SingletonBehaviour<PlayerSpawner>
{
    [SerializeField]
    private bool _devMode;
    [SerializeField]
    private Player _playerTemplate;
    [SerializeField]
    private CameraSpectator _devPlayerTemplate;
    [SerializeField]
    private Transform _spawnPoint;

    [SerializeField]
    private bool _inputDisabled;
    [SerializeField]
    private bool _layoutEditorMode;
    [ShowIf(nameof(_layoutEditorMode), false), SerializeField]
    private float _startScale = 10;

    public Transform SpawnPoint => _spawnPoint;
    public float StartScale => _startScale;

    protected override void ApplyDontDestroyOnLoad()
    {
    }

    private void Start()
    {
        SpawnPlayer();
    }

    private void SpawnPlayer()
    {
        Player player = Instantiate(_playerTemplate, _spawnPoint.position, _spawnPoint.rotation);

        if (_layoutEditorMode)
        {
            // For example, a _startScale of 10 gives a local scale of (10, 10, 10).
            player.transform.localScale = Vector3.one * _startScale;
            player.ApplyLayoutEditorSetup();
        }

        if (_inputDisabled)
        {
            // Freeze is applied after any layout setup, so both can act on the same player.
            player.Freeze();
        }
    }

    private void SpawnDevPlayer()
    {
        Instantiate(_devPlayerTemplate, _spawnPoint.position, _spawnPoint.rotation);
    }
}
