// Stand-in for BepInEx (BepInEx.Logging): log sources that print to standard output.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging {
    [Flags]
    public enum LogLevel {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public partial class ManualLogSource {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) {
            SourceName = sourceName;
        }

        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data) {
            Console.Out.WriteLine($"[{level}:{SourceName}] {data}");
            Console.Out.Flush();
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void Dispose() {
            Logger.Sources.Remove(this);
        }
    }

    public partial class LogEventArgs : EventArgs {
        public object Data { get; }
        public LogLevel Level { get; }
        public object Source { get; }

        public LogEventArgs(object data, LogLevel level, object source) {
            Data = data;
            Level = level;
            Source = source;
        }
    }

    public static partial class Logger {
        public static readonly List<ManualLogSource> Sources = new List<ManualLogSource>();

        public static ManualLogSource CreateLogSource(string sourceName) {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }
    }
}
