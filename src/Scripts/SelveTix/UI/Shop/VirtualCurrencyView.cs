/*
 * Shows virtual currency balances in text fields keyed by SKU, polling the inventory every
 * _refreshDelay seconds while the user is logged in. Login and logout events start and stop the
 * timer, and each fetched balance updates the field whose SKU matches it.
 */
using System.Collections.Generic;
using UnityEngine;
using Xsolla.Core;
using TMPro;
using System;
using Xsolla.Inventory;

public class VirtualCurrencyView : MonoBehaviour
{
    [Serializable]
    public class CurrencyView
    {
        public string SKU;
        public TMP_Text View;
    }

    [SerializeField] private List<CurrencyView> _list = new List<CurrencyView>();
    [SerializeField] [SnapRange(1, 30, 0.5f)] private float _refreshDelay;

    private readonly Dictionary<string, CurrencyView> _views = new Dictionary<string, CurrencyView>();
    const string _logStart = "[VirtualCurrencyView]";

    bool _timerActive = false;
    float _timePassed = 0;


    private void Start()
    {
        for (int i = 0; i < _list.Count; i++)
        {
            // Dictionary.Add throws on a repeated SKU, so each SKU may appear only once in _list.
            _views.Add(_list[i].SKU, _list[i]);
        }

        if (Auth.Instance != null)
        {
            Auth.Instance.LoginFinished += OnLoginFinished;
            Auth.Instance.LogoutHappened += OnLogoutHappened;
        }

        // When the user is not logged in at start, the timer stays off until LoginFinished fires.
        if (!(Auth.ExistsAndLoggedIn))
        {
            OnLogoutHappened();
            return;
        }

        _timerActive = true;
    }

    private void OnDestroy()
    {
        if (Auth.Instance != null)
        {
            Auth.Instance.LoginFinished -= OnLoginFinished;
            Auth.Instance.LogoutHappened -= OnLogoutHappened;
        }
    }

    void OnLoginFinished()
    {
        _timerActive = true;
        _timePassed = 0;
    }
    void OnLogoutHappened()
    {
        _timerActive = false;
        _timePassed = 0;
    }

    private void Update()
    {
        if (!_timerActive) return;

        // The first refresh comes only after a full delay, not at once; with _refreshDelay 5 it
        // happens on the first frame after at least 5 seconds have built up.
        if (_timePassed >= _refreshDelay)
        {
            _timePassed = 0;
            RefreshBalance();
        }
        else _timePassed += Time.deltaTime;
    }

    private void RefreshBalance()
    {
        XsollaInventory.GetVirtualCurrencyBalance(GetVirtualCurrency,
        (error) =>
        {
            // On error, TokenAutoRefresher.Check receives a callback that logs the error, plus
            // RefreshBalance itself as a second callback.
            TokenAutoRefresher.Check(error, (err) =>
            {
                Logger.LogError($"{_logStart} {err}", this);
            }, RefreshBalance);
        });
    }

    private void GetVirtualCurrency(VirtualCurrencyBalances allCurrencies)
    {
        for (int i = 0; i < allCurrencies.items.Length; i++)
        {
            string sku = allCurrencies.items[i].sku;

            // SKUs without a view are skipped, and views missing from the reply keep their
            // previous text.
            if (_views.ContainsKey(sku))
            {
                var view = _views[sku];
                UpdateView(view, allCurrencies.items[i]);
            }
        }
    }

    private void UpdateView(CurrencyView view, VirtualCurrencyBalance balance)
    {
        view.View.text = balance.amount.ToString();
    }
}
