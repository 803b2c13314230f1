// Stand-in for the Xsolla SDK store (Xsolla.Inventory, Xsolla.Subscriptions): unpaid answers from the account store.
using System;
using System.Collections.Generic;
using System.Linq;
using Xsolla.Core;

namespace Xsolla.Inventory
{
    public class InventoryItem
    {
        public string sku;
        public string name;
        public string description;
        public string image_url;
        public string type;
        public string instance_id;
        public int? quantity;
        public Dictionary<string, string> attributes = new Dictionary<string, string>();
        public string[] groups = new string[0];

        public VirtualItemType VirtualItemType => VirtualItemType.nonConsumable;
    }

    public class InventoryItems
    {
        public InventoryItem[] items;
    }

    public class VirtualCurrencyBalance
    {
        public string sku;
        public int amount;
    }

    public class VirtualCurrencyBalances
    {
        public VirtualCurrencyBalance[] items;
    }

    // Owned only what a test put in (XsollaBackend.AddItem) or a server granted; otherwise empty, balance 0.
    public static class XsollaInventory
    {
        /// <summary>
        /// locale and platform are ignored, and items come from the in-memory account, whereas the
        /// Xsolla SDK sends these to the server.
        /// </summary>
        public static void GetInventoryItems(Action<InventoryItems> onSuccess, Action<Error> onError, int limit = 50, int offset = 0,
            string locale = null, string platform = null)
        {
            if (XsollaBackend.TryCurrent(onError, out var me))
            {
                onSuccess?.Invoke(new InventoryItems
                {
                    items = me.Items.Skip(offset).Take(limit)
                        .Select(i => new InventoryItem { sku = i.Key, name = i.Key, type = "virtual_good", instance_id = i.Key, quantity = i.Value })
                        .ToArray()
                });
            }
        }

        public static void GetVirtualCurrencyBalance(Action<VirtualCurrencyBalances> onSuccess, Action<Error> onError)
        {
            if (XsollaBackend.TryCurrent(onError, out var me))
            {
                onSuccess?.Invoke(new VirtualCurrencyBalances
                {
                    items = me.Balances.Select(b => new VirtualCurrencyBalance { sku = b.Key, amount = b.Value }).ToArray()
                });
            }
        }
    }
}

namespace Xsolla.Subscriptions
{
    public class SubscriptionItem
    {
        public string plan_external_id;
    }

    public class SubscriptionItems
    {
        public SubscriptionItem[] items;
    }

    // No subscription is ever active here.
    public static class XsollaSubscriptions
    {
        /// <summary>
        /// For a signed-in user this always succeeds with an empty list and ignores limit, offset
        /// and locale, whereas the Xsolla SDK returns the user's subscriptions from the server.
        /// </summary>
        public static void GetSubscriptions(Action<SubscriptionItems> onSuccess, Action<Error> onError, int limit = 50, int offset = 0,
            string locale = null)
        {
            if (XsollaBackend.TryCurrent(onError, out _))
            {
                onSuccess?.Invoke(new SubscriptionItems { items = new SubscriptionItem[0] });
            }
        }
    }
}
