/*
 * One row in a friends list. Init stores the friend, shows the nickname, then refreshes the online
 * colour, the invite button and the presence, in that order. Presence is fetched through Auth for
 * the friend's id and forwarded to the master server under message code 115. The first byte of the
 * reply decides online or offline. Each presence update raises PresenceUpdateHappened, and the
 * four action handlers only raise events carrying the friend and this view, leaving the work to
 * the listener.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xsolla.Auth;
using Xsolla.Core;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;

public class FriendView : MonoBehaviour
{
    [SerializeField] private TMP_Text _nickname;
    [SerializeField] private Image _onlineState;
    [SerializeField] private Color _onlineColor;
    [SerializeField] private Color _offlineColor;
    [SerializeField] private Button _inviteBtn;

    private const string _logStart = "[FriendView]";
    private const ushort _presenceMsgCode = 115;

    public event UnityAction<Xsolla.UserAccount.UserFriend, FriendView> InviteHappened;
    public event UnityAction<Xsolla.UserAccount.UserFriend, FriendView> RemoveFriendHappened;
    public event UnityAction<Xsolla.UserAccount.UserFriend, FriendView> AcceptRequestHappened;
    public event UnityAction<Xsolla.UserAccount.UserFriend, FriendView> DenyRequestHappened;
    public event UnityAction<FriendView, bool> PresenceUpdateHappened;

    private Xsolla.UserAccount.UserFriend _userFriend;

    public void Init(Xsolla.UserAccount.UserFriend userFriend)
    {
        _userFriend = userFriend;
        _nickname.text = userFriend.user.nickname;
        
        UpdateOnlineState();
        UpdateInviteBtnState();
        UpdatePresence();
    }

    private void UpdateOnlineState()
    {
        // _inviteBtn is optional, so rows without a button still get their colour and event.
        bool online = _userFriend.IsOnline();
        _onlineState.color = online ? _onlineColor : _offlineColor;

        if (_inviteBtn != null)
            _inviteBtn.interactable = online;

        PresenceUpdateHappened?.Invoke(this, online);
    }

    public void UpdateInviteBtnState()
    {
        if (_inviteBtn == null)
            return;
        
        // The button is shown only when a party exists, is initialised and this player hosts it.
        // Any failed check hides it.
        bool active = true;
        
        if (PlayerParty.Instance == null)
            active = false;
        else if (!PlayerParty.Instance.Initialized)
            active = false;
        else if (!PlayerParty.Instance.IsHost)
            active = false;
        
        _inviteBtn.gameObject.SetActive(active);
    }

    public void UpdatePresence()
    {
        // With no master-server connection, presence is left as it is and no event is raised.
        if (!Mst.Connection.IsConnected)
            return;

        Auth.Instance.GetUserPresenceInfo(_userFriend.user.id, SendUpdateMsg);
    }
    
    private void SendUpdateMsg(string presenceInfo)
    {
        Mst.Connection.SendMessage(_presenceMsgCode, presenceInfo, (status, response) => 
        {
            // Default is treated like Success. Convert.ToBoolean makes any non-zero first byte
            // mean online. Other statuses change nothing.
            if (status == ResponseStatus.Success || status == ResponseStatus.Default)
            {
                string presence = Convert.ToBoolean(response.AsBytes()[0]) ? "online" : "offline";
                // The new presence string is stored on the friend record, then the colour, the
                // button and the event are refreshed.
                _userFriend.user.presence = presence;
                UpdateOnlineState();
            }
        });
    }

    /// <summary>
    /// The four public handlers act only through their events. FriendsTab subscribes to them when
    /// it fills its rows.
    /// </summary>
    public void InviteToPlay()
    {
        InviteHappened?.Invoke(_userFriend, this);
    }

    public void RemoveFromFriends()
    {
        RemoveFriendHappened?.Invoke(_userFriend, this);
    }

    public void AcceptFriendInvite()
    {
        AcceptRequestHappened?.Invoke(_userFriend, this);
    }

    public void DenyFriendInvite()
    {
        DenyRequestHappened?.Invoke(_userFriend, this);
    }
}
