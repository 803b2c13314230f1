/*
 * Tests Auth from Xsolla sign-in through to the lobby. Each test builds a lobby whose login
 * section, doors, login-gated tab and status text react to Auth, signs in against XsollaBackend,
 * and then checks the order of events, the UI state and the stored attributes. The constructor
 * resets the backend, creates the client, registers empty Boot and Playground scenes for Auth to
 * load, and records the four game events and LogoutHappened into _events in the order they fire.
 * That recording lets the assertions compare exact sequences.
 */
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xsolla.Auth;
using Xsolla.Core;
using Xsolla.Demo;
using Xunit;

// The lobby's login section hands a signed-in Xsolla user on to Auth, which creates the attributes cache, fetches user
// info and attributes (refreshing an invalid token and retrying), writes the presence and opens what needs a login.
public class AuthTests : EngineTest
{
    /// <summary>
    /// A separate port for this test's own master.
    /// </summary>
    private const int MasterPort = 5470;
    private readonly SocialClient _client;
    private readonly List<string> _events = new List<string>();
    private Canvas _loginCanvas;
    private NicknameSection _nickname;
    private SlidingDoors _doors;
    private LoginRequired _gated;
    private TextMeshPro _status;

    public AuthTests()
    {
        // Clears users, tokens and attributes left behind by earlier tests.
        XsollaBackend.Reset();
        _client = new SocialClient();
        EngineHost.RegisterScene("Boot", () => { });
        EngineHost.RegisterScene("Playground", () => { });
        _client.Auth.Set("_boot", "Boot").Set("_playground", "Playground");
        // Each handler records the name the event passes. The assertions expect names without the
        // underscore, such as "LoginHappened".
        foreach (var e in new[] { "_loginHappened", "_authInitialized", "_logoutHappened", "_attributesRefreshed" })
            _client.Auth.Get<GameEvent>(e).EventHappened += n => _events.Add(n);
        _client.Auth.LogoutHappened += () => _events.Add("Logout");
    }

    // The lobby: login section (login canvas + nickname section), doors opened on AuthInitialized, a login-gated view.
    private void Lobby()
    {
        EngineHost.Build(() =>
        {
            var go = new GameObject("Lobby");
            _loginCanvas = new GameObject("LoginCanvas").AddComponent<Canvas>();
            var nick = new GameObject("Nickname");
            // The nickname section starts inactive; a successful login is expected to activate it.
            nick.SetActive(false);
            _nickname = nick.AddComponent<NicknameSection>().Set("_xri", ScriptableObject.CreateInstance<UnityEngine.InputSystem.InputActionAsset>())
                .Set("_inputField", nick.AddComponent<TMP_InputField>()).Set("_nicknameChanged", SocialWorld.Event("NicknameChanged"));
            go.AddComponent<LoginSection>().Set("_sectionCanvas", _loginCanvas).Set("_nicknameSection", _nickname);

            var doors = new GameObject("Doors");
            _doors = doors.AddComponent<SlidingDoors>().Set("_left", new GameObject("L").transform).Set("_right", new GameObject("R").transform)
                .Set("_targetDeltaX", 1f).Set("_duration", 0.5f).Set("_curve", AnimationCurve.Linear(0, 0, 1, 1));
            _doors.OpenStarted = new UnityEngine.Events.UnityEvent();
            _doors.OpenStarted.AddListener(() => _events.Add("DoorsOpen"));
            // The doors' OnLoginFinished runs only when EventsReceiver relays AuthInitialized
            // through this UnityEvent, looked up by the event's name.
            var open = new UnityEngine.Events.UnityEvent();
            open.AddListener(_doors.OnLoginFinished);
            var initialized = _client.Auth.Get<GameEvent>("_authInitialized");
            var receiver = doors.AddComponent<EventsReceiver>().Set("_eventsToListen", new List<GameEvent> { initialized });
            receiver.UnityEvents.Add(new EventsReceiver.UnityGameEvent { Name = initialized.name, Event = open });

            _gated = new GameObject("FriendsTab").AddComponent<LoginRequired>().Set("_content", new GameObject("Content").transform)
                .Set("_btn", new GameObject("LoginButton").transform);
            _status = new GameObject("Status").AddComponent<TextMeshPro>();
            // The status view writes "online" or "offline" according to the login state.
            _status.gameObject.AddComponent<AuthStatusView>().Set("_view", _status).Set("_onMsg", "online").Set("_offMsg", "offline");
        });
        // One step lets the new lobby components run their start-up and pick up the current Auth
        // state.
        EngineHost.Step();
    }

