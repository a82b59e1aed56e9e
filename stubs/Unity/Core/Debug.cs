// Stand-in for the Unity engine (UnityEngine core): Debug logging to the standard error stream.
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum LogOption { None = 0, NoStacktrace = 1 }

    public static class Debug
    {
        static readonly object s_Lock = new object();

        /// <summary>
        /// Fixed at true in this stub, whereas Unity gives false in release (non-development)
        /// player builds.
        /// </summary>
        public static bool isDebugBuild => true;
        public static bool developerConsoleVisible { get; set; }

        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void LogFormat(LogType logType, LogOption logOptions, Object context, string format, params object[] args) => Write(logType, string.Format(format, args), context);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogAssertion(object message) => Write(LogType.Assert, message, null);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            if (exception is null) return;
            // The engine's own reflection frames say nothing about the game: leave them out.
            var lines = exception.ToString().Split('\n');
            var kept = Array.FindAll(lines, l => !l.Contains(" System.Reflection.") && !l.Contains("InvokeStub_") && !l.Contains(" UnityEngine.Engine."));
            Emit(LogType.Exception, exception.GetType().Name + ": " + exception.Message, string.Join("\n", kept));
        }



        static void Write(LogType type, object message, Object context)
        {
            string text = message is null ? "Null" : message.ToString();
            Emit(type, text, type == LogType.Log ? "" : Environment.StackTrace);
        }

        /// <summary>
        /// Logs, warnings, errors and assertions print only their text here, with no stack trace
        /// and no context object, while Unity attaches a stack trace to each such entry by default.
        /// </summary>
        static void Emit(LogType type, string text, string stack)
        {
            string prefix = type switch
            {
                LogType.Warning => "[warning] ",
                LogType.Error => "[error] ",
                LogType.Assert => "[assert] ",
                LogType.Exception => "[exception] ",
                _ => "",
            };
            lock (s_Lock)
            {
                if (type == LogType.Exception) Console.Error.WriteLine(prefix + stack);
                else Console.Error.WriteLine(prefix + text);
            }
        }
    }
}
