/*
 * A tab that fills a fixed pool of FriendView rows with accepted friends or pending requests from
 * the Friends service. Refresh hides every row, drops its subscriptions and requests entries.
 * RefreshList then shows and initialises one row per entry by index and subscribes again. Row
 * events drive invites, removals, accepts and denies, and rows reported online move to the top. An
 * invite first resolves the target's master-server id through Auth, then sends it with the party
 * id under message code 120.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using Xsolla.UserAccount;

public class FriendsTab : Tab
{
    public enum TabType
    {
        Added = 0,
        Pending = 1
    }

    [SerializeField] private TabType _type;
    [SerializeField] private bool _fill;

    private const string _logStart = "[FriendsTab]";
    private const ushort _roomInviteMsgCode = 120;

    [SerializeField] private List<FriendView> _views = new List<FriendView>();

    /// <summary>
    /// Set by Refresh and cleared when the list arrives, so further Refresh calls made while a
    /// request is pending are ignored.
    /// </summary>
    private bool _refreshing;

    public TabType Type => _type;

    public override void Refresh()
    {
        if (_refreshing)
            return;

        _refreshing = true;

        // Rows are cleared before the request, so the tab stays empty until the reply comes.
        ResetList();

        // The pool size is passed with the search type. RefreshList fills one row per returned
        // entry, using the entry index as the row index.
        if (_type == TabType.Added)
            Friends.Instance.GetUserFriends(FriendsSearchType.Added, _views.Count, RefreshList);
        else
            Friends.Instance.GetUserFriends(FriendsSearchType.Pending, _views.Count, RefreshList);
    }

    private void ResetList()
    {
        for (int i = 0; i < _views.Count; i++)
        {
            UnsubFromEvents(_views[i]);
            _views[i].gameObject.SetActive(false);
        }
    }

    private void RefreshList(UserFriends friends)
    {
        _refreshing = false;

        // _refreshing is cleared before this check, so a tab hidden while waiting drops the result
        // but can still refresh later.
        if (!Active)
            return;

        for (int i = 0; i < friends.relationships.Count; i++)
        {
            var friend = _views[i];
            friend.gameObject.SetActive(true);
            friend.Init(friends.relationships[i]);
            // ResetList unsubscribes every row first, so each row holds one set of handlers and no
            // event is handled twice.
            SubForEvents(friend);
        }
    }

    public void UpdateInviteBtn()
    {
        // Only the accepted-friends tab updates invite buttons; pending tabs skip this.
        if (_type != TabType.Added)
            return;

        for (int i = 0; i < _views.Count; i++)
        {
            // Only active rows are updated; hidden rows may hold old friend data or none.
            if (_views[i].gameObject.activeInHierarchy)
            {
                _views[i].UpdateInviteBtnState();
            }
        }
    }

    public void UpdatePresence()
    {
        for (int i = 0; i < _views.Count; i++)
        {
            if (_views[i].gameObject.activeInHierarchy)
            {
                _views[i].UpdatePresence();
            }
        }
    }

    private void SubForEvents(FriendView view)
    {
        view.InviteHappened += OnInviteHappened;
        view.RemoveFriendHappened += OnRemoveHappened;
        view.AcceptRequestHappened += OnAcceptHappened;
        view.DenyRequestHappened += OnDenyHappened;
        view.PresenceUpdateHappened += OnPresenceUpdateHappened;
    }

    private void UnsubFromEvents(FriendView view)
    {
        view.InviteHappened -= OnInviteHappened;
        view.RemoveFriendHappened -= OnRemoveHappened;
        view.AcceptRequestHappened -= OnAcceptHappened;
        view.DenyRequestHappened -= OnDenyHappened;
        view.PresenceUpdateHappened -= OnPresenceUpdateHappened;
    }

    private void OnPresenceUpdateHappened(FriendView view, bool online)
    {
        // Online rows move to the first sibling slot. Rows going offline keep their place.
        if (online)
            view.transform.SetSiblingIndex(0);
    }

    private void OnInviteHappened(UserFriend userFriend, FriendView view)
    {
        void ShowMessage(string msg)
        {
            PlayerNotifier.Instance.AddMessageNotification(msg);
        }

        // Invites are refused with a notification while matchmaking runs or while the party is
        // full.
        if (ClientMasterInteractor.Instance.SearchInProgress)
        {
            ShowMessage("Couldn't invite. Matchmaking is active");
            return;
        }

        if (PlayerParty.ExistsAndInitialized && PlayerParty.Instance.IsFull)
        {
            ShowMessage("Couldn't invite. Party is full");
            return;
        }

        // The target's master-server id is resolved first, and SendInviteRequest receives it as
        // the callback.
        Auth.Instance.GetUserMstID(userFriend.user.id, SendInviteRequest);

        Logger.Log(_logStart + " OnInviteHappened! Target user: " + userFriend.user.nickname);
    }

    private void SendInviteRequest(int id)
    {
        // The message format is '<target id>;<party id>'. For example, target 42 with party 7
        // gives '42;7'.
        string msg = id.ToString() + ";" + PlayerParty.Instance.Id.ToString();

        Logger.Log(_logStart + " [SendInviteRequest] msg: " + msg);

        Mst.Connection.SendMessage(_roomInviteMsgCode, msg, OnInviteRequestCallback);
    }

    private void OnInviteRequestCallback(ResponseStatus status, IIncomingMessage response)
    {
        // Success shows nothing. Failed shows the server's reply text, and any other status shows
        // a generic message.
        if (status == ResponseStatus.Success)
            return;

        string message = "Couldn't invite. ";

        if (status == ResponseStatus.Failed)
            message += response.AsString();
        else
            message += "Something went wrong. Try again later";

        PlayerNotifier.Instance.AddMessageNotification(message);
    }

    private void OnRemoveHappened(UserFriend userFriend, FriendView view)
    {
        Logger.Log(_logStart + " OnRemoveHappened! Target user: " + userFriend.user.nickname);

        Friends.Instance.RemoveFriend(userFriend.user.id);
        // The row is hidden as soon as the request is made, without waiting for the service's
        // result.
        view.gameObject.SetActive(false);
    }

    private void OnAcceptHappened(UserFriend userFriend, FriendView view)
    {
        Logger.Log(_logStart + " OnAcceptHappened! Target user: " + userFriend.user.nickname);

        Friends.Instance.AcceptFriendInvite(userFriend.user.id);
        // As with removal, the row is hidden straight away. A later Refresh rebuilds the list from
        // the service.
        view.gameObject.SetActive(false);
    }

    private void OnDenyHappened(UserFriend userFriend, FriendView view)
    {
        Logger.Log(_logStart + " OnDenyHappened! Target user: " + userFriend.user.nickname);

        Friends.Instance.DenyFriendInvite(userFriend.user.id);
        view.gameObject.SetActive(false);
    }
}