    private void WalkThroughDoors()
    {
        var body = new GameObject("PlayerRoot");
        body.AddComponent<RootCollider>();
        // Simulates the player's body entering the door trigger. Running 0.6 s outlasts the 0.5 s
        // open duration, so any opening has finished.
        _doors.gameObject.SendMessage("OnTriggerEnter", body.AddComponent<SphereCollider>());
        EngineHost.Run(0.6f);
    }

    private void SignIn(string user, string password = "pw")
    {
        XsollaAuth.SignIn(user, password, null, null); // the Xsolla login form's submit
        // Waits up to 2 for Initialized, then runs 0.1 s more so that listeners reacting to it
        // have been updated.
        EngineHost.RunUntil(() => _client.Auth.Initialized, 2);
        EngineHost.Run(0.1f);
    }

    [Fact]
    public void ALoginInitializesAuthWritesThePresenceAndOpensTheLoginGatedViews()
    {
        // Only InitPeerID is handled, which gives the client its MstUserID. The presence value
        // checked below is built from that id.
        EngineHost.Build(() =>
        {
            var master = new GameObject("Master");
            var server = master.AddComponent<MasterServerBehaviour>().Set("autoStart", false);
            master.AddComponent<CustomMessageHandlers>().Set("_server", server).Set("_roomsModule", master.AddComponent<RoomsModule>())
                .Set("_handleMessages", new List<OperationCodes> { OperationCodes.InitPeerID });
        });
        Object.FindObjectOfType<MasterServerBehaviour>().StartServer(MasterPort);
        EngineHost.Step();
        ClientToMasterConnector.Instance.StartConnection("127.0.0.1", MasterPort);
        Assert.True(EngineHost.RunUntil(() => ClientMasterInteractor.Instance.MasterUserIDInitialized, 4));
        Lobby();
        Assert.Equal("offline", _status.text);
        WalkThroughDoors();

        SignIn("bob");

        var bob = XsollaBackend.FindByUsername("bob");
        Assert.True(_client.Auth.Initialized);
        Assert.True(MonoSingleton<UserAttributes>.IsExist);
        Assert.Equal(bob.Id, _client.Auth.UserInfo.id);
        Assert.Equal(new[] { "LoginHappened", "AttributesRefreshed", "AuthInitialized" }, _events);
        Assert.False(_loginCanvas.gameObject.activeSelf);
        Assert.True(_nickname.gameObject.activeSelf);
        Assert.True(XsollaBackend.TryGetAttribute(bob.Id, "PresenceInfo", out var presence));
        // The presence attribute is the last login and the master user id joined by "|".
        Assert.Equal($"{_client.Auth.UserInfo.last_login}|{ClientMasterInteractor.Instance.MstUserID}", presence);
        Assert.True(_gated.Get<Transform>("_content").gameObject.activeSelf);
        Assert.False(_gated.Get<Transform>("_btn").gameObject.activeSelf);
        Assert.Equal("online", _status.text);
        WalkThroughDoors();
        Assert.Contains("DoorsOpen", _events);
        // The left door moves by -_targetDeltaX, which is -1, once the full linear animation has
        // run.
        Assert.Equal(-1f, _doors.Get<Transform>("_left").localPosition.x, 3);
    }

