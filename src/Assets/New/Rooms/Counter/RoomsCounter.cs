/*
 * Shows how many rooms exist per game mode while connected to the master server. Connecting starts
 * a FixedUpdate timer that sends a GetRoomsCount request after 1 second, then every _updateDelay
 * seconds. Each successful reply is a ';'-separated list of counts in the order of the
 * GameMode.Modes enum. The counts fill _modeCounts. The total and the two ordered per-view lists
 * are then written into text templates captured in Awake, replacing the count symbol.
 * Disconnecting stops the timer and restores the templates.
 */
using MasterServerToolkit.Networking;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Utils;

public class RoomsCounter : MonoBehaviour
{
    /// <summary>
    /// Awake seeds this with 0 for every mode, so lookups from the Order lists always find a key.
    /// </summary>
    private readonly Dictionary<GameMode.Modes, int> _modeCounts = new Dictionary<GameMode.Modes, int>();
    [SerializeField] private TMP_Text _countView;
    [SerializeField] private ModesCountView _publicCount;
    [SerializeField] private ModesCountView _rankedCount;
    /// <summary>
    /// The placeholder character in the label texts; each occurrence is replaced by one count.
    /// </summary>
    [SerializeField] private char _countSymbol;
    [SerializeField] private float _updateDelay;
    
    private const float _startDelay = 1f;
    private const string _logStart = "[RoomsCounter]";
    private float _curDelay;
    private bool _timerActive;
    private float _passedTime;
    private string _startText;
    private string _publicStartText;
    private string _rankedStartText;
    private void Awake()
    {
        // The templates must be kept because ProcessResponse consumes the placeholders, and the
        // live text has none left after the first update.
        _startText = _countView.text;
        if (_publicCount.View != null) 
        {
            _publicStartText = _publicCount.View.text;
        }
        if (_rankedCount.View != null)
        {
            _rankedStartText = _rankedCount.View.text;
        }
        foreach (GameMode.Modes mode in Enum.GetValues(typeof(GameMode.Modes)))
        {
            _modeCounts.Add(mode, 0);
        }
    }

    private void Start()
    {
        if(ClientToMasterConnector.Instance != null)
        {
            ClientToMasterConnector.Instance.OnConnectionOpenEvent.AddListener(OnConnected);
            ClientToMasterConnector.Instance.OnConnectionCloseEvent.AddListener(OnDisconnected);
        }
        // The open event may have fired before this subscribed, so an existing connection starts
        // the timer directly.
        if(Mst.Connection.IsConnected && !_timerActive) 
        {
            OnConnected();
        }
    }

    private void OnDestroy()
    {
        if (ClientToMasterConnector.Instance != null)
        {
            ClientToMasterConnector.Instance.OnConnectionOpenEvent.RemoveListener(OnConnected);
            ClientToMasterConnector.Instance.OnConnectionCloseEvent.RemoveListener(OnDisconnected);
        }
    }

    private void OnConnected() 
    {
        _timerActive = true;
        _passedTime = 0f;
        _curDelay = _startDelay;
    }

    private void OnDisconnected() 
    {
        _timerActive = false;
        _passedTime = 0;
        _countView.text = _startText;
        if (_publicCount.View != null) 
        {
            _publicCount.View.text = _publicStartText;
        }
        if (_rankedCount.View != null) 
        {
            _rankedCount.View.text = _rankedStartText;
        }
    }

    private void FixedUpdate()
    {
        if (!_timerActive) 
        { 
            return; 
        }
        // Time is added only when no request fires. Inside FixedUpdate, Time.deltaTime is the
        // fixed step.
        if(_passedTime > _curDelay) 
        {
            _passedTime = 0f;
            _curDelay = _updateDelay;
            if(Mst.Connection.IsConnected) 
            { 
                SendRequestMessage(); 
            }
        }else
        {
            _passedTime += Time.deltaTime;
        }
    }

    private void SendRequestMessage() 
    {
        var msg = MessageHelper.Create(MessageCode.GetRoomsCount);
        msg.AckRequestId = (int)Mst.Connection.Peer.Id;
        Mst.Connection.SendMessage(msg, OnGetRoomsCountCallback);
    }

    private void OnGetRoomsCountCallback(ResponseStatus status, IIncomingMessage response) 
    {
        if (status == ResponseStatus.Success) 
        {
            UpdateInfo(response.AsString());
        }
    }

    private void UpdateInfo(string counts) 
    {
        // A reply of "5;0;2" with three modes sets them to 5, 0 and 2 in enum order. An entry that
        // fails to parse keeps the mode's previous count.
        string[] parsedCounts = counts.Split(";", StringSplitOptions.None);
        int index = 0;
        foreach (GameMode.Modes mode in Enum.GetValues(typeof(GameMode.Modes)))
        {
            if (int.TryParse(parsedCounts[index], out int dumcount))
            {
                _modeCounts[mode] = dumcount;
            }
            index++;
        }
        // The total over every mode, shown in _countView.
        int intamount = 0;
        foreach(var item in _modeCounts.Values) 
        {
            intamount += item;
        }
        int[] publicCounts = new int[_publicCount.Order.Count];
        for(int i = 0; i < _publicCount.Order.Count; i++) 
        {
            publicCounts[i] = _modeCounts[_publicCount.Order[i]];
        }
        int[] rankedCounts = new int[_rankedCount.Order.Count];
        for (int i = 0; i < _rankedCount.Order.Count; i++)
        {
            rankedCounts[i] = _modeCounts[_rankedCount.Order[i]];
        }
        _countView.text = ProcessResponse(_startText, _countSymbol , intamount);
        if (_publicCount.View != null)
        {
            _publicCount.View.text = ProcessResponse(_publicStartText, _countSymbol, publicCounts);
        }
        if (_rankedCount.View != null)
        {
            _rankedCount.View.text = ProcessResponse(_rankedStartText, _countSymbol, rankedCounts);
        }
    }

    private string ProcessResponse(string txt, char targetSymbol ,params int[] args) 
    {
        for(int i = 0; i < args.Length; i++) 
        {
            // Each pass fills the first remaining placeholder, so "# public, # ranked" with [4, 2]
            // becomes "4 public, 2 ranked".
            int index = txt.IndexOf(targetSymbol);
            txt = txt.Substring(0, index) + args[i].ToString() + txt.Substring(index + 1);
        }
        return txt;
    }
    /// <summary>
    /// Pairs a label with the modes whose counts fill its placeholders, in this order.
    /// </summary>
    [Serializable]
    public class ModesCountView 
    {
        public TMP_Text View;
        public List<GameMode.Modes> Order = new List<GameMode.Modes>();
    }
    [Serializable]
    public class ModesCountPair 
    {
        public GameMode.Modes Mode;
        public int Count;
    }
}
