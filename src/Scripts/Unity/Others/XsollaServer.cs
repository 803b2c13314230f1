/*
 * Wraps XsollaBackend calls for reading, saving and incrementing user attributes and adding
 * currency balance. Outcomes are reported through optional callbacks and the logger. The callbacks
 * run directly inside each call, so AddToAttribute reads the current value and writes the sum in
 * one pass. CheckToken only forwards to TokenAutoRefresher.
 */
using System;
using System.Globalization;
using UnityEngine;
using Xsolla.Core;

// Server-side (publisher) access to Xsolla user attributes and virtual currency.
public class XsollaServer : MonoBehaviour
{
    [SerializeField]
    private string _publisherId;

    private const string _logStart = "[XsollaServer]";

    public string PublisherId => _publisherId;

    // The server reads every attribute of the user, public or not.
    public static void GetUserAttribute(string userId, string key, bool isPublic, Action<string> onAttributeFound,
        Action onNotFound = null, Action onLoadingFail = null)
    {
        // An unknown user is treated as a loading failure, unlike a known user who lacks the key,
        // which calls onNotFound.
        if (XsollaBackend.Find(userId) == null)
        {
            Logger.LogError($"{_logStart} [GetUserAttribute] User {userId} not found");
            onLoadingFail?.Invoke();
        }
        else if (XsollaBackend.TryGetAttribute(userId, key, out string value))
        {
            onAttributeFound?.Invoke(value);
        }
        else
        {
            onNotFound?.Invoke();
        }
    }

    public static void SaveUserAttribute(string userId, string key, string value, Action onSaveComplete = null, Action onFinish = null)
    {
        // A false result is logged as an unknown user, and onSaveComplete is then skipped.
        if (XsollaBackend.SetAttribute(userId, key, value))
        {
            onSaveComplete?.Invoke();
        }
        else
        {
            Logger.LogError($"{_logStart} [SaveUserAttribute] User {userId} not found; {key} not saved");
        }

        // onFinish runs whether or not the save worked.
        onFinish?.Invoke();
    }

    public static void AddToAttribute(string userId, string key, int amount, Vector2Int? minMax = null)
    {
        // A missing attribute and a value that is not an invariant-culture integer both count as
        // 0. An unknown user hits no callback here, so nothing is saved.
        GetUserAttribute(userId, key, false,
            value => Save(int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int current) ? current : 0),
            () => Save(0));

        void Save(int current)
        {
            // Example: current 8, amount 5, minMax (0, 10) gives 13, clamped to 10, and stores
            // "10".
            int sum = current + amount;
            if (minMax.HasValue)
            {
                // minMax.x must not exceed minMax.y, or Math.Clamp throws.
                sum = Math.Clamp(sum, minMax.Value.x, minMax.Value.y);
            }

            // Writing in the invariant culture keeps the stored text readable by the TryParse
            // above.
            SaveUserAttribute(userId, key, sum.ToString(CultureInfo.InvariantCulture));
        }
    }

    public static void GiveReward(string userId, string sku, int quantity, string reason = null)
    {
        // The quantity goes to the backend unchecked; a false return is logged as an unknown user.
        if (XsollaBackend.AddBalance(userId, sku, quantity))
        {
            Logger.Log($"{_logStart} Gave {quantity} {sku} to user {userId} ({reason})");
        }
        else
        {
            Logger.LogError($"{_logStart} [GiveReward] User {userId} not found; {quantity} {sku} not given");
        }
    }

    public static void CheckToken(Error error, Action<Error> onError, Action onSuccess = null) =>
        TokenAutoRefresher.Check(error, onError, onSuccess);
}