    [Fact]
    public void AnEmptyUsernameOrPasswordIsRefusedAndNothingOpens()
    {
        Lobby();
        Error refused = null;
        // Both an empty username and an empty password are refused. refused keeps the last error.
        XsollaAuth.SignIn("", "pw", null, e => refused = e);
        XsollaAuth.SignIn("bob", "", null, e => refused = e);
        EngineHost.Run(1f);
        // Walking in while logged out must leave the doors shut, since _events stays empty.
        WalkThroughDoors();

        Assert.Equal(ErrorType.InvalidData, refused.ErrorType);
        Assert.False(_client.Auth.LoggedIn);
        Assert.False(MonoSingleton<UserAttributes>.IsExist);
        Assert.True(_loginCanvas.gameObject.activeSelf);
        Assert.Empty(_events);
        Assert.True(_gated.Get<Transform>("_btn").gameObject.activeSelf);
    }

    [Fact]
    public void AnInvalidTokenIsRefreshedAndTheRequestRetriedThenAFailedRefreshLogsOut()
    {
        Lobby();
        SignIn("bob");
        // Keeps the first token so the test can show that the refresh replaced it.
        string oldToken = XsollaToken.AccessToken;
        _events.Clear();

        XsollaBackend.ExpireToken();
        // With the token expired, reloading attributes fails once. Auth then refreshes the token
        // and retries, so only AttributesRefreshed fires and the token changes.
        SceneManager.LoadScene("Playground"); // reloads the attributes
        EngineHost.Run(1.5f);
        Assert.Equal(new[] { "AttributesRefreshed" }, _events);
        Assert.NotEqual(oldToken, XsollaToken.AccessToken);

        UserAttributes.Instance.AddNewAttribute("Clan", "PB", out _);
        XsollaBackend.ExpireToken();
        bool pushed = false;
        // pushed is asserted without stepping the engine, so here the push, its token refresh and
        // its retry all finish within the call.
        Auth.PushChanges(() => pushed = true);
        Assert.True(pushed);
        Assert.True(XsollaBackend.TryGetAttribute(_client.Auth.UserInfo.id, "Clan", out var clan) && clan == "PB");

        // This time the refresh fails as well. The failure callback runs exactly once even with
        // repeatOnError, and the user is logged out.
        XsollaBackend.ExpireToken(refreshToo: true);
        int failed = 0;
        Auth.PushChanges(null, () => failed++, repeatOnError: true);
        EngineHost.Step();
        Assert.Equal(1, failed);
        Assert.False(_client.Auth.LoggedIn);
        Assert.Contains("Logout", _events);
    }

    [Fact]
    public void ABannedUserQuitsTheApp()
    {
        // A ban set on the backend user makes the sign-in request an application quit, and Auth
        // never reaches Initialized.
        XsollaBackend.Register("cheater", "pw").Ban = new UserBanInfo { reason = "aimbot" };
        Lobby();
        SignIn("cheater");

        Assert.True(Application.quitRequested);
        Assert.False(_client.Auth.Initialized);
        Assert.DoesNotContain("AuthInitialized", _events);
    }

    [Fact]
    public void AnAnonymousUserSeesNoGatedViewsAndIsLoggedOutAtBoot()
    {
        // An anonymous account initializes Auth but opens no gated content and no doors.
        XsollaBackend.Register("guest-1", "pw").Anonymous = true;
        Lobby();
        SignIn("guest-1");
        WalkThroughDoors();

        Assert.True(_client.Auth.Initialized);
        Assert.False(_gated.Get<Transform>("_content").gameObject.activeSelf);
        Assert.DoesNotContain("DoorsOpen", _events);

        // Loading the Boot scene logs the anonymous user out.
        SceneManager.LoadScene("Boot");
        EngineHost.Step();
        Assert.False(_client.Auth.LoggedIn);
        Assert.Contains("Logout", _events);
    }
}
