/*
 * Persistent singleton around the Xsolla user-account friends API. It sends, approves, rejects and
 * removes friend invites, fetches friend lists and checks whether a user is a friend, with results
 * delivered only through callbacks. On most request errors the error goes to
 * TokenAutoRefresher.Check together with a logging callback and a callback that reissues the same
 * request with the same arguments. ShowUserFriends is the exception and only logs its errors.
 * ShowFriends prints the friends, outgoing and incoming lists to the console one frame apart.
 */
using System.Collections;
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using UnityEngine;
using Xsolla.Core;
using Xsolla.UserAccount;

public class Friends : MonoBehaviour
{
    public static Friends Instance { get; private set; }
    private const string _logStart = "[Friends]";
    
    private void Awake()
    {
        // The first instance survives scene loads, and any later duplicate destroys its own
        // GameObject.
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            if (Instance != this)
                Destroy(gameObject);
        }
    }

    [ContextMenu("Test AddFriend")]
    private void AddFriendTest()
    {
        AddFriend("00000000-0000-0000-0000-000000000000"); // Put here id of the user to add
    }

    public void AddFriend(string userId)
    {
        // A null or empty id is logged as an error and no request is sent; the other invite
        // methods check ids the same way.
        if (string.IsNullOrEmpty(userId))
        {
            Logger.LogError("[Friends] UserId is null or empty!", this);
            return;
        }

        XsollaUserAccount.UpdateUserFriends(FriendAction.SendInvite,
            userId,
            () =>
            {
                Logger.Log("[Friends] [AddFriend] Send friend invite to user: " + userId + "!", this);
            },
            (error) =>
            {
                // TokenAutoRefresher.Check decides whether the logging callback or the retry runs.
                // The retry calls AddFriend again, so on success the message is logged by that new
                // call.
                TokenAutoRefresher.Check(error, (onError) =>
                {
                    Logger.LogError($"{_logStart} [{nameof(AddFriend)}] {error}", this);
                }, () =>
                {
                    AddFriend(userId);
                });
            });
    }

    public void AcceptFriendInvite(string userId)
    {
        if (string.IsNullOrEmpty(userId))
        {
            Logger.LogError("[Friends] UserId is null or empty!", this);
            return;
        }

        XsollaUserAccount.UpdateUserFriends(FriendAction.ApproveInvite,
            userId,
            () =>
            {
                Logger.Log("[Friends] [AcceptFriendInvite] Friend invite accepted! User: " + userId, this);
            },
            (error) =>
            {
                // Same error handling as AddFriend, with the retry reissuing the approve request.
                TokenAutoRefresher.Check(error, (onError) =>
                {
                    Logger.LogError($"{_logStart} [{nameof(AcceptFriendInvite)}] {error}", this);
                }, () =>
                {
                    AcceptFriendInvite(userId);
                });
            });
    }

    public void DenyFriendInvite(string userId)
    {
        if (string.IsNullOrEmpty(userId))
        {
            Logger.LogError("[Friends] UserId is null or empty!", this);
            return;
        }

        XsollaUserAccount.UpdateUserFriends(FriendAction.RejectInvite,
            userId,
            () =>
            {
                Logger.Log("[Friends] [DenyFriendInvite] Friend invite denied! User: " + userId, this);
            },
            (error) =>
            {
                // Same error handling as AddFriend, with the retry reissuing the reject request.
                TokenAutoRefresher.Check(error, (onError) =>
                {
                    Logger.LogError($"{_logStart} [{nameof(DenyFriendInvite)}] {error}", this);
                }, () =>
                {
                    DenyFriendInvite(userId);
                });
            });
    }

    public void RemoveFriend(string userId)
    {
        if (string.IsNullOrEmpty(userId))
        {
            Logger.LogError("[Friends] UserId is null or empty!", this);
            return;
        }

        XsollaUserAccount.UpdateUserFriends(FriendAction.Remove,
            userId,
            () =>
            {
                Logger.Log("[Friends] [RemoveFriend] Removed from friends list: User " + userId + "!", this);
            },
            (error) =>
            {
                // Same error handling as AddFriend, with the retry reissuing the remove request.
                TokenAutoRefresher.Check(error, (onError) =>
                {
                    Logger.LogError($"{_logStart} [{nameof(RemoveFriend)}] {error}", this);
                }, () =>
                {
                    RemoveFriend(userId);
                });
            });
    }

    [ContextMenu("ShowFriends")]
    public void ShowFriends()
    {
        // Stopping coroutines first cancels any earlier ShowRoutine still running, so two calls do
        // not issue overlapping request sequences.
        StopAllCoroutines();
        StartCoroutine(ShowRoutine());
    }

    private IEnumerator ShowRoutine()
    {
        FriendsSearchType type = FriendsSearchType.Friends;
        ShowUserFriends(type);
        yield return null;
        
        type = FriendsSearchType.OutgoingRequests;
        ShowUserFriends(type);
        yield return null;
        
        type = FriendsSearchType.IncomingRequests;
        ShowUserFriends(type);
    }

    private void ShowUserFriends(FriendsSearchType searchType)
    {
        XsollaUserAccount.GetUserFriends(searchType,
            (UserFriends friends) =>
            {
                DebugFriends(friends, searchType);
            },
            (error) =>
            {
                // This path has no token check or retry: the error is only logged.
                Debug.LogError($"{_logStart} [{nameof(ShowFriends)}] {error}", this);
            });
    }

    /// <summary>
    /// Requests up to amountLimit relationships of the given type, sorted by name in ascending
    /// order. onComplete is called unchecked, so it must not be null, and it is never called when
    /// the request fails.
    /// </summary>
    public void GetUserFriends(FriendsSearchType searchType, int amountLimit, System.Action<UserFriends> onComplete)
    {
        XsollaUserAccount.GetUserFriends(searchType,
            (UserFriends friends) =>
            {
                onComplete.Invoke(friends);
            },
            (error) =>
            {
                TokenAutoRefresher.Check(error, onError =>
                    {
                        // Unlike the invite methods, this logs the value passed to the logging
                        // callback rather than the original error.
                        Logger.LogError($"{_logStart} [{nameof(GetUserFriends)}] {onError}", this);
                    },
                    () =>
                    {
                        GetUserFriends(searchType, amountLimit, onComplete);
                    });
            },
            searchSort: FriendsSearchSort.Name,
            searchOrder: FriendsSearchOrder.Asc,
            limit: amountLimit);
    }

    private void DebugFriends(UserFriends friends, FriendsSearchType type)
    {
        Debug.Log("<color=purple>================================</color>");
        Debug.Log($"Friends {type} List:");

        // An empty list prints EMPTY and the loop below prints nothing.
        if (friends.relationships.Count == 0)
        {
            Debug.Log("<color=red>EMPTY</color>");
        }

        for (int i = 0; i < friends.relationships.Count; i++)
        {
            Debug.Log("<color=yellow>----------------</color>");
            Debug.Log("User: " + friends.relationships[i].user.id);
            Debug.Log("Nickname: " + friends.relationships[i].user.nickname);
            Debug.Log("Presence: " + friends.relationships[i].user.presence);
            Debug.Log($"Is online: {friends.relationships[i].IsOnline()}");
            Debug.Log("Status incoming: " + friends.relationships[i].status_incoming);
            Debug.Log("Status outgoing: " + friends.relationships[i].status_outgoing);
            Debug.Log("<color=yellow>----------------</color>");
        }

        Debug.Log("<color=purple>================================</color>");
    }

    /// <summary>
    /// Fetches the Friends list and reports true as soon as a relationship's user id equals checkId
    /// by ordinal string comparison, and false when none match. A null onFinish is tolerated.
    /// </summary>
    public void IsUserFriend(string checkId, System.Action<bool> onFinish)
    {
        Logger.Log($"[Friends] {nameof(IsUserFriend)}");

        XsollaUserAccount.GetUserFriends(FriendsSearchType.Friends,
            (UserFriends friends) =>
            {
                for (int i = 0; i < friends.relationships.Count; i++)
                {
                    Logger.Log("[Friends] Checking friend " + friends.relationships[i].user.name);
                    if (friends.relationships[i].user.id == checkId)
                    {
                        onFinish?.Invoke(true);
                        return;
                    }
                }

                onFinish?.Invoke(false);
            },
            (error) =>
            {
                // The error is logged first. The check then either logs again and reports false,
                // or reruns the whole lookup.
                Logger.LogError($"{_logStart} [{nameof(IsUserFriend)}] {error}", this);

                TokenAutoRefresher.Check(error,
                    (onError) =>
                    {
                        Logger.LogError($"{_logStart} [{nameof(IsUserFriend)}] {onError}", this);
                        onFinish?.Invoke(false);
                    },
                    () =>
                    {
                        IsUserFriend(checkId, onFinish);
                    });
            });
    }
}
