/*
 * Lets the player cycle through the configured regions and connect the master-server client to the
 * chosen one, or to a typed community IP. Each region change stops any running connection and
 * updates the name label and pointer highlight at once. It also arms a timer, and Update connects
 * only after _switchDelay seconds pass with no further change. Start restores the region whose
 * name an earlier Connect saved; if the client is already connected, Start only refreshes the
 * view. _curId indexes both _regions.Regions and _regionPointers, so the two lists must be in the
 * same order.
 */
using DG.Tweening;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using MasterServerToolkit.MasterServer;
using NaughtyAttributes;
public class RegionSwitcher : MonoBehaviour
{
    /// <summary>
    /// Pointer i marks region i. Awake takes the first pointer's colour as the unhighlighted
    /// colour, so this list needs at least one entry.
    /// </summary>
    [SerializeField] private List<TMP_Text> _regionPointers = new List<TMP_Text>();
    [Expandable][SerializeField] private RegionsInfo _regions;
    [SerializeField] private InputActionAsset _xri;
    [SerializeField] private TMP_Text _regionView;
    [SerializeField] private StatusViewDot _statusView;
    [SerializeField] private float _switchDelay;
    [SerializeField] private float _switchAnimDuration;
    [SerializeField] private float _switchScaleMultiplier;
    [SerializeField] private AnimationCurve _switchCurve;
    [SerializeField] private TMP_InputField _communityIp;
    private int _curId;
    private RegionInfo _currentRegion;
    private float _switchPassedTime;
    private bool _switchInProgress;
    private Color _pointersStartColor;
    private ClientToMasterConnector Connector => ClientMasterInteractor.Instance.Connector;
    private void Awake()
    {
        _pointersStartColor = _regionPointers[0].color;
        _xri.Enable();
    }

    private void Start()
    {
        _communityIp.onSubmit.AddListener(OnCommunityIpSubmitHappened);
        _curId = 0;
        // Falls back to index 0 when nothing is saved or the saved name matches no region.
        if (DataSerializer.TryLoadValue(GeneralSettings.RegionName, out string savedRegion)) 
        {
            for (int i = 0; i < _regions.Regions.Count; i++)
            {
                if (_regions.Regions[i].Name == savedRegion)
                {
                    _curId = i;
                    break;
                }
            }
        }
        // An existing connection is left alone, because going through SetCurrentRegion would stop
        // it and reconnect after the delay.
        if (ClientMasterInteractor.Instance != null && Connector.Connection.IsConnected)
        {
            UpdateView(_regions.Regions[_curId]);
        }
        else
        {
            SetCurrentRegion(_regions.Regions[_curId]);
        }
    }

    private void OnDestroy()
    {
        _communityIp.onSubmit.RemoveListener(OnCommunityIpSubmitHappened);
    }

    public void OnActionTriggered()
    {
        _curId++;
        // Wraps around, so with three regions index 2 advances to 0.
        if (_curId >= _regions.Regions.Count)
        {
            _curId = 0;
        }
        SetCurrentRegion(_regions.Regions[_curId]);
    }

    private void SetCurrentRegion(RegionInfo value)
    {
        // Compares references, so cycling a one-region list selects the same object again and does
        // nothing.
        if(value == _currentRegion) 
        { 
            return; 
        }
        _currentRegion = value;
        OnRegionChanged();
    }

    private void OnRegionChanged()
    {
        StopConnection();
        _switchPassedTime = 0f;
        _switchInProgress = true;
        UpdateView(_currentRegion);
    }

    private void Update()
    {
        if(!_switchInProgress) 
        { 
            return; 
        }
        // The check runs before time is added, so with a delay of 0 the connect happens on the
        // next frame after the change. Each new change resets the timer and restarts the wait.
        if( _switchPassedTime >= _switchDelay) 
        { 
            _switchPassedTime = 0f;
            _switchInProgress = false;
            Connect(_currentRegion.Ip);
        }
        _switchPassedTime += Time.deltaTime;
    }

    private void StopConnection()
    {
        if (ClientMasterInteractor.Instance == null)
        {
            return;
        }
        Connector.StopConnectionProcess();
    }

    private void Connect(string ip)
    {
        string ipAddress = ip;
        int serverPort = Connector.ServerPort;
        Connector.SetIpAddress(ipAddress);
        Connector.StartConnection(ipAddress, serverPort);
        // Only region connects are remembered, so a community IP that differs from the current
        // region's IP is not saved.
        if (_currentRegion != null && ip == _currentRegion.Ip)
        {
            DataSerializer.Save(GeneralSettings.RegionName,_currentRegion.Name);
        }
    }

    private void OnCommunityIpSubmitHappened(string ip)
    {
        Utils.W1(()=> 
        {
            StopConnection();
            // -1 matches no pointer, so every pointer goes back to its start colour.
            UpdateRegionPointers(-1);
            Connect(ip);
        });
    }

    private void UpdateView(RegionInfo info)
    {
        _regionView.text = info.Name;
        UpdateRegionPointers(_curId);
    }

    private void UpdateRegionPointers(int curId) 
    {
        for (int i = 0; i < _regionPointers.Count; i++)
        {
            var color = _pointersStartColor;
            if (curId == i)
            {
                
                _statusView.UpdateView(_regionPointers[i]);
                color = Color.green;
                Vector3 defSize = _regionPointers[i].transform.localScale;
                // Pops the pointer to a larger scale, then tweens it back. With scale 1 and
                // multiplier 1.2 it jumps to 1.2 and eases to 1 over _switchAnimDuration along
                // _switchCurve.
                _regionPointers[i].transform.localScale = defSize * _switchScaleMultiplier;
                _regionPointers[i].transform.DOScale(defSize, _switchAnimDuration).SetEase(_switchCurve);
                
            }
            _regionPointers[i].color = color;
        }
    }
}
