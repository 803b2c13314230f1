/*
 * An integer resource of a fixed type. It raises Changed with the old and new amount only when the
 * value actually differs; going from 5 to 8 gives (5, 8).
 */
using UnityEngine;
using UnityEngine.Events;

public class ResourceInt : IResource
{
    private int _amount;

    public event UnityAction<int, int> Changed;

    public ResourceType Type { get; }
    public int Amount
    {
        get { return _amount; }
        set 
        {
            if(_amount == value) 
            {
                return;
            }
            int last = _amount;
            _amount = value;
            Changed?.Invoke(last, _amount);
        }
    }

    public ResourceInt(ResourceType type, int amount = 0)
    {
        Type = type;
        Amount = amount;
    }
}
