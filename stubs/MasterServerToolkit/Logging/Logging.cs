// Stand-in for MasterServerToolkit.Logging (MasterServerToolkit): named loggers whose messages go to LogAppenders and the engine log.
using System;

namespace MasterServerToolkit.Logging
{
    public enum LogLevel : byte { All, Trace, Debug, Info, Warn, Error, Fatal, Off }

    public static class LogAppenders
    {
        public static event Action<Logger, LogLevel, object> OnLogEvent;

        internal static void Append(Logger logger, LogLevel level, object message)
        {
            OnLogEvent?.Invoke(logger, level, message);
            if (level >= LogLevel.Error) UnityEngine.Debug.LogError(message);
            else if (level == LogLevel.Warn) UnityEngine.Debug.LogWarning(message);
            else UnityEngine.Debug.Log(message);
        }
    }

    public class Logger
    {
        public Logger(string name) { Name = name; }

        public string Name { get; }
        public LogLevel LogLevel { get; set; } = LogLevel.Info;

        public void Log(LogLevel level, object message)
        {
            if (level >= LogLevel && level != LogLevel.Off) LogAppenders.Append(this, level, message);
        }

        public void Log(object message) => Log(LogLevel.Info, message);
        public void LogError(object message) => Log(LogLevel.Error, message);
    }
}
