// Stands in for Unity's Application, Debug, Time and Resources: the console log goes to the
// editor host's output, and Resources lists open windows and the project's assets.
using System;
using System.Diagnostics;
using System.Linq;
using UnityStandIn;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Log = 3,
        Exception = 4
    }

    public enum RuntimePlatform
    {
        WindowsEditor = 7,
        LinuxEditor = 16
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>
        /// In this stub the version is a fixed string; Unity returns the version of the editor that
        /// is running.
        /// </summary>
        public static string unityVersion => "2022.3.0f1";

        /// <summary>
        /// In this stub every platform other than Windows reports LinuxEditor, so on macOS it gives
        /// LinuxEditor where Unity gives OSXEditor.
        /// </summary>
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsEditor : RuntimePlatform.LinuxEditor;

        public static void OpenURL(string url)
        {
            EditorState.Print($"[OpenURL] {url}");
        }

        internal static void Log(LogType type, string message)
        {
            EditorState.Print(type == LogType.Log ? message : $"[{type}] {message}");
            logMessageReceived?.Invoke(message, "", type);
        }

        internal static void ClearLogCallbacks()
        {
            logMessageReceived = null;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Application.Log(LogType.Log, message?.ToString());
        }

        public static void LogError(object message)
        {
            Application.Log(LogType.Error, message?.ToString());
        }

        public static void LogException(Exception exception)
        {
            Application.Log(LogType.Exception, exception.ToString());
        }
    }

    public static class Time
    {
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return EditorState.Windows.OfType<T>().Concat(UnityEditor.AssetDatabase.FindAssets<T>()).ToArray();
        }
    }
}
