/*
 * Offers a reward chest holding the rewards stored for the signed-in user. OnAttributesRefreshed
 * rebuilds the reward list from user attributes and reveals the chest and its trigger when
 * anything is owed. OnPlayerInteracted opens the chest with that list and asks the master server
 * for the rewards. When the chest reports it has despawned, this whole object is destroyed.
 */
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using UnityEngine;

public class PlayerChest : MonoBehaviour
{
    public class Reward
    {
        public SKUReward SKUReward;
        public int Amount;

        public Reward(SKUReward reward, int amount)
        {
            SKUReward = reward;
            Amount = amount;
        }
    }

    [SerializeField] private SkuRewardsInfo _rewardsInfo;
    [SerializeField] private RewardChest _chest;
    [SerializeField] private Collider _trigger;

    private const string _logStart = "[PlayerChest]";
    private const ushort ChestRewardOpCode = 137;

    /// <summary>
    /// The chest and trigger stay hidden until a refresh finds at least one reward.
    /// </summary>
    private void Awake()
    {
        _chest.gameObject.SetActive(false);
        _trigger.enabled = false;
        _chest.Despawned += OnChestDespawned;
    }

    private void OnDestroy()
    {
        _chest.Despawned -= OnChestDespawned;
    }

    void OnChestDespawned() => Destroy(gameObject);

    public void OnAttributesRefreshed()
    {
        Logger.Log($"{_logStart} [OnAttributesRefreshed]");

        _rewards.Clear();

        for (int i = 0; i < _rewardsInfo.All.Count; i++)
        {
            var skuReward = _rewardsInfo.All[i];
            var userAttribute =
                Xsolla.Demo.MonoSingleton<Xsolla.Demo.UserAttributes>.Instance.GetAttribute(skuReward.Id,
                    out var _);

            if (userAttribute != null)
            {
                // Attribute values are stored as text. int.Parse throws on a non-numeric value,
                // and counts of zero or less are skipped.
                var count = int.Parse(userAttribute.value);

                if (count > 0)
                {
                    Logger.Log($"{_logStart} Found {count} of {skuReward.Id}; Adding to chest");
                    _rewards.Add(new Reward(skuReward, count));
                }
            }
        }

        if (_rewards.Count > 0)
        {
            _chest.gameObject.SetActive(true);
            _trigger.enabled = true;
        }
    }

    private readonly List<Reward> _rewards = new List<Reward>();

    public void OnPlayerInteracted()
    {
        if (!MstUserXsolla.ExistsAndLoggedIn) return;

        // Disabled first so the trigger cannot open the chest a second time.
        _trigger.enabled = false;
        
        _chest.Init(_rewards);
        _chest.Open();

        Logger.Log($"{_logStart} Sending reward request");
        // The message carries only the opcode, with no body.
        var outMsg = MessageHelper.Create(ChestRewardOpCode);
        Mst.Connection.SendMessage(outMsg);
    }
}
