/*
 * Exercises the lobby reward chest end to end against the master server and the Xsolla backend.
 * Pending reward counts live as Xsolla user attributes named after each SKUReward Id, and the
 * chest shows only when one of them is above zero. Opening it makes the master grant the SKU
 * amount times the count and reset the attribute to zero. Master builds and starts the server
 * first, SignIn seeds the attributes, and Lobby then builds the client and waits for its Xsolla
 * login with the master, which the grant depends on.
 */
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using UnityEngine;
using Xsolla.Core;
using Xunit;
using static RewardsScene;

public class ChestTests : EngineTest
{
    private const int Port = 5137;

    /// <summary>
    /// Reward_Win pays 50 coins per pending count and has a bag template to spawn; Reward_Top pays
    /// 5 gems and has none. Master and Lobby each call this, so each side gets its own asset with
    /// the same ids.
    /// </summary>
    private static SkuRewardsInfo Rewards() => SO<SkuRewardsInfo>(("_rewards", new List<SKUReward>
    {
        new SKUReward { Id = "Reward_Win", SKU = "coins", Amount = 50, Template = Bag() },
        new SKUReward { Id = "Reward_Top", SKU = "gems", Amount = 5 },
    }));

    /// <summary>
    /// Template prefab named Coin, carrying a Rigidbody and the RewardBag that the first test
    /// counts after SpawnRewards.
    /// </summary>
    private static RewardBag Bag()
    {
        var bag = EngineHost.CreatePrefab("Coin");
        bag.AddComponent<Rigidbody>();
        return bag.AddComponent<RewardBag>();
    }

