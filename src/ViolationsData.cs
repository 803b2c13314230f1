/*
 * Wraps the single active ban together with the date it is judged against. The constructor
 * replaces a null ban with an empty UserBan and clears the expiration date if the ban has already
 * expired. IsBanActive just means the expiration date is non-empty.
 */
using System;
using UnityEngine;

[Serializable]
public class ViolationsInfo
{
    public UserBan ActiveBan;

    public bool IsBanActive => !string.IsNullOrEmpty(ActiveBan.ExpirationDate);

    private readonly string _curDate;

    private const string _logStart = "[ViolationsInfo]";

    public ViolationsInfo(string curDate, UserBan ban = null)
    {
        _curDate = curDate;
        ActiveBan = ban ?? new UserBan();

        UpdateInfo();
    }

    public void UpdateInfo()
    {
        Logger.Log($"{_logStart} Updating Violations Info!");
        Logger.Log($"{_logStart} Checking user ban");
        if (ActiveBan.IsExpired(_curDate))
        {
            Logger.Log($"{_logStart} Ban expired. Removing!");

            ActiveBan.ExpirationDate = string.Empty;
        }

        DebugInfo();
    }

    private void DebugInfo()
    {
        Logger.Log($"{_logStart} <color=orange>ActiveBan Expiration Date: {ActiveBan.ExpirationDate}</color>");
    }

    public void AddBan(UserBan ban)
    {
        // Replaces the ban without checking whether it has expired.
        ActiveBan = ban;
    }
}
