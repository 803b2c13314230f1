/*
 * Violation records that are stored as user-attribute strings and checked for expiry against a
 * current date string. UserReports keeps a report count plus the date counting began, stored as
 * start date and count joined by ';'. UserBan stores an expiration date as the whole attribute.
 * The Moderation component itself has no members.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using UnityEngine;
using Xsolla.Core;
using Xsolla.Demo;
using Xsolla.UserAccount;

public class Moderation : MonoBehaviour
{
}

[Serializable]
public abstract class Violation
{
    private const string _logStart = "[Violation]";
    public abstract void InitFromAttribute(string value);
    public abstract string ToAttribute();
    public abstract bool IsExpired(string curDate);
}

[Serializable]
public class UserReports : Violation
{
    public string StartDate;
    public int Count;
    private const string _logStart = "[UserReports]";
    private const string _separator = ";";

    public UserReports() { }
    public UserReports(string date, int count)
    {
        StartDate = date;
        Count = count;
    }

    /// <summary>
    /// Reports expire at midnight after the start day: a start at any hour of one day expires at
    /// 00:00 of the next day, and a current time at or after that counts as expired. Both strings
    /// are parsed with the invariant culture.
    /// </summary>
    public override bool IsExpired(string curDate)
    {
        DateTime reportsStartDate = DateTime.Parse(StartDate, CultureInfo.InvariantCulture);
        DateTime curDateTime = DateTime.Parse(curDate, CultureInfo.InvariantCulture);
        DateTime expirationDate = reportsStartDate.Date.AddDays(1);

        Logger.Log($"{_logStart} start date time: {reportsStartDate}");
        Logger.Log($"{_logStart} current date time: {curDateTime}");
        Logger.Log($"{_logStart} expiration date time: {expirationDate}");
        return curDateTime.CompareTo(expirationDate) >= 0;
    }

    public override void InitFromAttribute(string value)
    {
        var data = value.Split(_separator);
        int count;
        // A count that does not parse is reset to 0, while the date text is kept as given.
        if(!int.TryParse(data[1], out count))
        {
            count = 0;
        }
        StartDate = data[0];
        Count = count;
    }

    public override string ToAttribute() => $"{StartDate}{_separator}{Count}";
}

[Serializable]
public class UserBan : Violation
{
    [HideInInspector] public string ExpirationDate;
    public int DurationDays;
    private const string _logStart = "[UserBan]";

    public UserBan() { }
    public UserBan(string expirationDate, int durationDays)
    {
        ExpirationDate = expirationDate;
        DurationDays = durationDays;
    }

    public UserBan(UserBan source)
    {
        ExpirationDate = source.ExpirationDate;
        DurationDays = source.DurationDays;
    }

    public override bool IsExpired(string curDate)
    {
        // An empty expiration date, or one that fails to parse, counts as expired; a parse failure
        // is also logged.
        if(string.IsNullOrEmpty(ExpirationDate))
        {
            return true;
        }

        try
        {
            var curDateTime = DateTime.Parse(curDate, CultureInfo.InvariantCulture);
            var expirationDate = DateTime.Parse(ExpirationDate, CultureInfo.InvariantCulture);

            Logger.Log($"{_logStart} current date time: {curDateTime}");
            Logger.Log($"{_logStart} expiration date time: {expirationDate}");
            return curDateTime.CompareTo(expirationDate) >= 0;
        }
        catch (Exception e)
        {
            Logger.LogException(e, nameof(IsExpired));
            return true;
        }
    }

    /// <summary>
    /// The attribute holds only the expiration date, so DurationDays is neither written nor read
    /// here.
    /// </summary>
    public override void InitFromAttribute(string value) => ExpirationDate = value;
    public override string ToAttribute() => ExpirationDate;
}
