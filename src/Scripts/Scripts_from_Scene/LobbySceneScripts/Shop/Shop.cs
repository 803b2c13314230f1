/*
 * Persistent singleton that keeps pack and subscription unlocks in line with the player's store
 * account. When the configured refresh scene loads and the player is logged in, Update calls
 * RefreshPlayerInventory every _refreshDelay seconds. Each refresh runs two coroutines that
 * request pages of inventory items and subscriptions through the Xsolla SDK, and a page is
 * requested again after a successful token refresh. Each page's result unlocks the packs whose SKU
 * matches and the subscriptions whose id matches. It also resets picked paintball skins whose
 * source is still locked. GetUrlForCategory chooses a web shop link.
 */
using NaughtyAttributes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xsolla.Core;
using Xsolla.Demo;
using Xsolla.Inventory;
using Xsolla.Subscriptions;
using Xsolla.UserAccount;

public class Shop : MonoBehaviour
{
    /// <summary>
    /// Serialized pair that maps a category to its own web shop URL, used by GetUrlForCategory.
    /// </summary>
    [Serializable]
    public class CategoryUrl
    {
        public ItemCategory Category;
        public string Url;
    }

    public static Shop Instance { get; private set; }

    [SerializeField] private AllPacks _allPacks;

    [SerializeField] private List<Subscription> _allSubs = new List<Subscription>();

    [SerializeField, Scene] private string _refreshScene;
    [SerializeField, SnapRange(1f, 60f, 0.5f)] private float _refreshDelay;
    [SerializeField, SnapRange(1f, 10f, 1f)] private int _pagesToRequest;
    [SerializeField, SnapRange(1f, 10f, 1f)] private int _subsPagesToRequest;
    [SerializeField, SnapRange(0.5f, 5f, 0.1f)] private float _nextPageRequestDelay;
    [SerializeField] private string _webShopUrl;

    [SerializeField] private List<CategoryUrl> _categoryUrlPairs = new List<CategoryUrl>();

    private const string _logStart = "[Shop]";
    /// <summary>
    /// Page size and step between page offsets: page i starts at i * 50.
    /// </summary>
    private const int _pageOffset = 50;

    /// <summary>
    /// Seconds since the last refresh, reset to zero by each refresh and by StopRefreshing.
    /// </summary>
    private float _passedTime;
    private bool _refreshActive;

    private const string refreshInventoryError = "[Shop] Unable to receive player inventory items list!";
    private const string refreshSubsError = "[Shop] Unable to receive player inventory items list!";

    public string URL => _webShopUrl;

    #region MonoBehaviour

