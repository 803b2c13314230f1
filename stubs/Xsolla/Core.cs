// Stand-in for the Xsolla SDK core (Xsolla.Core) and the Xsolla servers: tokens, errors, web helpers, the account store (stubs/Cloud).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using Xsolla.UserAccount;

namespace Xsolla.Core
{
    public enum ErrorType
    {
        UnknownError,
        InvalidToken,
        InvalidData,
        UserNotFound
    }

    public class Error
    {
        public ErrorType ErrorType;
        public string errorMessage;

        public Error(ErrorType errorType = ErrorType.UnknownError, string message = null)
        {
            ErrorType = errorType;
            errorMessage = message;
        }

        public override string ToString() => $"Error: {ErrorType}. {errorMessage}";
    }

    public enum VirtualItemType
    {
        consumable,
        nonConsumable
    }

    // The Xsolla servers: accounts by id and username, issued tokens. Server-side calls (publisher API) go straight here.
    public static class XsollaBackend
    {
        private static readonly Dictionary<string, XsollaAccount> _accounts = XsollaStore.Accounts;
        private static readonly Dictionary<string, string> _accessTokens = XsollaStore.AccessTokens;
        private static readonly Dictionary<string, string> _refreshTokens = XsollaStore.RefreshTokens;

        public static void Reset()
        {
            _accounts.Clear();
            _accessTokens.Clear();
            _refreshTokens.Clear();
            XsollaStore.NextId = 0;
            XsollaToken.Set(null, null);
        }

        public static XsollaAccount Find(string userId) =>
            userId != null && _accounts.TryGetValue(userId, out var account) ? account : null;

        public static XsollaAccount FindByUsername(string username) => _accounts.Values.FirstOrDefault(a => a.Username == username);

        public static XsollaAccount Register(string username, string password, string email = null)
        {
            XsollaStore.NextId++;
            // Ids come from a counter padded to twelve digits, so NextId 7 gives one ending in
            // 000000000007. They look like UUIDs but follow the order of registrations and token
            // issues, unlike the random ids of real accounts.
            var account = new XsollaAccount
            {
                Id = $"00000000-0000-0000-0000-{XsollaStore.NextId:D12}", Username = username, Password = password, Nickname = username, Email = email
            };
            _accounts[account.Id] = account;
            return account;
        }

        public static bool IsOnline(string userId) => _accessTokens.ContainsValue(userId);

        public static bool TryGetAttribute(string userId, string key, out string value)
        {
            value = null;
            var account = Find(userId);
            if (account == null || !account.Attributes.TryGetValue(key, out var attribute))
            {
                return false;
            }

            value = attribute.value;
            return true;
        }

        public static bool SetAttribute(string userId, string key, string value, bool isPublic = false)
        {
            var account = Find(userId);
            if (account == null)
            {
                return false;
            }

            account.Attributes[key] = new UserAttribute { key = key, value = value, permission = isPublic ? "public" : "private" };
            return true;
        }

        public static bool RemoveAttribute(string userId, string key) => Find(userId)?.Attributes.Remove(key) ?? false;

        // Server grant of virtual currency (a reward); a purchase never reaches this.
        public static bool AddBalance(string userId, string sku, int amount)
        {
            var account = Find(userId);
            if (account == null)
            {
                return false;
            }

            account.Balances.TryGetValue(sku, out int current);
            account.Balances[sku] = current + amount;
            return true;
        }

        // Stand-in only: lets a test put an item into a user's inventory.
        public static bool AddItem(string userId, string sku, int quantity = 1)
        {
            var account = Find(userId);
            if (account == null)
            {
                return false;
            }

            account.Items.TryGetValue(sku, out int current);
            account.Items[sku] = current + quantity;
            return true;
        }

        // Host: the signed-in client's access token expires (the refresh token stays valid unless `refreshToo`).
        public static void ExpireToken(bool refreshToo = false)
        {
            _accessTokens.Remove(XsollaToken.AccessToken ?? "");
            if (refreshToo) _refreshTokens.Remove(XsollaToken.RefreshToken ?? "");
        }

        internal static void IssueTokens(XsollaAccount account)
        {
            Revoke(XsollaToken.AccessToken, XsollaToken.RefreshToken);
            XsollaStore.NextId++;
            // Tokens are plain counter strings sharing NextId with account ids, not the JWTs the
            // real login service returns, so no claims can be read from them.
            string access = $"access-{XsollaStore.NextId}", refresh = $"refresh-{XsollaStore.NextId}";
            _accessTokens[access] = account.Id;
            _refreshTokens[refresh] = account.Id;
            XsollaToken.Set(access, refresh);
        }

