/*
 * Base asset for perks: an inspector-set name and exclusive flag, plus apply and cancel operations
 * that subclasses implement for an IPerkable target.
 */
using UnityEngine;

public abstract class Perk : ScriptableObject
{
    [SerializeField] private string _name;
    [SerializeField] private bool _exclusive;

    public string Name => _name;

    public bool Exclusive => _exclusive;

    public abstract void ApplyTo(IPerkable perkable);

    public abstract void CancelFrom(IPerkable perkable);
}
