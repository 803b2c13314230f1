// Stand-in for Unity Gaming Services core and authentication (Unity.Services.Core, Unity.Services.Authentication): in-process, completed tasks.
using System;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState
    {
        Uninitialized,
        Initializing,
        Initialized
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }

        public static Task InitializeAsync()
        {
            // Goes straight to Initialized, with no Initializing phase and no network call, unlike
            // the real service.
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }

        // Host: back to a fresh, uninitialized set of services (sign-in, leaderboards, matchmaker, voice).
        public static void Reset()
        {
            State = ServicesInitializationState.Uninitialized;
            Authentication.AuthenticationService.Instance = new Authentication.AuthenticationService();
            UgsStore.Clear();
            Leaderboards.LeaderboardsService.Instance = new Leaderboards.LeaderboardsService();
            Matchmaker.MatchmakerService.Instance = new Matchmaker.MatchmakerService();
            Vivox.VivoxService.Instance = new Vivox.VivoxService();
        }
    }
}

namespace Unity.Services.Authentication
{
    public class AuthenticationService
    {
        private int _sessions;
        private bool _hasSession;

        public static AuthenticationService Instance { get; internal set; } = new AuthenticationService();

        public event Action SignedIn;
        public event Action SignedOut;

        public bool IsSignedIn { get; private set; }
        public bool IsAuthorized => IsSignedIn;
        public string PlayerId { get; private set; }
        public string AccessToken { get; private set; }

        // Anonymous sign-in keeps the player of the cached session until ClearSessionToken.
        public Task SignInAnonymouslyAsync()
        {
            if (Core.UnityServices.State != Core.ServicesInitializationState.Initialized)
            {
                return Task.FromException(new InvalidOperationException("Unity Services are not initialized"));
            }

            // A second sign-in while already signed in succeeds here and issues a new token, while
            // the real service rejects it with an AuthenticationException.
            _sessions++;
            if (!_hasSession)
            {
                PlayerId = $"ugs-player-{++Core.UgsStore.Players}";
                _hasSession = true;
            }

            AccessToken = $"ugs-token-{_sessions}";
            IsSignedIn = true;
            SignedIn?.Invoke();
            return Task.CompletedTask;
        }

        public void SignOut()
        {
            IsSignedIn = false;
            AccessToken = null;
            SignedOut?.Invoke();
        }

        public void ClearSessionToken()
        {
            if (!IsSignedIn)
            {
                _hasSession = false;
                PlayerId = null;
            }
        }
    }
}
