/*
 * Picks the master server region with the lowest ping among those switched on in the UI and
 * connects to it. Ping starts one coroutine per enabled region; Connect runs when every enabled
 * region has answered or when _searchTime seconds pass, whichever comes first, and starts a new
 * ping round when no region has a usable result. Toggling a region restarts the search, and a
 * failed first connection drops the current region's ping so the next best region is chosen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Utils;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using NaughtyAttributes;

public class Autoconnector : MonoBehaviour
{
    [SerializeField] private InputActionAsset _xri;
    [SerializeField] private ClientToMasterConnector _connector;
    [SerializeField] private TMP_Text _regionView;

    [SerializeField] private List<RegionToggle> _regions = new List<RegionToggle>();

    [SerializeField, SnapRange(1f, 5f, 0.1f)] private float _searchTime;

    private const string _logStart = "[Autoconnector]";
    private float _passedTime;
    private bool _searchActive;
    private RegionInfo _curRegion;

    /// <summary>
    /// Falls back to ClientToMasterConnector.Instance when nothing was assigned in the inspector.
    /// </summary>
    private ClientToMasterConnector Connector
    {
        get
        {
            if (_connector == null)
            {
                _connector = ClientToMasterConnector.Instance;
            }
            return _connector;
        }
    }

    private void Awake()
    {
        _xri.Enable();
    }

    private void OnEnable()
    {
        Connector.OnFirstConnectionFailed += OnFirstConnectionFailed;
        ChangeSubState(state: true);
        // Enabling subscribes and starts a fresh search, so Enable below triggers a ping round.
        Ping();
    }

    private void OnDisable()
    {
        Connector.OnFirstConnectionFailed -= OnFirstConnectionFailed;
        ChangeSubState(state: false);
    }

    private void OnFirstConnectionFailed()
    {
        Logger.Log($"{_logStart} [{nameof(OnFirstConnectionFailed)}]");
        // Marking the failed region -1 excludes it from Connect, which then chooses from the pings
        // kept from the last round.
        if (_curRegion != null)
        {
            _curRegion.LastPing = -1;
        }

        Connect();
    }

    private void ChangeSubState(bool state)
    {
        for (int i = 0; i < _regions.Count; i++)
        {
            if (state)
            {
                _regions[i].ChangeSubState(state: true);
                // Removing before adding keeps a single subscription when this runs twice.
                _regions[i].ValueChanged -= OnRegionValueChanged;
                _regions[i].ValueChanged += OnRegionValueChanged;
            }
            else
            {
                _regions[i].ChangeSubState(state: false);
                _regions[i].ValueChanged -= OnRegionValueChanged;
            }
        }
    }

    private bool NoEnabledRegionsCheck(RegionToggle lastChanged)
    {
        int enabledRegions = 0;
        for (int i = 0; i < _regions.Count; i++)
        {
            if (_regions[i].Toggle.isOn)
            {
                enabledRegions++;
            }
        }
        // The last toggle switched off is turned back on. Setting isOn fires its callback again,
        // so OnRegionValueChanged runs with true, keeps the region enabled and pings; the outer
        // call then sees false and stops.
        if (enabledRegions == 0)
        {
            lastChanged.Toggle.isOn = true;
            return false;
        }
        return true;
    }

    private void OnRegionValueChanged(bool state, RegionToggle regionToggle)
    {
        if (!NoEnabledRegionsCheck(regionToggle))
        {
            return;
        }
        regionToggle.Region.Enabled = state;

        Ping();
    }

    private void Update()
    {
        if (!_searchActive)
        {
            return;
        }

        // Timeout: connect with whatever pings have arrived; late replies do nothing because
        // Connect clears _searchActive.
        if (_passedTime >= _searchTime)
        {
            Connect();
            return;
        }

        _passedTime += Time.deltaTime;
    }

    private void Ping()
    {
        // Stops any connection attempt and the previous round's coroutines, so their results
        // cannot overwrite this round's values.
        Disconnect();
        StopAllCoroutines();
        _passedTime = 0f;
        _searchActive = true;

        for (int i = 0; i < _regions.Count; i++)
        {
            if (_regions[i].Region.Enabled)
            {
                _regions[i].Region.LastPing = -1;
                // Index copy for the lambda; capturing i would see its value after the loop ends.
                int curId = i;
                StartCoroutine(WaitPingCoroutine(_regions[i].Region.Ip, ping =>
                {
                    _regions[curId].Region.LastPing = ping;
                    if (_searchActive && AllPingReceived())
                    {
                        Connect();
                    }
                }));
            }
        }
    }

    private bool AllPingReceived()
    {
        for (int i = 0; i < _regions.Count; i++)
        {
            if (_regions[i].Region.Enabled && _regions[i].Region.LastPing == -1)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Choose best region and try connect.
    /// </summary>
    private void Connect()
    {
        _passedTime = 0f;
        _searchActive = false;

        // Pings of 999 ms or more never win. Example: enabled regions with pings 40, 120 and -1
        // select the 40 ms region; if all are -1, a new ping round starts.
        int bestPing = 999;
        int bestPingId = -1;

        for (int i = 0; i < _regions.Count; i++)
        {
            if (_regions[i].Region.Enabled && _regions[i].Region.LastPing != -1)
            {
                int curPing = _regions[i].Region.LastPing;
                if (curPing < bestPing)
                {
                    bestPing = curPing;
                    bestPingId = i;
                }
            }
        }

        if (bestPingId == -1)
        {
            Ping();
            return;
        }

        ConnectTo(_regions[bestPingId].Region);
    }

    private void Disconnect()
    {
        Logger.Log($"{_logStart} Disconnecting!");
        if (Connector != null)
        {
            Connector.StopConnectionProcess();
        }
    }

    private void ConnectTo(RegionInfo region)
    {
        _regionView.text = region.name;
        _curRegion = region;
        string ip = region.Ip;
        int port = Connector.ServerPort;

        Connector.SetIpAddress(ip);
        Connector.StartConnection(ip, port, 5);
    }

    private IEnumerator WaitPingCoroutine(string address, Action<int> callback)
    {
        // Polled once per frame until the Unity Ping reports isDone, then its time is passed on.
        Ping ping = new Ping(address);
        while (!ping.isDone)
        {
            yield return null;
        }

        if (ping.isDone)
        {
            callback?.Invoke(ping.time);
        }
        else
        {
            Logger.Log($"{_logStart} Ping {address} was not completed successfully!");
        }
    }

    public void Enable()
    {
        // Only acts when disabled; disconnecting first and then setting enabled makes OnEnable
        // start a new search.
        if (enabled)
        {
            return;
        }

        Disconnect();
        enabled = true;
    }

    public void Disable()
    {
        // OnDisable then removes the connection-failure and toggle handlers.
        Disconnect();
        enabled = false;
    }

    [Serializable]
    public class RegionToggle
    {
        public Toggle Toggle;
        public RegionInfo Region;
        public event UnityAction<bool, RegionToggle> ValueChanged;

        public void ChangeSubState(bool state)
        {
            if (state)
            {
                Toggle.onValueChanged.AddListener(OnToggleValueChanged);
            }
            else
            {
                Toggle.onValueChanged.RemoveListener(OnToggleValueChanged);
            }
        }

        private void OnToggleValueChanged(bool state)
        {
            ValueChanged?.Invoke(state, this);
        }
    }
}