        internal static void Revoke(string access, string refresh)
        {
            if (access != null) _accessTokens.Remove(access);
            if (refresh != null) _refreshTokens.Remove(refresh);
        }

        internal static XsollaAccount ByRefreshToken(string refresh) =>
            refresh != null && _refreshTokens.TryGetValue(refresh, out var id) ? Find(id) : null;

        // The account of the signed-in client, or onError with InvalidToken.
        internal static bool TryCurrent(Action<Error> onError, out XsollaAccount account)
        {
            string token = XsollaToken.AccessToken;
            account = token != null && _accessTokens.TryGetValue(token, out var id) ? Find(id) : null;
            if (account == null)
            {
                onError?.Invoke(new Error(ErrorType.InvalidToken, "Invalid token"));
            }

            return account != null;
        }
    }

    public static class XsollaToken
    {
        public static event Action TokenChanged;

        /// <summary>
        /// Held only in static memory for this run, not saved for later sessions as the SDK does
        /// with its stored token.
        /// </summary>
        public static string AccessToken { get; private set; }
        public static string RefreshToken { get; private set; }
        public static bool Exists => !string.IsNullOrEmpty(AccessToken);

        public static void DeleteSavedInstance()
        {
            XsollaBackend.Revoke(AccessToken, RefreshToken);
            Set(null, null);
        }

        internal static void Set(string accessToken, string refreshToken)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            TokenChanged?.Invoke();
        }
    }

    public static class TokenAutoRefresher
    {
        public static void Check(Error error, Action<Error> onError, Action onSuccess)
        {
            if (error.ErrorType != ErrorType.InvalidToken)
            {
                onError?.Invoke(error);
                return;
            }

            Auth.XsollaAuth.RefreshToken(onSuccess, onError);
        }
    }

    public static class ParseUtils
    {
        public static T FromJson<T>(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException)
            {
                return default;
            }
        }
    }

    public class WebRequestHeader
    {
        public string Name;
        public string Value;

        public WebRequestHeader(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public static WebRequestHeader AuthHeader(string token) => new WebRequestHeader("Authorization", $"Bearer {token}");
        public static WebRequestHeader BasicAuthHeader(string credentials) => new WebRequestHeader("Authorization", $"Basic {credentials}");
        public static WebRequestHeader JsonContentTypeHeader() => new WebRequestHeader("Content-Type", "application/json");
    }

    // The Xsolla/UGS web APIs are not reachable from this build: every request ends at once as a connection error.
    // Only a server on this machine (loopback address) or a host with an in-process stand-in is really asked, through UnityWebRequest.
    public class WebRequestHelper : MonoBehaviour
    {
        private static WebRequestHelper _instance;

        public static WebRequestHelper Instance =>
            _instance != null ? _instance : _instance = new GameObject(nameof(WebRequestHelper)).AddComponent<WebRequestHelper>();

        public void PostUnityRequestNoAnalytics(string url, object jsonObject, List<WebRequestHeader> headers, Action<UnityWebRequest> onComplete) =>
            onComplete?.Invoke(Offline(url, "POST", headers, jsonObject));

        public void GetUnityRequestNoAnalytics(string url, List<WebRequestHeader> headers, Action<UnityWebRequest> onComplete) =>
            onComplete?.Invoke(Offline(url, "GET", headers));

        public void DeleteUnityRequestNoAnalytics(string url, List<WebRequestHeader> headers, Action<UnityWebRequest> onComplete) =>
            onComplete?.Invoke(Offline(url, "DELETE", headers));

        private static UnityWebRequest Offline(string url, string method, List<WebRequestHeader> headers = null, object json = null)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsLoopback && !UnityWebRequest.Hosts.ContainsKey(uri.Host))
            {
                return UnityWebRequest.Unreachable(url, method);
            }

            var body = json == null ? null : new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(json))) { contentType = "application/json" };
            var request = new UnityWebRequest(url, method, new DownloadHandlerBuffer(), body);
            headers?.ForEach(h => request.SetRequestHeader(h.Name, h.Value));
            request.SendWebRequest();
            return request;
        }
    }
}
