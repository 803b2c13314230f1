/*
 * Runs a daily reset when a peer login is reported by MstXsolla. If a day has passed since the
 * stored last-login date, it saves the new login date and zeroes two counters in remote user
 * attributes. A peer whose XsollaId parses as a Guid is held in a lock-guarded set for five
 * seconds, so repeat logins of that user in the window are skipped. Ids that do not parse are not
 * deduplicated. Each attribute write that fails is passed to XsollaServer.CheckToken, which either
 * logs the error or re-runs the same write.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using UnityEngine;
using Xsolla.Auth;
using Xsolla.Core;

public class DailyLoginMaster : MonoBehaviour
{
    [SerializeField]
    private MstXsolla _mstXsolla;

    [SerializeField]
    private XsollaServer _serverXsolla;

    /// <summary>
    /// Used as a set: only the keys matter and the byte is ignored. It is locked because removal
    /// runs in a Task continuation that may execute on a thread-pool thread.
    /// </summary>
    private readonly Dictionary<Guid, byte> _processingIds = new Dictionary<Guid, byte>();
    
    private const string _logStart = "[DailyLoginMaster]";
    private const string _lastLoginKey = "LastLoginDate";

    private void Awake()
    {
        // Subscribed in Awake, not OnEnable, so logins are handled even while the component is
        // disabled.
        _mstXsolla.PeerLoginHappened += OnPeerLoginHappened;
    }
    
    private void OnDestroy()
    {
        _mstXsolla.PeerLoginHappened -= OnPeerLoginHappened;
    }

    private void OnPeerLoginHappened(IPeer peer)
    {
        if(!peer.IsConnected)
            return;
        
        Logger.Log($"{_logStart} [{nameof(OnPeerLoginHappened)}]");

        var isGuidParsed = Guid.TryParse(peer.XsollaId, out var guid);
        if (isGuidParsed)
        {
            lock (_processingIds)
            {
                if (_processingIds.ContainsKey(guid))
                {
                    Logger.Log($"{_logStart} This guid is already processing!");
                    return;
                }
                
                _processingIds.Add(guid, 1);
            }
            Logger.Log($"{_logStart} Guid {guid} is added to processing dic.");
        }
        
        // The reset check is asynchronous; the five-second removal timer below starts right away,
        // whether or not the check has finished.
        CheckDailyResetRequired(peer, ApplyDailyReset);

        Task.Delay((int)TimeSpan.FromSeconds(5).TotalMilliseconds).ContinueWith(_ =>
        {
            lock (_processingIds)
                _processingIds.Remove(guid);
            Logger.Log($"{_logStart} Guid {guid} is removed from processing dic.");
        });
    }

    private void CheckDailyResetRequired(IPeer peer, Action<IPeer> onRequired)
    {
        Logger.Log($"{_logStart} [{nameof(CheckDailyResetRequired)}] peer {peer.XsollaId}");
        // Both the peer's LastLogin and the stored attribute are reduced to UTC calendar dates
        // before comparison.
        var lastLoginDate = DateTime.Parse(peer.LastLogin).ToUniversalTime().Date;
        
        XsollaServer.GetUserAttribute(peer.XsollaId, _lastLoginKey, false, date =>
        {
            var currentDate = DateTime.Parse(date).ToUniversalTime().Date;;
            var nextResetDate = currentDate.AddDays(1);
            
            Logger.Log($"{_logStart} Last login date: {lastLoginDate}; next reset date: {nextResetDate}");
            // A reset is due once the login date reaches the day after the stored date. For
            // example, with day 5 stored, a login on day 5 skips and a login on day 6 or later
            // resets.
            if ((lastLoginDate.CompareTo(nextResetDate)) >= 0)
            {
                onRequired?.Invoke(peer);
            }
        }, () =>
        {
            // The second callback also triggers the reset, while the third only logs.
            onRequired?.Invoke(peer);
        }, () =>
        {
            Logger.Log($"{_logStart} Error occured during [XsollaServer.GetUserAttribute]");
            Logger.Log($"{_logStart} Can't daily reset peer {peer.XsollaId}");
        });
    }

    private void ApplyDailyReset(IPeer peer)
    {
        // Three independent remote writes; none waits for another to finish.
        SaveUserLastLoginDate(peer);
        ResetPickupDailySpawnAmount(peer);
        ResetDislikesUsedAmount(peer);
    }

    private void SaveUserLastLoginDate(IPeer peer)
    {
        XsollaAuth.UpdateUserAttribute(_lastLoginKey, peer.LastLogin, false, peer.XsollaId,
            _serverXsolla.PublisherId, XsollaToken.AccessToken, () =>
            {
                Logger.Log($"{_logStart} Last login date for user {peer.Nickname} was saved!");
            }, error =>
            {
                // CheckToken decides between logging the error and re-running this write from
                // scratch.
                XsollaServer.CheckToken(error, onError =>
                {
                    Logger.Log($"{_logStart} Error occured during {nameof(SaveUserLastLoginDate)}! {error}");
                }, () =>
                {
                    SaveUserLastLoginDate(peer);
                });
            });
    }

    private void ResetPickupDailySpawnAmount(IPeer peer)
    {
        XsollaAuth.UpdateUserAttribute("PickupDailySpawnAmount", "0", false, peer.XsollaId,
            _serverXsolla.PublisherId, XsollaToken.AccessToken, () =>
            {
                Logger.Log($"{_logStart} PickupDailySpawnAmount for user {peer.Nickname} was reset!");
            }, error =>
            {
                XsollaServer.CheckToken(error, onError =>
                {
                    Logger.Log($"{_logStart} Error occured during {nameof(ResetPickupDailySpawnAmount)}! {error}");
                }, () =>
                {
                    ResetPickupDailySpawnAmount(peer);
                });
            });
    }

    private void ResetDislikesUsedAmount(IPeer peer)
    {
        XsollaAuth.UpdateUserAttribute("DislikesUsed", "0", false, peer.XsollaId,
            _serverXsolla.PublisherId, XsollaToken.AccessToken, () =>
            {
                Logger.Log($"{_logStart} DislikesUsed amount for user {peer.Nickname} was reset!");
            }, error =>
            {
                XsollaServer.CheckToken(error, onError =>
                {
                    Logger.Log($"{_logStart} Error occured during {nameof(ResetDislikesUsedAmount)}! {error}");
                }, () =>
                {
                    ResetDislikesUsedAmount(peer);
                });
            });
    }
}
