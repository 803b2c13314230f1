/*
 * Holds a per-team tag counter that never goes below zero and reports changes through
 * CountChanged.
 */
using System;

public class TeamTags 
{
    private int _count;
    
    public int Count
    {
        get => _count;
        private set
        {
            if (_count == value) return;

            // At 0, Remove passes -1, which differs from 0, so the count stays 0 yet CountChanged
            // still fires with 0.
            if (value <= 0)
                _count = 0;
            else
                _count = value;
            
            CountChanged?.Invoke(_count);
        }
    }

    private const string _logStart = "[TeamTags]";

    public event Action<int> CountChanged;

    public void ResetValues()
    {
        Count = 0;
    }

    public void Add()
    {
        Count++;
    }
    
    public void Remove()
    {
        Count--;
    }
}
