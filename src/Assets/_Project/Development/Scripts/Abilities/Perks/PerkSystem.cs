/*
 * Applies every perk in _activePerks to the target component at Start and cancels them on destroy.
 * _appliedPerks tracks which perks are currently applied.
 */
using System;
using System.Collections.Generic;
using NaughtyAttributes;
using UnityEngine;

public class PerkSystem : MonoBehaviour
{
    private IPerkable TargetPerkable => _target as IPerkable;
            
    [Expandable]
    [SerializeField] private List<Perk> _activePerks = new List<Perk>();
    [SerializeField] private MonoBehaviour _target;
    
    private readonly List<Perk> _appliedPerks = new List<Perk>();

    private void OnEnable()
    {
        Utils.Validate(this, _target, nameof(_target));
    }

    private void OnDestroy()
    {
        CancelAllPerks();
    }

    private void Start()
    {
        ApplyAllPerks();
    }
    
    private void ApplyAllPerks()
    {
        if (_target == null)
        {
            return;
        }
        
        foreach (Perk perk in _activePerks)
            ApplyPerk(perk);
    }

    /// <summary>
    /// Walks the configured list, not _appliedPerks, so perks added later through ApplyPerk are not
    /// cancelled here.
    /// </summary>
    private void CancelAllPerks()
    {
        if (_target == null)
        {
            return;
        }
        
        foreach (Perk perk in _activePerks)
            CancelPerk(perk);
    }

    /// <summary>
    /// An exclusive perk can be applied only once. A non-exclusive perk can be applied repeatedly
    /// and gets one list entry per application.
    /// </summary>
    public void ApplyPerk(Perk perk)
    {
        if (_target == null)
            throw new ArgumentNullException(nameof(_target), $"Cannot apply perk {perk.Name} because target is null!");

        if (_appliedPerks.Contains(perk) && perk.Exclusive)
            throw new ArgumentException($"Perk {perk.Name} is exclusive but it is already active!", nameof(perk));

        Logger.Log($"Applying {perk.Name} perk to {_target.name}", this);
        
        perk.ApplyTo(TargetPerkable);
        _appliedPerks.Add(perk);
    }

    /// <summary>
    /// Only applied perks can be cancelled. Remove drops a single entry, so a perk applied twice
    /// needs two cancels.
    /// </summary>
    public void CancelPerk(Perk perk)
    {
        if (_target == null)
            throw new ArgumentNullException(nameof(_target), $"Cannot cancel perk {perk.Name} because target is null!");

        if (_appliedPerks.Contains(perk) == false)
            throw new ArgumentException($"Perk {perk.Name} is not active so it cannot be canceled!", nameof(perk));

        Logger.Log($"Cancelling {perk.Name} perk from {_target.name}", this);
        
        perk.CancelFrom(TargetPerkable);
        _appliedPerks.Remove(perk);
    }
}
