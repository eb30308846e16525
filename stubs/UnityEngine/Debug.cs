// Stand-in for Unity's Debug and Application (log, persistentDataPath), written from the game's calls.
// Log lines go to standard output and raise Application.logMessageReceivedThreaded.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Assert value (1) is absent from this stub; Error, Warning, Log and Exception keep
    /// Unity's numbers.
    /// </summary>
    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public static partial class Debug
    {
        public static void Log(object message) { Write(LogType.Log, Str(message), ""); }
        public static void LogWarning(object message) { Write(LogType.Warning, Str(message), ""); }
        public static void LogError(object message) { Write(LogType.Error, Str(message), Environment.StackTrace); }
        public static void LogException(Exception exception)
        {
            Write(LogType.Exception, $"{exception.GetType().Name}: {exception.Message}", exception.StackTrace ?? "");
        }

        static string Str(object message) { return message == null ? "Null" : message.ToString(); }

        static void Write(LogType type, string message, string stack)
        {
            lock (StubEngine.console_lock) {
                switch (type) {
                    case LogType.Log: Console.Out.WriteLine(message); break;
                    case LogType.Warning: Console.Out.WriteLine("Warning: " + message); break;
                    case LogType.Exception:
                        Console.Out.WriteLine(message);
                        Console.Error.WriteLine(message + "\n" + stack);
                        break;
                    default: Console.Out.WriteLine(type + ": " + message); break;
                }
                Console.Out.Flush();
            }
            Application.RaiseLog(message, stack, type);
        }
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceivedThreaded;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }

        /// <summary>From the environment variable NANINDUSTRY_DATA; ./data under the working
        /// directory when it is not set. The folder is created on first use.</summary>
        public static string persistentDataPath {
            get {
                var p = Environment.GetEnvironmentVariable("NANINDUSTRY_DATA");
                if (string.IsNullOrEmpty(p)) p = Path.Combine(Directory.GetCurrentDirectory(), "data");
                p = Path.GetFullPath(p);
                Directory.CreateDirectory(p);
                return p;
            }
        }
    }
}
