/*
 * Picks which CustomLayout to create, or none, when the scene starts. In the Layout Editor scene
 * it removes itself. Offline with no connection in progress it makes and inits a local
 * CustomLayout at once. Non-server instances then destroy themselves. The server waits for every
 * player to load the mode level, then spawns a networked CustomLayout whose spawn triggers the
 * clients' requests.
 */
using Unity.Netcode;
using UnityEngine;

public class CustomLayoutSpawner : MonoBehaviour
{
    [SerializeField] private CustomLayout _customLayoutTemplate;

    private Game _game;

    private void Awake()
    {
        if (LayoutEditor.SceneLoaded())
        {
            Destroy(gameObject);
            return;
        }

        if (Utils.IsOffline && !NetworkManager.Singleton.GetComponent<NetworkStarter>().ConnectionInProgress)
            Instantiate(_customLayoutTemplate).Init();

        if (Utils.IsNotServer)
        {
            Destroy(gameObject);
            return;
        }

        if (ObjectsRegistry.TryGetObjectOfType(typeof(Game), out MonoBehaviour go))
        {
            _game = (Game)go;
            _game.GameMode.AllPlayersModeLevelLoaded += OnAllPlayersModeLevelLoaded;
        }
    }

    private void OnAllPlayersModeLevelLoaded()
    {
        // Unsubscribes first so the layout is spawned once even if the event fires again.
        _game.GameMode.AllPlayersModeLevelLoaded -= OnAllPlayersModeLevelLoaded;

        var customLayout = Instantiate(_customLayoutTemplate);
        // Init runs before Spawn so _serverLayout is set before any client request can reach
        // RequestLayoutServerRpc.
        customLayout.Init();
        customLayout.NetworkObject.Spawn();
    }
}
