using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

/// <summary>
/// This class periodically sends a message to a server and updates a text component with the server's response. 
/// The message is used to fetch the number of logged players of the game.
/// </summary>
public class OnlinePlayersCounter : MonoBehaviour
{
    [SerializeField] private TMP_Text _text; // Text component to display the server response
    [SerializeField] private char _numberSymbol; // Symbol to be replaced by the number of online players in the text
    [SerializeField] private float _updateDelay; // Delay between each update request sent to the server

    private const string _logStart = "[OnlinePlayersCounter]";

    private const float _startDelay = 1f; // Delay before the first update request is sent
    private float _curDelay; // Current delay value
    private bool _timerActive = false; // Whether the timer is currently active
    private float _passedTime = 0f; // Time that has passed since the last update request was sent

    private string[] _startTextParts; // Parts of the original text split by the number symbol
    private string _startText; // Original text of the text component

    /// <summary>
    /// The capture group makes Regex.Split keep the symbol as its own part. For example, "Players:
    /// # online" with '#' gives ["Players: ", "#", " online"]. _startText is kept so a disconnect
    /// can restore it.
    /// </summary>
    private void Awake()
    {
        // Save the original text and split it by the number symbol
        _startText = _text.text;
        string pattern = $"({_numberSymbol})";
        _startTextParts = Regex.Split(_text.text, pattern);
    }

    /// <summary>
    /// If the connection opened before this listener was added, the event has already fired, so the
    /// timer is started directly.
    /// </summary>
    private void Start()
    {
        // Listen for connection events
        if (ClientToMasterConnector.Instance != null)
        {
            ClientToMasterConnector.Instance.OnConnectionOpenEvent.AddListener(OnConnected);
            ClientToMasterConnector.Instance.OnConnectionCloseEvent.AddListener(OnDisconnected);
        }

        // If already connected, start the timer
        if (Mst.Connection.IsConnected && !_timerActive)
            OnConnected();
    }

    private void OnDestroy()
    {
        // Remove connection event listeners
        if (ClientToMasterConnector.Instance != null)
        {
            ClientToMasterConnector.Instance.OnConnectionOpenEvent.RemoveListener(OnConnected);
            ClientToMasterConnector.Instance.OnConnectionCloseEvent.RemoveListener(OnDisconnected);
        }
    }

    /// <summary>
    /// Called when a connection is successfully opened. Starts the timer for periodic updates.
    /// </summary>
    private void OnConnected()
    {
        _timerActive = true;
        _passedTime = 0f;
        _curDelay = _startDelay;
    }

    /// <summary>
    /// Called when a connection is closed. Resets the text component and stops the timer for periodic updates.
    /// </summary>
    private void OnDisconnected()
    {
        _timerActive = false;
        _passedTime = 0f;
        _text.text = _startText;
    }

    /// <summary>
    /// Inside FixedUpdate, Time.deltaTime returns the fixed timestep. The first request goes out
    /// after _startDelay (1s), then every _updateDelay. The tick that passes the threshold resets
    /// the time without adding to it. While disconnected, the timer keeps running but sends
    /// nothing.
    /// </summary>
    private void FixedUpdate()
    {
        if (!_timerActive) return;

        if (_passedTime > _curDelay)
        {
            _passedTime = 0f;
            _curDelay = _updateDelay;

            if (Mst.Connection.IsConnected)
                SendRequestMessage();
        }
        else
        {
            _passedTime += Time.deltaTime;
        }
    }

    /// <summary>
    /// Sends a request message to the server to fetch the number of logged players of the game.
    /// </summary>
    private void SendRequestMessage()
    {
        // Op code of the request for the number of online players
        const ushort requestOnlinePlayersOpCode = 101;

        // Create a new message with the request message type
        IOutgoingMessage msg = MessageHelper.Create(requestOnlinePlayersOpCode);
        // Send the message to the server and handle the response in a callback function
        Mst.Connection.SendMessage(msg, ServerResponseCallback);
    }

    /// <summary>
    /// Handles the server response to the request message and updates the text component with the received information.
    /// </summary>
    /// <param name="status">The status of the response.</param>
    /// <param name="response">The response message from the server.</param>
    private void ServerResponseCallback(ResponseStatus status, IIncomingMessage response)
    {
        // Any other status leaves the last shown count unchanged.
        if (status == ResponseStatus.Default || status == ResponseStatus.Success)
        {
            // Get the number of online players from the response message
            int rep = response.AsInt();
            // Update the text component with the received information
            _text.text = ProcessResponse(rep);
        }
    }

    /// <summary>
    /// Empty parts come from a symbol at the start or end of the text and are skipped. The number
    /// is padded with spaces: 12 gives "Players:  12  online".
    /// </summary>
    private string ProcessResponse(int response)
    {
        // Initialize an empty string to build the new text
        string newText = string.Empty;

        // Loop through the parts of the original text that were split by the number symbol
        for (int i = 0; i < _startTextParts.Length; i++)
        {
            // If the current part is not empty
            if (_startTextParts[i].Length != 0)
            {
                // If the current part is the number symbol, replace it with the number
                if (_startTextParts[i][0] == _numberSymbol)
                    newText += " " + response.ToString() + " ";
                // Otherwise, add the part to the new text
                else
                    newText += _startTextParts[i];
            }
        }

        // Return the new text
        return newText;
    }
}
