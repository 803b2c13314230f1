/*
 * Mirrors log output onto a TextMeshPro text field while the component is enabled. Unity log
 * messages arrive through Application.logMessageReceived. Toolkit log events are first mapped to a
 * Unity LogType and then passed to the same formatter. Both sources therefore append identically
 * formatted entries to one growing string.
 */
using MasterServerToolkit.Logging;
using TMPro;
using UnityEngine;

public class DebugView : MonoBehaviour
{
    [SerializeField]
    private TMP_Text _text;

    private void Awake()
    {
        // Clears whatever text the field held in the scene, so the view shows only captured
        // entries.
        _text.text = string.Empty;
    }

    private void OnEnable()
    {
        Application.logMessageReceived += OnLogMessageReceived;
        LogAppenders.OnLogEvent += OnLogEventHappened;
    }
    
    private void OnDisable()
    {
        Application.logMessageReceived -= OnLogMessageReceived;
        LogAppenders.OnLogEvent -= OnLogEventHappened;
    }

    private void OnLogMessageReceived(string message, string stackTrace, LogType type)
    {
        // Only Error, Assert and Exception entries carry the stack trace, placed before the
        // message line.
        var stackTraceInfo = type is LogType.Error or
            LogType.Assert or LogType.Exception ? $"-- StackTrace: {stackTrace}" : string.Empty;
        
        var msg = $"-- Type: {type}\n" +
                  $"{stackTraceInfo}" +
                  $"-- Msg: {message}\n\n";
        
        _text.text += msg;
    }

    private void OnLogEventHappened(MasterServerToolkit.Logging.Logger logger, LogLevel logLevel, object message)
    {
        // Error and Fatal map to Error, Warn maps to Warning, and every other level stays Log; no
        // stack trace is available from this source.
        LogType unityLogLevel = LogType.Log;
        if (logLevel == LogLevel.Error ||
            logLevel == LogLevel.Fatal)
        {
            unityLogLevel = LogType.Error;
        }
        else if (logLevel == LogLevel.Warn)
        {
            unityLogLevel = LogType.Warning;
        }
        
        OnLogMessageReceived((string)message, string.Empty, unityLogLevel);
    }
}
