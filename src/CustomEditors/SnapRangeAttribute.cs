/*
 * Property attribute holding read-only min, max and step values; step defaults to zero.
 */
using UnityEngine;

public class SnapRangeAttribute : PropertyAttribute
{
    public readonly float Min;
    public readonly float Max;
    public readonly float Step;

    public SnapRangeAttribute(float min, float max, float step = 0f)
    {
        Min = min;
        Max = max;
        Step = step;
    }
}
