/*
 * Shows the ping to the server address in a label, refreshed about every _updateDelay seconds on
 * clients.
 */
using System;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class PingCalculator : MonoBehaviour
{
    [SerializeField] private Player _player;
    [SerializeField] private TMP_Text _label;
    [SerializeField] private float _updateDelay;

    private Ping _ping;
    private string _address;
    private float _passedTime;

    private void Start()
    {
        _label.text = String.Empty;
        
        if (NetworkManager.Singleton != null)
        {
            var transport = (Unity.Netcode.Transports.UTP.UnityTransport)
                NetworkManager.Singleton.NetworkConfig.NetworkTransport;
            _address = transport.ConnectionData.Address;
            _ping = new Ping(_address);

        }
    }

    private void FixedUpdate()
    {
        if (Utils.IsNotClient) 
            return;
        
        // A new Ping starts each period whether or not the previous one has finished. An
        // unfinished ping is dropped, and the label keeps its older value.
        if (_passedTime > _updateDelay)
        {
            if (_ping.isDone)
                _label.text = "Ping: " + _ping.time;
            _passedTime = 0f;
            _ping = new Ping(_address);
        }

        _passedTime += Time.deltaTime;
    }
}