    // The master scene: the server, its Xsolla identity sync and the rewards provider.
    private static void Master()
    {
        MstXsolla xsolla = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("Master");
            // autoStart is off, so the server listens only after the explicit StartServer(Port)
            // below, on the same port the lobby's connector targets.
            var server = go.AddComponent<MasterServerBehaviour>().Set("autoStart", false);
            xsolla = go.AddComponent<MstXsolla>().Set("_server", server);
            go.AddComponent<RewardsProviderMaster>().Set("_server", server).Set("_rewardsInfo", Rewards());
        });
        Object.FindObjectOfType<MasterServerBehaviour>().StartServer(Port);
        // xsolla is assigned inside the Build callback, so it is read only after Build has run
        // that callback.
        xsolla.Init();
    }

    // The lobby: the master connector, its Xsolla login with the master, and the player's chest.
    private static PlayerChest Lobby(bool syncWithMaster = true)
    {
        PlayerChest chest = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("Client");
            var connector = go.AddComponent<ClientToMasterConnector>().Set("serverPort", Port);
            // Without MstUserXsolla the client never logs its Xsolla user in with the master; the
            // second and third tests rely on that to check the refusals.
            if (syncWithMaster) go.AddComponent<MstUserXsolla>().Set("_masterConnector", connector).Set("_mstXsollaLoginHappened", SO<GameEvent>());
            var chestGo = new GameObject("Chest");
            var rewardChest = Child(chestGo, "Box").AddComponent<RewardChest>();
            rewardChest._WiaitngAudioSource = rewardChest.gameObject.AddComponent<AudioSource>();
            rewardChest._OpenAudiosource = rewardChest.gameObject.AddComponent<AudioSource>();
            rewardChest._animator = rewardChest.gameObject.AddComponent<Animator>();
            // Spawn point and force origin both point at the box's own transform, so no extra
            // scene objects are needed.
            rewardChest._spawnPoint = rewardChest._forceOrigin = rewardChest.transform;
            chest = chestGo.AddComponent<PlayerChest>().Set("_rewardsInfo", Rewards()).Set("_chest", rewardChest)
                .Set("_trigger", chestGo.AddComponent<BoxCollider>());
        });
        // The result of this wait is not checked here; the first test asserts the login itself,
        // and the other tests skip the sync and do not need it.
        EngineHost.RunUntil(() => MstUserXsolla.ExistsAndLoggedIn, 5f);
        return chest;
    }

    [Fact]
    public void OpeningTheChestGrantsCountTimesAmountOfEachPendingRewardAndResetsIt()
    {
        XsollaBackend.Reset();
        Master();
        // Reward_Win has 2 pending and Reward_Top has 0, so only coins should be granted.
        var auth = SignIn("player", ("Reward_Win", "2"), ("Reward_Top", "0"));
        var chest = Lobby();
        Assert.True(MstUserXsolla.ExistsAndLoggedIn);
        var box = chest.Get<RewardChest>("_chest");
        Assert.False(box.gameObject.activeSelf);

        chest.OnAttributesRefreshed();
        Assert.True(box.gameObject.activeSelf);
        Assert.True(chest.Get<Collider>("_trigger").enabled);

        chest.OnPlayerInteracted();
        EngineHost.Run(0.1f);

        var account = XsollaBackend.Find(auth.UserInfo.id);
        // 2 pending × 50 coins = 100; the zero-count gems reward adds no balance entry at all.
        Assert.Equal(100, account.Balances["coins"]);
        Assert.False(account.Balances.ContainsKey("gems"));
        Assert.True(XsollaBackend.TryGetAttribute(account.Id, "Reward_Win", out string left));
        Assert.Equal("0", left);
        // After opening, the trigger is disabled, so the chest no longer takes interactions.
        Assert.False(chest.Get<Collider>("_trigger").enabled);

        box.SpawnRewards(); // the opening animation's event
        // Two bags: one per pending count of the only reward with a Template.
        Assert.Equal(2, Object.FindObjectsOfType<RewardBag>().Length);
    }

    [Fact]
    public void ChestShowsOnlyForPendingRewardsAndOpensOnlyWhenLoggedInWithTheMaster()
    {
        XsollaBackend.Reset();
        var auth = SignIn("player", ("Reward_Win", "0"));
        var chest = Lobby(syncWithMaster: false);
        var box = chest.Get<RewardChest>("_chest");

        chest.OnAttributesRefreshed();
        // Only a zero count is pending, so the box stays hidden.
        Assert.False(box.gameObject.activeSelf);

        XsollaBackend.SetAttribute(auth.UserInfo.id, "Reward_Top", "3");
        // Reloads the attributes and passes OnAttributesRefreshed as the callback, the same entry
        // point the first test called directly.
        Xsolla.Demo.UserAttributes.Instance.UpdateAttributes(chest.OnAttributesRefreshed, null);
        Assert.True(box.gameObject.activeSelf);
        var rewards = chest.Get<List<PlayerChest.Reward>>("_rewards");
        Assert.Equal("Reward_Top", Assert.Single(rewards).SKUReward.Id);
        // Amount holds the pending count of 3, not the SKU's 5 gems.
        Assert.Equal(3, rewards[0].Amount);

        chest.OnPlayerInteracted();
        // Still enabled: without the master login, the interaction does not open the chest.
        Assert.True(chest.Get<Collider>("_trigger").enabled);
    }

    [Fact]
    public void MasterGrantsNothingToAPeerItDoesNotKnowTheXsollaUserOf()
    {
        XsollaBackend.Reset();
        Master();
        var auth = SignIn("player", ("Reward_Win", "2"));
        Lobby(syncWithMaster: false);
        // Waits only for the raw connection; no Xsolla login is sent.
        Assert.True(EngineHost.RunUntil(() => Mst.Connection.IsConnected, 2f));

        // A PlayerReward message with no payload, sent straight from the peer.
        Mst.Connection.SendMessage(MessageHelper.Create(MessageCode.PlayerReward));
        EngineHost.Run(0.1f);

        // The master knows no Xsolla user for this peer, so no balance changes and the count stays
        // at 2.
        Assert.Empty(XsollaBackend.Find(auth.UserInfo.id).Balances);
        Assert.True(XsollaBackend.TryGetAttribute(auth.UserInfo.id, "Reward_Win", out string left));
        Assert.Equal("2", left);
    }
}
