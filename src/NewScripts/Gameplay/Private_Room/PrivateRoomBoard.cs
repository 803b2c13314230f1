/*
 * Handles the private-room join action. It reads the typed join code and stops with a log message
 * if the field is empty, if there is no master server connection, or if a search is already
 * running. Otherwise it asks ClientMasterInteractor to find a game with a RoomInfo built from the
 * code and the first game mode.
 */
using System.Linq;
using MasterServerToolkit.MasterServer;
using TMPro;
using UnityEngine;

public class PrivateRoomBoard : MonoBehaviour
{
    [SerializeField]
    private TMP_InputField _joinCodeView;

    private const string _logStart = "[PrivateRoomBoard]";

    private void Awake()
    {
        // The field starts empty on every load, so no code from an earlier session remains.
        _joinCodeView.text = string.Empty;
    }

    public void Join()
    {
        if (string.IsNullOrEmpty(_joinCodeView.text))
        {
            Logger.Log($"{_logStart} Input field is empty!");
            return;
        }

        if (!Mst.Connection.IsConnected)
        {
            Logger.Log($"{_logStart} You are not connected to master server!");
            return;
        }

        if (ClientMasterInteractor.Instance.SearchInProgress)
        {
            Logger.Log($"{_logStart} Join process is running!");
            return;
        }

        // LINQ First throws InvalidOperationException when AllModesInfo is empty.
        GameModeInfo modeInfo = ClientMasterInteractor.Instance.AllModesInfo.First();
        ClientMasterInteractor.FindGame(new RoomInfo(_joinCodeView.text, modeInfo, false, false, false), true);
    }
}
