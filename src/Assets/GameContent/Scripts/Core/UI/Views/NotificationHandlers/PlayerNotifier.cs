/*
 * A singleton kept across scene loads that collects notifications in a queue and hands them to the
 * registered viewer. Friend requests and party invites arrive as server messages through handlers
 * registered in Awake. Plain text notices are wrapped into local messages with the event opcode.
 * Update passes at most one message per frame, and only when a viewer is registered and can show,
 * so messages wait in order until then.
 */
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using UnityEngine;

public class PlayerNotifier : MonoBehaviour
{
    public static PlayerNotifier Instance { get; private set; }

    private const string _logStart = "[PlayerNotifier]";

    private const ushort FriendRequestOpCode = 113;
    private const ushort EventMessageOpCode = 117;
    private const ushort PartyInviteRequestOpCode = 121;

    private readonly Queue<IIncomingMessage> _notifications = new();

    private NotificationViewer _playerViewer;

    private IPacketHandler _friendRequestHandler;
    private IPacketHandler _inviteRequestHandler;

    void Awake()
    {
        // A later copy destroys itself before registering handlers, so only one instance handles
        // server messages.
        if (Instance != null)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);

        _friendRequestHandler = Mst.Connection.RegisterMessageHandler(FriendRequestOpCode, FriendRequestCallback);
        _inviteRequestHandler = Mst.Connection.RegisterMessageHandler(PartyInviteRequestOpCode, PartyInviteRequestCallback);
    }

    void OnDestroy()
    {
        // Handlers are removed only if they were registered; a destroyed duplicate never
        // registered any.
        if (_friendRequestHandler != null)
        {
            Mst.Connection.RemoveMessageHandler(_friendRequestHandler);
        }

        if (_inviteRequestHandler != null)
        {
            Mst.Connection.RemoveMessageHandler(_inviteRequestHandler);
        }
    }

    public void Subscribe(NotificationViewer viewer)
    {
        Logger.Log($"{_logStart} Initialized!");
        _playerViewer = viewer;
    }

    public void Unsubscribe()
    {
        Logger.Log($"{_logStart} Stopped!");
        _playerViewer = null;
    }

    void Update()
    {
        if (_notifications.Count == 0)
        {
            return;
        }

        if (_playerViewer == null)
        {
            return;
        }

        if (!_playerViewer.CanShow)
        {
            return;
        }
        
        Logger.Log($"{_logStart} Notifying player viewer!");
        _playerViewer.Notify(_notifications.Dequeue());
    }

    private void FriendRequestCallback(IIncomingMessage msg)
    {
        Logger.Log($"{_logStart} Adding friend request to notifications queue!");
        _notifications.Enqueue(msg);
    }

    private void PartyInviteRequestCallback(IIncomingMessage msg)
    {
        // Party invites are dropped when Utils.IsClient is set, or when the player is already in a
        // party of more than one.
        if (Utils.IsClient)
        {
            return;
        }
        
        if (PlayerParty.ExistsAndInitialized && PlayerParty.Instance.PlayersCount > 1)
        {
            return;
        }
        
        Logger.Log($"{_logStart} Adding party invite to notifications queue!");
        _notifications.Enqueue(msg);
    }

    public static void AddNotification(string message)
    {
        Instance.AddMessageNotification(message);
    }

    public void AddMessageNotification(string message)
    {
        byte[] data = message.ToBytes();
        // The text becomes a message with the event opcode, so the viewer picks the view mapped to
        // that opcode and reads the text back with AsString.
        IIncomingMessage msg = new IncomingMessage(EventMessageOpCode, 0, data, DeliveryMethod.Reliable, null);

        _notifications.Enqueue(msg);
    }

    [ContextMenu("AddTestNotification")]
    void AddTestNotification()
    {
        // Queues a friend request with a one-byte payload, which tries the friend view without a
        // server message.
        IIncomingMessage msg = new IncomingMessage(FriendRequestOpCode, 0, new byte[1], DeliveryMethod.Reliable, null);

        _notifications.Enqueue(msg);
    }
}
