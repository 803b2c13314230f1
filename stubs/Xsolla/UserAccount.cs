// Stand-in for the Xsolla SDK user account (Xsolla.UserAccount): attributes, user info and friends over the in-memory account store.
using System;
using System.Collections.Generic;
using System.Linq;
using Xsolla.Core;

namespace Xsolla.UserAccount
{
    public class UserAttributeItems
    {
        public List<UserAttribute> items = new List<UserAttribute>();
    }

    public enum UserAttributeType
    {
        CUSTOM,
        READONLY
    }

    public class UserInfoUpdate
    {
        public string nickname;
    }

    public enum FriendAction
    {
        SendInvite,
        ApproveInvite,
        RejectInvite,
        Remove
    }

    public enum FriendsSearchType
    {
        Friends,
        Added = Friends,
        OutgoingRequests,
        IncomingRequests,
        Pending = IncomingRequests
    }

    public enum FriendsSearchSort
    {
        Name
    }

    public enum FriendsSearchOrder
    {
        Asc,
        Desc
    }

    public class FriendDetails
    {
        public string id;
        public string name;
        public string nickname;
        public string presence;
    }

    public class UserFriend
    {
        public FriendDetails user;
        public string status_incoming;
        public string status_outgoing;

        public bool IsOnline() => user.presence == "online";
    }

    public class UserFriends
    {
        public List<UserFriend> relationships = new List<UserFriend>();
    }

    public static class XsollaUserAccount
    {
        // Attributes of the signed-in user (userId empty or own) or the public ones of another user.
        public static void GetUserAttributesClient(UserAttributeType type, List<string> keys, string userId,
            Action<UserAttributeItems> onSuccess, Action<Error> onError)
        {
            if (!XsollaBackend.TryCurrent(onError, out var me))
            {
                return;
            }

            var target = string.IsNullOrEmpty(userId) ? me : XsollaBackend.Find(userId);
            if (target == null)
            {
                onError?.Invoke(new Error(ErrorType.UserNotFound, $"User {userId} not found"));
                return;
            }

            var result = new UserAttributeItems();
            foreach (var attribute in target.Attributes.Values)
            {
                if ((keys == null || keys.Count == 0 || keys.Contains(attribute.key)) && (target == me || attribute.permission == "public"))
                {
                    result.items.Add(new UserAttribute { key = attribute.key, value = attribute.value, permission = attribute.permission });
                }
            }

            onSuccess?.Invoke(result);
        }

        public static void UpdateUserInfo(UserInfoUpdate info, Action<UserInfo> onSuccess, Action<Error> onError)
        {
            if (!XsollaBackend.TryCurrent(onError, out var me))
            {
                return;
            }

            if (string.IsNullOrEmpty(info.nickname))
            {
                onError?.Invoke(new Error(ErrorType.InvalidData, "Nickname is required"));
                return;
            }

            me.Nickname = info.nickname;
            onSuccess?.Invoke(me.ToUserInfo());
        }

        public static void UpdateUserFriends(FriendAction action, string userId, Action onSuccess, Action<Error> onError)
        {
            if (!XsollaBackend.TryCurrent(onError, out var me))
            {
                return;
            }

            var other = XsollaBackend.Find(userId);
            if (other == null || other == me)
            {
                onError?.Invoke(new Error(ErrorType.UserNotFound, $"User {userId} not found"));
                return;
            }

            bool ok = true;
            switch (action)
            {
                case FriendAction.SendInvite:
                    ok = !me.Friends.Contains(other.Id);
                    if (ok && me.Incoming.Remove(other.Id))
                    {
                        other.Outgoing.Remove(me.Id);
                        MakeFriends(me, other);
                    }
                    else if (ok)
                    {
                        me.Outgoing.Add(other.Id);
                        other.Incoming.Add(me.Id);
                    }

                    break;
                case FriendAction.ApproveInvite:
                    ok = me.Incoming.Remove(other.Id);
                    if (ok)
                    {
                        other.Outgoing.Remove(me.Id);
                        MakeFriends(me, other);
                    }

                    break;
                case FriendAction.RejectInvite:
                    ok = me.Incoming.Remove(other.Id) | other.Outgoing.Remove(me.Id);
                    break;
                case FriendAction.Remove:
                    ok = me.Friends.Remove(other.Id) | me.Outgoing.Remove(other.Id);
                    other.Friends.Remove(me.Id);
                    other.Incoming.Remove(me.Id);
                    break;
            }

            if (ok)
            {
                onSuccess?.Invoke();
            }
            else
            {
                onError?.Invoke(new Error(ErrorType.InvalidData, $"Cannot {action} for user {userId}"));
            }
        }

        /// <summary>
        /// searchSort is ignored here: users are always ordered by nickname with ordinal
        /// comparison, and the list is reversed for Desc, whereas the Xsolla SDK passes the sort
        /// and order to the server.
        /// </summary>
        public static void GetUserFriends(FriendsSearchType type, Action<UserFriends> onSuccess, Action<Error> onError,
            FriendsSearchSort searchSort = FriendsSearchSort.Name, FriendsSearchOrder searchOrder = FriendsSearchOrder.Asc, int limit = 20)
        {
            if (!XsollaBackend.TryCurrent(onError, out var me))
            {
                return;
            }

            var ids = type == FriendsSearchType.Friends ? me.Friends : type == FriendsSearchType.OutgoingRequests ? me.Outgoing : me.Incoming;
            var users = ids.Select(XsollaBackend.Find).Where(a => a != null).OrderBy(a => a.Nickname, StringComparer.Ordinal).ToList();
            if (searchOrder == FriendsSearchOrder.Desc)
            {
                users.Reverse();
            }

            var result = new UserFriends();
            foreach (var user in users.Take(limit))
            {
                result.relationships.Add(new UserFriend
                {
                    user = new FriendDetails
                    {
                        id = user.Id, name = user.Username, nickname = user.Nickname,
                        presence = XsollaBackend.IsOnline(user.Id) ? "online" : "offline"
                    },
                    status_incoming = Status(user.Friends.Contains(me.Id), me.Incoming.Contains(user.Id)),
                    status_outgoing = Status(me.Friends.Contains(user.Id), me.Outgoing.Contains(user.Id))
                });
            }

            onSuccess?.Invoke(result);
        }

        private static void MakeFriends(XsollaAccount a, XsollaAccount b)
        {
            a.Friends.Add(b.Id);
            b.Friends.Add(a.Id);
        }

        private static string Status(bool friend, bool requested) => friend ? "friend" : requested ? "friend_requested" : "none";
    }
}
