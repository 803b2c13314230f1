/*
 * Pays out end-of-game rewards. When a public game ends in a mode with GameEndRewards enabled,
 * GameEnded passes a loop over all registered players to Utils.WaitAndPerform with 2 seconds.
 * GiveGameReward then grants XP and currency through the Xsolla server for each logged-in player
 * and tells the player what they got.
 */
using UnityEngine;

public class GameEndRewardsProvider : MonoBehaviour
{
    [SerializeField] private Game _game;
    [SerializeField] private XsollaServer _serverXsolla;
    [SerializeField] private LevelsInfo _levelsInfo;
    [SerializeField] private string _currencySKU;
    [SerializeField] private int _currencyToXPRatio;

    private const string _logStart = "[GameEndRewardsProvider]";

    public void GameEnded()
    {
        // Private or custom rooms never get rewards.
        if (_game.DedicatedServer.RoomIsPrivateOrCustom)
            return;

        if (!_game.GameMode.ModeInfo.GameEndRewards)
            return;

        Utils.WaitAndPerform(2f, () =>
        {
            for (int i = 0; i < PlayersRegistry.Players.Count; i++)
            {
                Player player = (Player)PlayersRegistry.Players[i];
                // Entries that are null after the cast are skipped.
                if (player == null)
                    continue;

                GiveGameReward(player);
            }
        });
    }

    private void GiveGameReward(Player player)
    {
        Logger.Log(_logStart + " [GiveGameReward]");
        Logger.Log($"{_logStart} [Player {player.OwnerClientId}] {player.Network.XsollaID}");

        // A player who is not logged in gets nothing, not even the reward popup.
        if (!player.Network.LoggedIn)
        {
            Logger.LogError($"{_logStart} Can't give reward to player {player.OwnerClientId} 'cause they are not logged in!");
            return;
        }

        // XP equals the score, and currency is the score times _currencyToXPRatio. For example, a
        // score of 12 with a ratio of 5 gives 12 XP and 60 currency.
        int xpReward = player.Score;
        int currencyReward = xpReward * _currencyToXPRatio;

        // Each grant is sent only when positive. The popup below still runs with zero or negative
        // values.
        if (xpReward > 0)
            XsollaServer.AddToAttribute(player.Network.XsollaID, _levelsInfo.XPKey, xpReward, _levelsInfo.MinMaxXP);

        if (currencyReward > 0)
            XsollaServer.GiveReward(player.Network.XsollaID, _currencySKU, currencyReward);

        if (player != null)
            player.Network.ShowGameReward(xpReward, currencyReward);
    }
}
