/*
 * Thin wrappers over Unity's Debug log calls. LogException logs an exception as an error, prefixed
 * by its source in brackets.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Logger
{
    public static void Log(object message, Object context = null)
    {
        Debug.Log(message, context);
    }

    public static void LogWarning(object message, Object context = null)
    {
        Debug.LogWarning(message, context);
    }

    public static void LogError(object message, Object context = null)
    {
        Debug.LogError(message, context);
    }

    public static void LogException(Exception exception, string source)
    {
        // The exception's ToString carries its type, message and stack trace.
        Debug.LogError($"[{source}] {exception}");
    }
}
