/*
 * Property attribute carrying one method name, read-only after construction.
 */
using UnityEngine;

public class OnChangedCallbackAttribute : PropertyAttribute
{
    public readonly string MethodName;

    public OnChangedCallbackAttribute(string methodName)
    {
        MethodName = methodName;
    }
}
