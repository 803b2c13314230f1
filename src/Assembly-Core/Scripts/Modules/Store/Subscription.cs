/*
 * ScriptableObject for a subscription that groups product ids with subscription packs. Unlock sets
 * the flag, unlocks every pack and raises UnlockHappened. Lock clears the flag and locks every
 * pack without raising an event. ContainsId does a linear exact-match search over _ids.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "NewSubscription", menuName = "SO/Subscription", order = 51)]
public class Subscription : ScriptableObject
{
    public bool Unlocked => _unlocked;

    /// <summary>
    /// This plain private field is not serialized by Unity, so it starts false whenever the asset
    /// loads.
    /// </summary>
    private bool _unlocked = false;

    [SerializeField] private List<string> _ids = new();
    [SerializeField] private List<SubscriptionPack> _packs = new();

    public event UnityEngine.Events.UnityAction UnlockHappened;

    public bool ContainsId(string id)
    {
        for (int i = 0; i < _ids.Count; i++)
        {
            if (id == _ids[i])
                return true;
        }

        return false;
    }

    public void Lock()
    {
        _unlocked = false;
        for (int i = 0; i < _packs.Count; i++)
        {
            _packs[i].Lock();
        }
    }

    public void Unlock()
    {
        _unlocked = true;
        for (int i = 0; i < _packs.Count; i++)
        {
            _packs[i].Unlock();
        }
        UnlockHappened?.Invoke();
        Logger.LogWarning($"{_logStart} {this.name} Unlocked!");
    }


    private const string _logStart = "[Subscription]";
}
