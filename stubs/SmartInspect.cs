// Stand-in for Gurock SmartInspect (a commercial logging library that no package registry serves).
// Only the members the driver calls. When enabled, entries at or above the level are appended to
// the file named by filename= in the file(...) part of Connections.
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Gurock.SmartInspect
{
    public enum Level
    {
        Debug,
        Verbose,
        Message,
        Warning,
        Error,
        Fatal,
        Control
    }

    public class SmartInspect
    {
        private static readonly object FileLock = new object();

        public string AppName { get; set; }
        public string Connections { get; set; }
        public Level Level { get; set; } = Level.Debug;
        public bool Enabled { get; set; }

        internal void Write(Level level, string session, string text)
        {
            if (!Enabled || level < Level) return;
            // Only the filename of the first file(...) connection is used, and entries are
            // appended as plain text; the library also offers other protocols such as tcp and
            // pipe, and its file protocol writes its own binary log format.
            var match = Regex.Match(Connections ?? "", "file\\([^)]*filename=\"([^\"]+)\"");
            if (!match.Success) return;
            lock (FileLock)
                File.AppendAllText(match.Groups[1].Value,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {AppName} {session} {level}: {text}{Environment.NewLine}");
        }
    }

    public static class SiAuto
    {
        public static readonly SmartInspect Si = new SmartInspect();
        public static readonly Session Main = new Session(Si, "Main");
    }

    /// <summary>
    /// Empty here; the library's class watches a configuration file and loads its settings into a
    /// SmartInspect instance when it changes.
    /// </summary>
    public class ConfigurationTimer
    {
    }

    public class Session
    {
        private readonly SmartInspect _parent;
        private readonly string _name;

        public Session(SmartInspect parent, string name)
        {
            _parent = parent;
            _name = name;
        }

        private void Write(Level level, string text) => _parent.Write(level, _name, text);

        private static string Format(string msg, object[] args) =>
            args == null || args.Length == 0 ? msg : string.Format(msg, args);

        public void EnterProcess(string name) => Write(Level.Control, "Enter process " + name);
        public void LeaveProcess(string name) => Write(Level.Control, "Leave process " + name);
        public void LogSeparator() => Write(Level.Control, new string('-', 40));
        public void EnterMethod(string name) => Write(Level.Control, "Enter " + name);
        public void LeaveMethod(string name) => Write(Level.Control, "Leave " + name);
        public void EnterMethod(Level level, object instance, string name) => Write(level, $"Enter {instance?.GetType().Name}.{name}");
        public void LeaveMethod(Level level, object instance, string name) => Write(level, $"Leave {instance?.GetType().Name}.{name}");
        public void LogMessage(string msg) => Write(Level.Message, msg);
        public void LogDebug(string msg, params object[] args) => Write(Level.Debug, Format(msg, args));
        public void LogWarning(string msg, params object[] args) => Write(Level.Warning, Format(msg, args));
        public void LogError(string msg, params object[] args) => Write(Level.Error, Format(msg, args));
        public void LogException(Exception ex) => Write(Level.Error, ex?.ToString());
        public void LogException(string msg, Exception ex) => Write(Level.Error, msg + ": " + ex);
        public void LogObject(string title, object o) => Write(Level.Debug, $"{title} = {o}");
        public void LogDateTime(string name, DateTime value) => Write(Level.Debug, $"{name} = {value:O}");
        public void LogString(Level level, string name, string value) => Write(level, $"{name} = {value}");
        public void LogInt(string name, int value) => Write(Level.Debug, $"{name} = {value}");
    }
}

namespace Gurock.SmartInspect.DebugTrace
{
    public class SmartInspectTraceListener : TraceListener
    {
        private readonly Session _session;

        public SmartInspectTraceListener(Session session)
        {
            _session = session;
        }

        public override void Write(string message) => _session.LogMessage(message);
        public override void WriteLine(string message) => _session.LogMessage(message);
    }
}
