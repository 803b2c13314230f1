/*
 * Tests Shop, VirtualCurrencyView, BuyButton and LinkOpener against XsollaBackend. Each test
 * creates four locked packs, a VIP subscription and two shell skins (a default one and a neon one
 * tied to the neon pack). It signs a user in through RewardsScene and loads the registered empty
 * Lobby scene, which starts the shop's refresh. URLs opened by the code are captured from log
 * lines that start with "OpenURL: ", so link assertions compare exact URLs.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xsolla.Core;
using Xunit;

// The Shop refreshes the signed-in user's store entitlements once the lobby is loaded: owned SKUs unlock their packs,
// active subscriptions theirs (the store answers unpaid here: only what a test adds is owned), the Moderator attribute
// adds the "Mod" pack, and a picked skin from a locked pack goes back to the default; the balance view and store links.
public class ShopTests : EngineTest
{
    private const string LobbyScene = "Lobby";
    private readonly List<string> _opened = new List<string>();
    private readonly Pack _gold, _neon, _mod, _subPack;
    private readonly Subscription _vip;
    private readonly SkinItem _defaultShell, _neonShell;

    public ShopTests()
    {
        XsollaBackend.Reset();
        EngineHost.RegisterScene(LobbyScene, () => { });
        // "OpenURL: " is 9 characters long, so Substring(9) leaves just the URL.
        Application.logMessageReceived += (text, _, __) => { if (text.StartsWith("OpenURL: ")) _opened.Add(text.Substring(9)); };
        _gold = ProfileScene.Pack("pack.gold", ItemCategory.Weapon, unlocked: false);
        _neon = ProfileScene.Pack("pack.neon", ItemCategory.PaintballShell, unlocked: false);
        _mod = ProfileScene.Pack("Mod", ItemCategory.Pod, unlocked: false);
        _subPack = ProfileScene.Pack("pack.vip", ItemCategory.Pod, unlocked: false);
        // The subscription starts with no packs and matches on the id "vip-monthly".
        _vip = ScriptableObject.CreateInstance<Subscription>().Set("_ids", new List<string> { "vip-monthly" })
            .Set("_packs", new List<SubscriptionPack>());
        _defaultShell = ProfileScene.Skin("shell.default", ItemCategory.PaintballShell, isDefault: true);
        // The neon shell belongs to the locked neon pack, and the default shell is the fallback
        // for PaintballShell.
        _neonShell = ProfileScene.Skin("shell.neon", ItemCategory.PaintballShell, _neon);
    }

    private Shop BuildShop()
    {
        var all = ScriptableObject.CreateInstance<AllPacks>();
        all.Fill(new List<Pack> { _gold, _neon, _mod, _subPack });
        Shop shop = null;
        // The refresh starts 2 s after the Lobby loads and waits 0.5 s between page requests. The
        // default 3 s wait in LoadLobbyAndWait covers 2 + 0.5 = 2.5 s.
        EngineHost.Build(() => shop = new GameObject("Shop").AddComponent<Shop>().Set("_allPacks", all)
            .Set("_allSubs", new List<Subscription> { _vip }).Set("_refreshScene", LobbyScene).Set("_refreshDelay", 2f)
            .Set("_pagesToRequest", 2).Set("_subsPagesToRequest", 1).Set("_nextPageRequestDelay", 0.5f)
            .Set("_webShopUrl", "https://shop.example/paintball")
            .Set("_categoryUrlPairs", new List<Shop.CategoryUrl> { new Shop.CategoryUrl { Category = ItemCategory.Weapon, Url = "https://shop.example/markers" } }));
        // The skins are registered after the shop is built and before the step that starts it.
        ProfileScene.Skins(_defaultShell, _neonShell);
        EngineHost.Step();
        return shop;
    }

    private static void LoadLobbyAndWait(float seconds = 3f)
    {
        SceneManager.LoadScene(LobbyScene);
        EngineHost.Run(seconds);
    }

    [Fact]
    public void InTheLobbyOwnedSkusAndTheModeratorAttributeUnlockPacksAndALockedPickedSkinIsReset()
    {
        // The Moderator attribute set to "True" is expected to unlock the "Mod" pack, while owning
        // the pack.gold SKU unlocks _gold.
        XsollaAuthSignIn("bob", ("Moderator", "True"));
        XsollaBackend.AddItem(XsollaBackend.FindByUsername("bob").Id, "pack.gold");
        BuildShop();
        // The neon shell is picked although its pack stays locked, so the refresh has to put the
        // default shell back.
        Skins.Instance.SavePickedSkin(_neonShell, false);

        LoadLobbyAndWait();

        Assert.True(_gold.Unlocked);
        Assert.True(_mod.Unlocked);
        Assert.False(_neon.Unlocked);
        Assert.False(_vip.Unlocked); // no subscription is active here
        Skins.Instance.TryGetPickedSkin(ItemCategory.PaintballShell, out var shell);
        Assert.Same(_defaultShell, shell);
    }

    [Fact]
    public void UnpaidNothingUnlocksAndALobbyLoadedLoggedOutStartsNoRefresh()
    {
        // Here the Lobby is loaded while nobody is logged in. Signing in afterwards starts no
        // refresh: the neon pick is still there after 5 s, and only the second Lobby load resets
        // it.
        BuildShop();
        LoadLobbyAndWait();
        XsollaAuthSignIn("carol", ("Moderator", "False"));
        Skins.Instance.SavePickedSkin(_neonShell, false);
        EngineHost.Run(5f);
        Skins.Instance.TryGetPickedSkin(ItemCategory.PaintballShell, out var shell);
        Assert.Same(_neonShell, shell); // no refresh ran

        LoadLobbyAndWait();

        Assert.False(_gold.Unlocked || _neon.Unlocked || _mod.Unlocked || _subPack.Unlocked || _vip.Unlocked);
        Skins.Instance.TryGetPickedSkin(ItemCategory.PaintballShell, out shell);
        Assert.Same(_defaultShell, shell);
    }

    [Fact]
    public void TheBalanceViewShowsTheGrantedCurrencyWhileLoggedIn()
    {
        var auth = XsollaAuthSignIn("dave");
        var coins = new GameObject("Coins").AddComponent<TextMeshPro>();
        var gems = new GameObject("Gems").AddComponent<TextMeshPro>();
        gems.text = "-";
        // The balance view refreshes every 1 s, so 1.5 s later the 120 coins granted next are
        // shown.
        EngineHost.Build(() => new GameObject("Balance").AddComponent<VirtualCurrencyView>().Set("_refreshDelay", 1f)
            .Set("_list", new List<VirtualCurrencyView.CurrencyView>
            {
                new VirtualCurrencyView.CurrencyView { SKU = "coins", View = coins },
                new VirtualCurrencyView.CurrencyView { SKU = "gems", View = gems }
            }));
        XsollaServer.GiveReward(auth.UserInfo.id, "coins", 120);
        EngineHost.Run(1.5f);
        Assert.Equal("120", coins.text);
        // No gems were granted, so their text keeps the "-" set before.
        Assert.Equal("-", gems.text);

        // After logout the view stops refreshing, so the later grant of 5 coins never shows and
        // the text stays 120.
        auth.LogOut();
        XsollaServer.GiveReward(XsollaBackend.FindByUsername("dave").Id, "coins", 5);
        EngineHost.Run(2f);
        Assert.Equal("120", coins.text);
    }

    [Fact]
    public void StoreLinksOpenWithTheUsersToken()
    {
        BuildShop();
        // Pressing Buy while logged out opens no URL.
        new GameObject("Buy").AddComponent<BuyButton>().Buy();
        Assert.Empty(_opened); // not logged in

        XsollaAuthSignIn("erin");
        string token = XsollaToken.AccessToken;
        new GameObject("Buy").AddComponent<BuyButton>().Buy();
        new GameObject("Link").AddComponent<LinkOpener>().Set("_url", "https://shop.example/gems").Set("_useToken", true).Open();
        new GameObject("Link").AddComponent<LinkOpener>().Set("_url", "https://example.com/discord").Open();

        // BuyButton uses the web shop URL, and LinkOpener with _useToken set gets the same
        // "?token=...&remember_me=false" suffix. A link without the token flag opens unchanged.
        Assert.Equal(new[]
        {
            $"https://shop.example/paintball?token={token}&remember_me=false",
            $"https://shop.example/gems?token={token}&remember_me=false",
            "https://example.com/discord"
        }, _opened);
        Assert.Equal("https://shop.example/markers", Shop.Instance.GetUrlForCategory(ItemCategory.Weapon));
        // Pod has no category pair, so the web shop URL is returned instead.
        Assert.Equal("https://shop.example/paintball", Shop.Instance.GetUrlForCategory(ItemCategory.Pod));
    }

    private static Auth XsollaAuthSignIn(string user, params (string Key, string Value)[] attributes) => RewardsScene.SignIn(user, attributes);
}
