// Replacement for the BepInEx 5 mod loader: log sources writing to the console and BepInEx/LogOutput.log.
using System;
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
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        // "[Info   :Source] text"
        public override string ToString() => "[" + Level.ToString().PadRight(7) + ":" + Source.SourceName + "] " + Data;
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            // Every source reaches the console and file here, even one made with new. In BepInEx,
            // a ManualLogSource reaches the log listeners only once it is in Logger.Sources, as
            // CreateLogSource arranges.
            Logger.Write(this, args);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    // Where every source's lines go: the console, BepInEx/LogOutput.log and the host's LogEvent.
    public static class Logger
    {
        private static readonly object s_lock = new object();

        internal static readonly ManualLogSource Loader = new ManualLogSource("BepInEx");

        // Raised for every line of every source (sender: the source).
        public static event EventHandler<LogEventArgs> LogEvent;

        internal static string LogFilePath => Path.Combine(Paths.BepInExRootPath, "LogOutput.log");

        internal static void Write(ManualLogSource source, LogEventArgs args)
        {
            string line = args.ToString();
            lock (s_lock)
            {
                Console.WriteLine(line);
                try
                {
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    File.AppendAllText(LogFilePath, line + Environment.NewLine);
                }
                catch (IOException)
                {
                    // The console still has the line.
                }
            }
            LogEvent?.Invoke(source, args);
        }

        // A new run starts a new log file.
        internal static void StartNewFile()
        {
            lock (s_lock)
            {
                if (File.Exists(LogFilePath))
                {
                    File.Delete(LogFilePath);
                }
            }
        }
    }
}
