/*
 * Likes and dislikes between two registered accounts, with a world that allows one free dislike.
 * The constructor builds Like and Dislike buttons that point at each other through "_other" and
 * opens them for the local player rating the target. The results are read back as string
 * attributes: "SocialRating" on the rated account and "DislikesUsed" on the one who dislikes. The
 * asserts expect ratings to stay within -10 to 10 and the server to process one queued rating task
 * per frame.
 */
using UnityEngine;
using Xsolla.Core;
using Xunit;

// Like or dislike another player from the player card; the server applies it to the Xsolla attributes.
public class SocialRatingTests : EngineTest
{
    private readonly SocialWorld _world;
    private readonly XsollaAccount _a, _b;
    private readonly Player _local, _target;
    private readonly SocialRatingButton _like, _dislike;

    public SocialRatingTests()
    {
        XsollaBackend.Reset();
        _world = new SocialWorld(freeDislikes: 1);
        _a = XsollaBackend.Register("alice", "pw");
        _b = XsollaBackend.Register("bob", "pw");
        _local = _world.Join(_a);
        _target = _world.Join(_b);
        // "_like" tells the two buttons apart, and the cross-link through "_other" lets rating
        // with one turn both off.
        _like = SocialWorld.Button<SocialRatingButton>("Like").Set("_like", true);
        _dislike = SocialWorld.Button<SocialRatingButton>("Dislike").Set("_like", false);
        _like.Set("_other", _dislike);
        _dislike.Set("_other", _like);
        // The player card opens for the target: its buttons get the local and the target player.
        _like.Init(_local, _target);
        _dislike.Init(_local, _target);
        _like.UpdateInteractableState();
        _dislike.UpdateInteractableState();
    }

    /// <summary>
    /// Returns null when the attribute was never written, which is what the Null asserts rely on.
    /// </summary>
    private static string Attr(XsollaAccount account, string key) => XsollaBackend.TryGetAttribute(account.Id, key, out var v) ? v : null;

    [Fact]
    public void HoldingLikeAddsOneToTheTargetsDefaultRating()
    {
        SocialWorld.Hold(_like);

        // A result of 6 with no stored rating means a like adds one to a default of 5. The
        // caller's own rating stays unwritten.
        Assert.Equal("6", Attr(_b, "SocialRating"));
        Assert.Null(Attr(_a, "SocialRating"));
    }

    [Fact]
    public void ATargetIsRatedOnceAndLikeExcludesDislike()
    {
        // A target already at 10 stays at 10 after a like.
        XsollaBackend.SetAttribute(_b.Id, "SocialRating", "10");
        SocialWorld.Hold(_like);
        Assert.Equal("10", Attr(_b, "SocialRating")); // clamped to the maximum
        Assert.False(_like.Interactable);
        Assert.False(_dislike.Interactable);

        // Once the target is rated, holding either button again changes nothing, and no dislike is
        // counted.
        SocialWorld.Hold(_dislike);
        SocialWorld.Hold(_like);
        Assert.Equal("10", Attr(_b, "SocialRating"));
        Assert.Null(Attr(_a, "DislikesUsed"));

        // The card opened again for the same target keeps both buttons off.
        _like.Init(_local, _target);
        _like.UpdateInteractableState();
        _dislike.UpdateInteractableState();
        Assert.False(_like.Interactable);
        Assert.False(_dislike.Interactable);
    }

    [Fact]
    public void AFreeDislikeCountsForTheCallerAndCostsTheTargetOne()
    {
        // The one free dislike sets DislikesUsed to 1, leaves the caller's rating unwritten and
        // takes the target from 5 to 4.
        SocialWorld.Hold(_dislike);

        Assert.Equal("1", Attr(_a, "DislikesUsed"));
        Assert.Null(Attr(_a, "SocialRating"));
        Assert.Equal("4", Attr(_b, "SocialRating"));
    }

    [Fact]
    public void ADislikePastTheFreeOnesCostsTheCallerOneToo()
    {
        // The caller has already used its free dislike, so this one lowers its own rating from 3
        // to 2. The target, already at -10, stays there.
        XsollaBackend.SetAttribute(_a.Id, "DislikesUsed", "1");
        XsollaBackend.SetAttribute(_a.Id, "SocialRating", "3");
        XsollaBackend.SetAttribute(_b.Id, "SocialRating", "-10");

        _target.Network.ApplyDislikeServerRpc(_local.OwnerClientId);
        EngineHost.Run(0.5f);

        Assert.Equal("1", Attr(_a, "DislikesUsed"));
        Assert.Equal("2", Attr(_a, "SocialRating"));
        Assert.Equal("-10", Attr(_b, "SocialRating")); // clamped to the minimum
    }

    [Fact]
    public void ADislikeCountsForItsSenderAndOneFromAnUnknownClientIsSkipped()
    {
        var c = XsollaBackend.Register("carol", "pw");
        var sender = _world.Join(c);

        // Sent as carol while naming alice, the dislike is counted on carol, and alice's
        // DislikesUsed stays unwritten.
        _world.Net.ActAsClientProcess(sender.OwnerClientId, () => _target.Network.ApplyDislikeServerRpc(_local.OwnerClientId));
        EngineHost.Run(0.5f);
        Assert.Equal("1", Attr(c, "DislikesUsed"));
        Assert.Null(Attr(_a, "DislikesUsed"));
        Assert.Equal("4", Attr(_b, "SocialRating"));

        // Client 99 matches no player, so the target stays at 4.
        _target.Network.ApplyDislikeServerRpc(99);
        EngineHost.Run(0.5f);
        Assert.Equal("4", Attr(_b, "SocialRating"));
    }

    [Fact]
    public void TheServerRunsOneTaskAFrameAndSkipsUnknownUsers()
    {
        // Both likes are queued in the same frame. After one step only the target's has been
        // applied, and the caller's lands later.
        _target.Network.ApplyLikeServerRpc();
        _local.Network.ApplyLikeServerRpc();
        EngineHost.Step();
        Assert.Equal("6", Attr(_b, "SocialRating"));
        Assert.Null(Attr(_a, "SocialRating"));
        EngineHost.Run(0.5f);
        Assert.Equal("6", Attr(_a, "SocialRating"));

        // A caller whose account the server cannot load: the dislike is skipped and the queue goes on.
        var ghost = _world.Join(null);
        // This id has no registered account in the backend.
        ghost.Network.NetworkXsollaID.Value = "00000000-0000-0000-0000-000000000099";
        _target.Network.ApplyDislikeServerRpc(ghost.OwnerClientId);
        _target.Network.ApplyLikeServerRpc();
        EngineHost.Run(0.5f);
        // The skipped dislike leaves the target at 6, and the following like still runs, taking it
        // to 7.
        Assert.Equal("7", Attr(_b, "SocialRating"));
    }
}
