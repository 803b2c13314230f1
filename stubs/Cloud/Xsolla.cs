// Stand-in for the Xsolla servers' side, shared by every build of a run: the accounts (attributes, friends, inventory,
// balances) and the tokens they issued. Xsolla.Core.XsollaBackend (stubs/Xsolla) serves from here; each build keeps its own
// signed-in tokens (XsollaToken).
using System;
using System.Collections.Generic;
using Xsolla.UserAccount;

namespace Xsolla.Core
{
    public class UserBanInfo
    {
        public string reason;
    }

    public class UserInfo
    {
        public string id;
        public string username;
        public string nickname;
        public string email;
        public bool? is_anonymous;
        public string last_login;
        public UserBanInfo ban;
    }

    // One Xsolla user as the servers keep it.
    public class XsollaAccount
    {
        public string Id;
        public string Username;
        public string Password;
        public string Nickname;
        public string Email;
        public DateTime LastLogin;
        public UserBanInfo Ban;
        public bool Anonymous;
        public readonly Dictionary<string, UserAttribute> Attributes = new Dictionary<string, UserAttribute>();
        public readonly HashSet<string> Friends = new HashSet<string>();
        public readonly HashSet<string> Outgoing = new HashSet<string>();
        public readonly HashSet<string> Incoming = new HashSet<string>();
        public readonly Dictionary<string, int> Items = new Dictionary<string, int>();
        public readonly Dictionary<string, int> Balances = new Dictionary<string, int>();

        public UserInfo ToUserInfo() => new UserInfo
        {
            id = Id, username = Username, nickname = Nickname, email = Email, is_anonymous = Anonymous,
            last_login = LastLogin.ToString("o"), ban = Ban
        };
    }

    public static class XsollaStore
    {
        public static readonly Dictionary<string, XsollaAccount> Accounts = new Dictionary<string, XsollaAccount>();
        public static readonly Dictionary<string, string> AccessTokens = new Dictionary<string, string>();
        public static readonly Dictionary<string, string> RefreshTokens = new Dictionary<string, string>();
        public static int NextId;
    }
}

namespace Xsolla.UserAccount
{
    public class UserAttribute
    {
        public string key;
        public string permission;
        public string value;
    }
}
