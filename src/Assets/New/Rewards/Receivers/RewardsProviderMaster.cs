/*
 * Handles PlayerReward messages on _server. For each configured reward it reads the peer's stored
 * count attribute and grants that count times the reward's amount of its SKU. It then resets the
 * attribute to 0. Peers without an XsollaId are ignored.
 */
using UnityEngine;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;

public class RewardsProviderMaster : MonoBehaviour
{
    [SerializeField] private ServerBehaviour _server;
    [SerializeField] private SkuRewardsInfo _rewardsInfo;
    private const string _logStart = "[RewardsProviderMaster] ";
    private void Awake()
    {
        var registrar = new PacketHandler(MessageCode.PlayerReward, HandleRewardMessage);
        _server.RegisterMessageHandler(registrar);
    }

    private void HandleRewardMessage(IIncomingMessage msg)
    {
        Logger.Log($"{_logStart} [HandleRewardMessage]");
        if (string.IsNullOrEmpty(msg.Peer.XsollaId))
        {
            return;
        }
        for (int i = 0; i < _rewardsInfo.All.Count; i++)
        {
            var curReward = _rewardsInfo.All[i];
            // curReward is declared inside the loop, so each callback captures its own reward.
            XsollaServer.GetUserAttribute(msg.Peer.XsollaId, curReward.Id, false, (value) => HandleAverageReward(msg, curReward, value));
        }
    }

    private void HandleAverageReward(IIncomingMessage msg, SKUReward reward,string value) 
    {
        if(string.IsNullOrEmpty(value)) 
        {
            return;
        }
        int num = int.Parse(value); 
        if (num == 0) 
        { 
            return; 
        }
        // An attribute value of "3" with Amount 50 grants 150.
        int amount = num * reward.Amount;
        Logger.Log($"{_logStart} Found {num} of {reward.Id} rewards");
        Logger.Log($"{_logStart} Giving {amount} of {reward.SKU} currency to user {msg.Peer.XsollaId}");
        XsollaServer.GiveReward(msg.Peer.XsollaId, reward.SKU, amount, reward.Id);
        // Because the attribute is reset to 0 after granting, a later message finds 0 and returns
        // early instead of granting again.
        XsollaServer.SaveUserAttribute(msg.Peer.XsollaId, reward.Id, 0.ToString());
    }

}
