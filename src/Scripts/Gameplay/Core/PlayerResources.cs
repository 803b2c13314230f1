/*
 * Singleton that keeps one integer currency alive across scene loads and re-raises its Changed
 * event as CurrencyChanged(old, new). Add, CanSpend and Spend all act on that single resource,
 * whatever ResourceType is passed.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

public class PlayerResources : MonoBehaviour
{
    [SerializeField]
    private ResourceInfo _currencyInfo;

    private ResourceInt _currency;

    public static PlayerResources Instance;

    public event UnityAction<int, int> CurrencyChanged;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }

        DontDestroyOnLoad(gameObject);

        Init();
    }

    private void Init()
    {
        // The amount starts at zero on every Init; nothing is loaded here.
        _currency = new ResourceInt(_currencyInfo.Type, 0);
        _currency.Changed += OnCurrencyChanged;
    }

    private void OnDestroy()
    {
        _currency.Changed -= OnCurrencyChanged;
    }

    public void Add(ResourceType type, int amount)
    {
        _currency.Amount += amount;
    }

    public bool CanSpend(ResourceType type, int amount)
    {
        // An amount equal to the balance passes, for example 10 against a balance of 10 returns
        // true.
        return _currency.Amount >= amount;
    }

    public void Spend(ResourceType type, int amount)
    {
        _currency.Amount -= amount;
    }
    
    private void OnCurrencyChanged(int oldValue, int curValue)
    {
        CurrencyChanged?.Invoke(oldValue, curValue);
    }
}
