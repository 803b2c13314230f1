/*
 * Adds one match's results to persistent user attributes. Save goes through the stats and adds
 * kills, deaths and objectives from the player's KDO components, the score, and 1 to the match
 * count, then pushes the changes. UpdateStat creates a missing attribute with the diff as its
 * value, or otherwise writes the stored value plus the diff, logging any error.
 */
using System;
using Xsolla.Demo;
using Xsolla.UserAccount;

public class StatsSaver
{
    private readonly Player _player;
    private const string _logStart = "[StatsSaver]";
    public StatsSaver(Player player)
    {
        _player = player;
        Logger.Log($"{_logStart} Created!");
    }
    public void Save()
    {
        Logger.Log($"{_logStart} Saving!");
        // Stats are cumulative: each one is increased by this match's number rather than
        // overwritten.
        foreach (PlayerStats stat in Enum.GetValues(typeof(PlayerStats)))
        {
            switch (stat)
            {
                case PlayerStats.Kills:
                    UpdateStat("Kills", _player.KDO.x);
                    break;
                case PlayerStats.Deaths:
                    UpdateStat("Deaths", _player.KDO.y);
                    break;
                case PlayerStats.Objectives:
                    UpdateStat("Objectives", _player.KDO.z);
                    break;
                case PlayerStats.Score:
                    UpdateStat("Score", _player.Score);
                    break;
                case PlayerStats.Matches:
                    UpdateStat("Matches", 1);
                    break;
            }
        }
        // Called once, after every stat has been updated.
        Auth.PushChanges(null, null, true);
    }
    private void UpdateStat(string key, int diff)
    {
        void ShowError(string process, UserAttributes.AttributesError error)
        {
            if (error != UserAttributes.AttributesError.NONE)
            {
                Logger.LogError($"{_logStart} [{process}] Error: {error}");
            }
        }
        UserAttribute attribute = UserAttributes.Instance.
            GetAttribute(key, out UserAttributes.AttributesError error);
        // A missing attribute starts at this match's value; for example, 3 kills creates "3".
        if (attribute == null)
        {
            UserAttributes.Instance.AddNewAttribute(key, diff.ToString(), out UserAttributes.AttributesError error1, true);
            ShowError("AddNewAttribute", error1);
            return;
        }
        // Existing values are summed, so a stored "10" plus 3 becomes "13"; a stored value that
        // isn't an integer is logged and left unchanged.
        if (int.TryParse(attribute.value, out int value))
        {
            int newValue = value + diff;
            UserAttributes.Instance.ChangeValue(key, newValue.ToString(), out UserAttributes.AttributesError error2);
            ShowError("ChangeValue", error2);
        }
        else
        {
            Logger.LogError($"{_logStart} Couldn't parse " + attribute.value + " to int!");
        }
    }
}
