/*
 * Shows notifications for the local player one at a time. It registers with the notifier
 * singleton, which calls Notify when CanShow allows. Notify picks a view prefab by the message
 * opcode, creates and shows it, and stays busy until that view is destroyed.
 */
using System;
using System.Collections.Generic;
using MasterServerToolkit.Networking;
using UnityEngine;
using UnityEngine.Events;

public class NotificationViewer : MonoBehaviour
{
    /// <summary>
    /// Maps an opcode to the view prefab used for messages with that code.
    /// </summary>
    [Serializable]
    public class NotificationType
    {
        public OperationCodes Code;
        public NotificationView View;
    }

    [SerializeField] Player _player;
    [SerializeField] Transform _followPoint;
    [SerializeField] Transform _hidePoint;

    [SerializeField] List<NotificationType> _notificationTypes = new();

    public bool CanShow
    {
        get
        {
            // Nothing new is shown while a notification is on screen, during a player transition
            // or during a round.
            return !_busy && !_player.InTransition && !_inRound;
        }
    }

    private const string _logStart = "[NotificationViewer]";

    private bool _busy;
    private bool _inRound;

    void Start()
    {
        // Only the local or offline player's viewer registers, so copies belonging to other
        // players never receive notifications.
        if (!_player.IsLocalOrOffline)
        {
            return;
        }

        if (PlayerNotifier.Instance != null)
        {
            PlayerNotifier.Instance.Subscribe(this);
        }
    }

    void OnDestroy()
    {
        if (!_player.IsLocalOrOffline)
        {
            return;
        }

        if (PlayerNotifier.Instance != null)
        {
            PlayerNotifier.Instance.Unsubscribe();
        }
    }

    public void OnModeQuitHappened()
    {
        // Quitting a mode unregisters the viewer in the same way destroying it does.
        OnDestroy();
    }

    public void Notify(IIncomingMessage msg)
    {
        OperationCodes code = (OperationCodes)msg.OpCode;
        Logger.Log($"{_logStart} Notified with {code}:{msg.AsString()}");

        // Busy is set before the lookup. An unknown code clears it again, so one bad message is
        // dropped without blocking the rest of the queue.
        _busy = true;

        if (TryGetViewForCode(code, out NotificationView viewPrefab))
        {
            NotificationView viewObject = Instantiate(viewPrefab, transform);
            viewObject.Init(_followPoint, _hidePoint, msg);
            viewObject.Show();

            viewObject.Destroying += OnNotificationDestroying;
        }
        else
        {
            Logger.LogError($"{_logStart} Couldn't find view for {code} code!", this);
            _busy = false;
            return;
        }
    }

    private void OnNotificationDestroying(NotificationView notification)
    {
        notification.Destroying -= OnNotificationDestroying;

        _busy = false;
    }

    private bool TryGetViewForCode(OperationCodes code, out NotificationView view)
    {
        view = null;

        // When codes repeat in the list, the first matching entry wins.
        for (int i = 0; i < _notificationTypes.Count; i++)
        {
            if (_notificationTypes[i].Code == code)
            {
                view = _notificationTypes[i].View;
                return true;
            }
        }

        return false;
    }

    public void UpdateInRoundState(bool value)
    {
        _inRound = value;
    }
}
