/*
 * Joins a running game as a spectator using a code typed into an input field. Join stops with a
 * log line if the field is empty, the master-server connection is down, or a game is already
 * found. Otherwise it asks the matchmaker for one game, filtered by room name and a spectator
 * flag, and connects to it with the spectator prefab.
 */
using System.Linq;
using MasterServerToolkit.MasterServer;
using UnityEngine;

public class SpectatorJoinSection : MonoBehaviour
{
    [SerializeField] private TMPro.TMP_InputField _joinCodeView;
    
    private const string _logStart = "[SpectatorJoinSection]";

    private void Awake()
    {
        _joinCodeView.text = string.Empty;
    }

    public void Join()
    {
        if (string.IsNullOrEmpty(_joinCodeView.text))
        {
            Logger.Log($"[SpectatorJoinSection] Input field is empty!");
            return;
        }
        if(Mst.Connection.IsConnected == false)
        {
            Logger.Log("[SpectatorJoinSection] You are not connected to master server!");
            return;
        }

        if (ClientMasterInteractor.Instance.GameFound)
        {
            Logger.Log("[SpectatorJoinSection] Connection is in process!");
            return;
        }

        var modeInfo = ClientMasterInteractor.Instance.AllModesInfo.First();
        var mstProperties = new MstProperties();

        // The typed code is sent as the room name, so it must equal the target room's name.
        mstProperties.Add("mst.roomName", _joinCodeView.text);
        mstProperties.Add("spectatorFilter", true);
        Mst.Client.Matchmaker.FindOneGame(mstProperties, (game, waitForPlayers) =>
        {
            // A null result ends silently, with nothing logged.
            if (game == null) return;
            ClientMasterInteractor.Instance.ConnectTo(game, PlayerPrefabType.Spectator);
            Logger.Log($"{_logStart} Found valid game with info: {game}");
        });
    }
}
