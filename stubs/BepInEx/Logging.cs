// Stand-in for BepInEx (BepInEx.Logging): log sources that print to standard output.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging {
    /// <summary>
    /// Only Error, Warning and Info exist here, while BepInEx's LogLevel also has None, Fatal,
    /// Message, Debug and All.
    /// </summary>
    [Flags]
    public enum LogLevel {
        Error = 2,
        Warning = 4,
        Info = 16
    }

    public partial class ManualLogSource {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) {
            SourceName = sourceName;
        }

        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data) {
            // Log writes straight to standard output here, whereas in BepInEx it only raises
            // LogEvent and listeners print.
            Console.Out.WriteLine($"[{level}:{SourceName}] {data}");
            Console.Out.Flush();
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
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
