/*
 * Passes the names of the quick game modes to the rooms module once, in Awake.
 */
using MasterServerToolkit.MasterServer;
using UnityEngine;

public class MatchmakerModesInfoProvider : MonoBehaviour
{
    [SerializeField]
    private AllGameModes _allModes = default;
    [SerializeField]
    private RoomsModule _roomsModule = default;

    private void Awake()
    {
        _roomsModule.InitQuickModes(_allModes.GetQuickModesNames());
    }
}
