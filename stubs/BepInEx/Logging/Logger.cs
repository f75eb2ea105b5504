// Stand-in for BepInEx's logging (BepInEx.Logging): log sources that write to the console.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags] public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public override string ToString() => "[" + Level + " : " + Source.SourceName + "] " + Data;
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            // Every message is printed here directly, whereas BepInEx's ManualLogSource only
            // raises LogEvent and leaves output to listeners.
            Console.WriteLine(args.ToString());
            LogEvent?.Invoke(this, args);
            Logger.Notify(this, args);
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void Dispose() { }
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
        internal static void Notify(object sender, LogEventArgs args)
        {
            ILogListener[] listeners;
            lock (Listeners) { listeners = new ILogListener[Listeners.Count]; Listeners.CopyTo(listeners, 0); }
            foreach (var listener in listeners) listener.LogEvent(sender, args);
        }
    }
}
