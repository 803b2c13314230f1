// Stand-in for the Xsolla SDK login (Xsolla.Auth): sign-in, user info, token refresh against the in-memory account store.
using System;
using Xsolla.Core;

namespace Xsolla.Auth
{
    public static class XsollaAuth
    {
        // The first sign-in of a username registers it; later ones must give the same password.
        public static void SignIn(string username, string password, Action onSuccess, Action<Error> onError)
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                onError?.Invoke(new Error(ErrorType.InvalidData, "Username and password are required"));
                return;
            }

            // Nothing is sent over the network: the password check and the issued tokens come from
            // XsollaBackend in this process, not from the login service the SDK calls.
            var account = XsollaBackend.FindByUsername(username) ?? XsollaBackend.Register(username, password);
            if (account.Password != password)
            {
                onError?.Invoke(new Error(ErrorType.InvalidData, "Wrong username or password"));
                return;
            }

            account.LastLogin = DateTime.UtcNow;
            XsollaBackend.IssueTokens(account);
            onSuccess?.Invoke();
        }

        public static void GetUserInfo(Action<UserInfo> onSuccess, Action<Error> onError)
        {
            if (XsollaBackend.TryCurrent(onError, out var account))
            {
                onSuccess?.Invoke(account.ToUserInfo());
            }
        }

        public static void RefreshToken(Action onSuccess, Action<Error> onError)
        {
            var account = XsollaBackend.ByRefreshToken(XsollaToken.RefreshToken);
            if (account == null)
            {
                onError?.Invoke(new Error(ErrorType.InvalidToken, "Invalid refresh token"));
                return;
            }

            XsollaBackend.IssueTokens(account);
            onSuccess?.Invoke();
        }

        // Server-side (publisher) update of one user's attribute.
        public static void UpdateUserAttribute(string key, string value, bool isPublic, string userId, string publisherId,
            string accessToken, Action onSuccess, Action<Error> onError)
        {
            if (XsollaBackend.SetAttribute(userId, key, value, isPublic))
            {
                onSuccess?.Invoke();
            }
            else
            {
                onError?.Invoke(new Error(ErrorType.UserNotFound, $"User {userId} not found"));
            }
        }
    }
}
