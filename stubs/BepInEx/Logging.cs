// Stand-in for BepInEx 5's logging (BepInEx.Logging), written for HeimToolz's start and tests. Not BepInEx's code.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public override string ToString()
        {
            return "[" + Level.ToString().PadRight(7) + ":" + Source.SourceName.PadLeft(10) + "] " + Data;
        }
    }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }

        internal static void Dispatch(object sender, LogEventArgs args)
        {
            lock (Listeners)
                foreach (ILogListener listener in new List<ILogListener>(Listeners)) listener.LogEvent(sender, args);
        }
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) { Logger.Dispatch(this, new LogEventArgs(data, level, this)); }
        public void LogFatal(object data) { Log(LogLevel.Fatal, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }

    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            Console.WriteLine(eventArgs.ToString());
        }
    }

    public class DiskLogListener : ILogListener
    {
        private readonly string _path;

        /// <summary>
        /// The file is always emptied and every level is written, one append per event; BepInEx's
        /// DiskLogListener also takes the lowest level to show and whether to append to an existing
        /// log.
        /// </summary>
        public DiskLogListener(string path)
        {
            _path = path;
            File.WriteAllText(path, string.Empty);
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            File.AppendAllText(_path, eventArgs + Environment.NewLine);
        }
    }
}