    private void Awake()
    {
        // The first Shop survives scene loads, and any later copy destroys its GameObject.
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
            return;
        }
    }

    private void Start()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode loadMode)
    {
        if (scene.name == _refreshScene)
        {
            StartRefreshing();
        }
    }

    private void Update()
    {
        // Nothing ticks until StartRefreshing, and because the check comes before the increment
        // the first refresh arrives about _refreshDelay seconds after activation.
        if (!_refreshActive)
        {
            return;
        }

        if (_passedTime >= _refreshDelay)
        {
            _passedTime = 0f;
            RefreshPlayerInventory();
        }

        _passedTime += Time.deltaTime;
    }

    #endregion

    public void StartRefreshing()
    {
        // Players who are logged out get no periodic refresh.
        if (!Auth.Instance.LoggedIn)
        {
            return;
        }

        _refreshActive = true;
    }

    public void StopRefreshing()
    {
        _passedTime = 0f;
        _refreshActive = false;
        // Also cancels page loops still waiting between requests, but replies to requests already
        // sent still arrive.
        StopAllCoroutines();
    }

    public void RefreshPlayerInventory()
    {
        // Cancels the previous cycle's paging so that two loops never overlap; both loops then run
        // side by side.
        StopAllCoroutines();
        StartCoroutine(GetInventoryItemsRoutine(items =>
        {
            UnlockPlayerPacks(items);
        }, error =>
        {
            Logger.LogError(refreshInventoryError, this);
        }));

        StartCoroutine(GetSubsRoutine(subs =>
        {
            UnlockSubPacks(subs);
        }, error =>
        {
            Logger.LogError(refreshInventoryError, this);
        }));
    }

    private IEnumerator GetInventoryItemsRoutine(Action<List<InventoryItemModel>> onSuccess, Action<Error> onError = null)
    {
        // Example: with _pagesToRequest 3 the offsets are 0, 50 and 100, with
        // _nextPageRequestDelay between sends; the loop does not wait for replies.
        int count = _pagesToRequest;
        for (int i = 0; i < count; i++)
        {
            int offset = i * _pageOffset;
            GetInventoryItems(offset, onSuccess, onError);

            // Breaking here skips a useless wait after the final page.
            if (i + 1 == count)
            {
                break;
            }

            yield return Utils.WaitForSeconds(_nextPageRequestDelay);
        }
    }

    private IEnumerator GetSubsRoutine(Action<List<SubscriptionItem>> onSuccess, Action<Error> onError = null)
    {
        int count = _subsPagesToRequest;
        for (int i = 0; i < count; i++)
        {
            int offset = i * _pageOffset;
            GetSubs(offset, onSuccess, onError);

            if (i + 1 == count)
            {
                break;
            }

            yield return Utils.WaitForSeconds(_nextPageRequestDelay);
        }
    }

    private void GetSubs(int offset, Action<List<SubscriptionItem>> onSuccess, Action<Error> onError = null)
    {
        // Each page's subscriptions go to onSuccess on their own, so callers act on each page, not
        // on a merged list.
        XsollaSubscriptions.GetSubscriptions((SubscriptionItems subs) =>
        {
            List<SubscriptionItem> items = subs.items.ToList();
            onSuccess?.Invoke(items);
        }, error =>
        {
            // On error, TokenAutoRefresher decides whether to refresh the token; after a
            // successful refresh the same offset is requested again, with no retry limit here.
            TokenAutoRefresher.Check(error, refreshError =>
            {
                Logger.LogError($"{_logStart} Couldn't refresh invalid token! {refreshError}", this);
            }, () =>
            {
                GetSubs(offset, onSuccess, onError);
            });
        }, _pageOffset, offset, null);
    }

    private void GetInventoryItems(int offset, Action<List<InventoryItemModel>> onSuccess, Action<Error> onError = null)
    {
        XsollaInventory.GetInventoryItems((InventoryItems items) =>
        {
            // Virtual currency entries are dropped, and the rest are mapped to InventoryItemModel
            // with quantity as RemainingUses.
            List<InventoryItemModel> res = items.items.Where(i => !i.type.Equals("virtual_currency")).Select(i =>
                    new InventoryItemModel()
                    {
                        Sku = i.sku,
                        Description = i.description,
                        Name = i.name,
                        ImageUrl = i.image_url,
                        IsConsumable = i.VirtualItemType == VirtualItemType.consumable,
                        InstanceId = i.instance_id,
                        RemainingUses = (uint?)i.quantity,
                        Attributes = ItemInfoConverter.ConvertAttributes(i.attributes),
                        Groups = ItemInfoConverter.ConvertGroups(i.groups),

                    })
                .ToList();
            onSuccess?.Invoke(res);
        }, error =>
        {
            TokenAutoRefresher.Check(error, refreshError =>
            {
                Logger.LogError($"{_logStart} Couldn't refresh invalid token! {refreshError}", this);
            }, () =>
            {
                GetInventoryItems(offset, onSuccess, onError);
            });
        }, _pageOffset, offset, null, null);
    }

    private void UnlockPlayerPacks(List<InventoryItemModel> inventoryItems)
    {
        // Skips when the player is logged out, so a reply that arrives after logout unlocks
        // nothing.
        if (!Auth.Instance.LoggedIn)
        {
            return;
        }

        for (int j = 0; j < inventoryItems.Count; j++)
        {
            // Items whose SKU matches no pack are ignored, and packs are never locked here.
            if (_allPacks.TryGetPack(inventoryItems[j].Sku, out Pack pack))
            {
                pack.Unlock();
            }
        }

        UserAttribute moderatorAttribute = UserAttributes.Instance.GetAttribute("Moderator", out UserAttributes.AttributesError err);
        // true.ToString() is "True", so the attribute value must be exactly that string to unlock
        // the "Mod" pack.
        if (err == UserAttributes.AttributesError.NoError && moderatorAttribute.value == true.ToString())
        {
            if (_allPacks.TryGetPack("Mod", out Pack pack))
            {
                pack.Unlock();
            }
        }
    }

    private void UnlockSubPacks(List<SubscriptionItem> subs)
    {
        if (!Auth.Instance.LoggedIn)
        {
            return;
        }

        for (int i = 0; i < subs.Count; i++)
        {
            // One plan id can unlock several subscriptions, since every match is unlocked.
            string sku = subs[i].plan_external_id;
            for (int j = 0; j < _allSubs.Count; j++)
            {
                Subscription sub = _allSubs[j];
                if (sub.ContainsId(sku))
                {
                    sub.Unlock();
                }
            }
        }

        // After unlocking, a picked shell or paint skin that is not a default and whose source is
        // still locked is reset, so a locked skin does not stay picked.
        if(Skins.Instance.TryGetPickedSkin(ItemCategory.PaintballShell, out var skin))
        {
            if(!skin.Default && !skin.Source.Unlocked)
            {
                Skins.Instance.ResetPickedSkin(ItemCategory.PaintballShell);
            }
        }

        if (Skins.Instance.TryGetPickedSkin(ItemCategory.PaintballPaint, out skin))
        {
            if (!skin.Default && !skin.Source.Unlocked)
            {
                Skins.Instance.ResetPickedSkin(ItemCategory.PaintballPaint);
            }
        }
    }

    public void LockAllPacks()
    {
        for (int i = 0; i < _allPacks.List.Count; i++)
        {
            _allPacks.List[i].Lock();
        }

        for(int i = 0; i < _allSubs.Count; i++)
        {
            _allSubs[i].Lock();
        }
    }

    public string GetUrlForCategory(ItemCategory category)
    {
        // The first pair for the category wins, and with none the general web shop URL is
        // returned.
        for (int i = 0; i < _categoryUrlPairs.Count; i++)
        {
            if (_categoryUrlPairs[i].Category == category)
            {
                return _categoryUrlPairs[i].Url;
            }
        }

        return _webShopUrl;
    }
}
