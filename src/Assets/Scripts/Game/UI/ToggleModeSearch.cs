/*
 * Starts a game search from the menu. Search requires a master server connection and no search
 * already running. If the custom toggle is on it searches for a custom room; otherwise it uses the
 * first mode whose toggle is on and names the room after that mode with a random number. If no
 * toggle is on, nothing happens.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ToggleModeSearch : MonoBehaviour
{
    [SerializeField] private bool _public;
    [SerializeField] private List<ModeInfoViewPair> _modeToggles = new List<ModeInfoViewPair>();
    [SerializeField] private Toggle _customToggle;
    private const string _logStart = "[ToggleModeSearch]";

    public void Search()
    {
        if (CheckConnection() == false)
            return;

        // Custom search takes priority over the mode toggles.
        if(_customToggle != null && _customToggle.isOn)
        {
            SearchCustom();
            return;
        }

        if (TryFindRequiredModeInfo(out GameModeInfo modeInfo))
        {
            // Random.Range with int arguments excludes the upper bound, so the suffix runs from 0
            // to 9999.
            RoomInfo roomInfo = new RoomInfo(
                $"{modeInfo.Mode} {UnityEngine.Random.Range(0, 10000)}",
                modeInfo,
                _public,
                false,
                false);

            ClientMasterInteractor.FindGame(roomInfo, false);
        }
    }

    private void SearchCustom()
    {
        RoomInfo roomInfo = new RoomInfo(
                string.Empty,
                null,
                true,
                false,
                true);

        ClientMasterInteractor.FindGame(roomInfo, true);
    }

    private bool CheckConnection()
    {
        if (MasterServerToolkit.MasterServer.Mst.Connection.IsConnected == false)
        {
            Logger.Log($"{_logStart} You are not connected to master server!");
            return false;
        }

        if (ClientMasterInteractor.Instance.SearchInProgress)
        {
            Logger.Log($"{_logStart} Creation process is running!");
            return false;
        }

        return true;
    }

    private bool TryFindRequiredModeInfo(out GameModeInfo modeInfo)
    {
        modeInfo = null;
        // List order decides when several toggles are on; the first one wins.
        for (int i = 0; i < _modeToggles.Count; i++)
        {
            if (_modeToggles[i].Toggle.isOn)
            {
                modeInfo = _modeToggles[i].ModeInfo;
                return true;
            }
        }

        return false;
    }

    [System.Serializable]
    public struct ModeInfoViewPair
    {
        public GameModeInfo ModeInfo;
        public Toggle Toggle;
    }
}
