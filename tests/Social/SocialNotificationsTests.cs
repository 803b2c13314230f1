using UnityEngine;
using Xunit;

// Notices are queued and shown one at a time when the local viewer is free; each popup times out.
public class SocialNotificationsTests : EngineTest
{
    private readonly SocialClient _client;
    private readonly Player _player;

    public SocialNotificationsTests()
    {
        _client = new SocialClient();
        _player = SocialClient.LobbyPlayer();
    }

    [Fact]
    public void APostedNoticeShowsOnTheFreeViewerAndTimesOut()
    {
        // With a 2 s timeout the popup is still up at 1.5 s and gone by 3 s.
        var viewer = _client.Viewer(_player, timeout: 2f);

        PlayerNotifier.AddNotification("Welcome back");
        EngineHost.Step();

        var popup = SocialClient.Shown(viewer);
        Assert.Equal("Welcome back", SocialClient.ShownText(viewer));
        Assert.False(popup.Hidden);
        EngineHost.Run(1.5f);
        Assert.NotNull(SocialClient.Shown(viewer));
        EngineHost.Run(1.5f);
        Assert.Null(SocialClient.Shown(viewer));
    }

    [Fact]
    public void NoticesWaitWhileTheViewerIsBusyInTransitionOrInRound()
    {
        PlayerNotifier.AddNotification("first");
        EngineHost.Step();
        var viewer = _client.Viewer(_player, timeout: 1f); // nobody to show it to until the viewer subscribes
        EngineHost.Step();
        PlayerNotifier.AddNotification("second");
        EngineHost.Run(0.5f);
        // The second notice waits while the first is shown; only one view exists at a time.
        Assert.Single(viewer.GetComponentsInChildren<NotificationView>());
        Assert.Equal("first", SocialClient.ShownText(viewer));

        // During a transition the first notice times out and the second is held until the
        // transition ends.
        _player.UpdateInTransitionState(true);
        EngineHost.Run(2f);
        Assert.Null(SocialClient.Shown(viewer));
        _player.UpdateInTransitionState(false);
        EngineHost.Step();
        Assert.Equal("second", SocialClient.ShownText(viewer));

        // Being in a round holds notices the same way.
        viewer.UpdateInRoundState(true);
        PlayerNotifier.AddNotification("third");
        EngineHost.Run(2f);
        Assert.Null(SocialClient.Shown(viewer));
        viewer.UpdateInRoundState(false);
        EngineHost.Step();
        Assert.Equal("third", SocialClient.ShownText(viewer));
    }

    [Fact]
    public void AViewerOfAnotherPlayerDoesNotTakeNotices()
    {
        var world = new SocialWorld();
        // A remote player with no account: notices go only to the local player's viewer.
        var remote = world.Join(null);
        var viewer = _client.Viewer(remote);

        PlayerNotifier.AddNotification("not for you");
        EngineHost.Run(0.5f);

        Assert.Null(SocialClient.Shown(viewer));
    }
}
