// Stand-in for UnityEngine.Debug and Application: logs go to the host's sink, paths come from the host's game folder.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, WindowsEditor = 7 }

    public static class Debug
    {
        /// <summary>Where Unity's log lines go; the host points it at its console log.</summary>
        public static Action<LogType, string> Sink = (type, message) => Console.WriteLine("[" + type + "] " + message);
        /// <summary>
        /// Fixed at false here; Unity reports true in the editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => false;
        public static void Log(object message) => Sink(LogType.Log, message?.ToString() ?? "Null");
        public static void Log(object message, Object context) => Log(message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Sink(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => Sink(LogType.Error, message?.ToString() ?? "Null");
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception exception) => Sink(LogType.Exception, exception.ToString());
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void Assert(bool condition) { if (!condition) Sink(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Sink(LogType.Assert, message?.ToString()); }
        /// <summary>
        /// Draws nothing; Unity draws the line in the editor's Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }
    }

    public static class Application
    {
        /// <summary>The game folder the host laid out; dataPath and persistentDataPath live inside it.</summary>
        public static string GameRoot = Environment.CurrentDirectory;
        public static string dataPath => System.IO.Path.Combine(GameRoot, "TotallyAccurateBattleSimulator_Data");
        public static string persistentDataPath => System.IO.Path.Combine(GameRoot, "PersistentData");
        public static string streamingAssetsPath => System.IO.Path.Combine(dataPath, "StreamingAssets");
        public static string unityVersion => "2019.3.14f1";
        public static string version => "1.0";
        public static string productName => "Totally Accurate Battle Simulator";
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused { get; set; } = true;
        /// <summary>
        /// Always true here; Unity reports true only when the player is started in batch mode.
        /// </summary>
        public static bool isBatchMode => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static event Action quitting;
        public static event Action<bool> focusChanged;
        public static bool QuitRequested { get; private set; }
        /// <summary>
        /// Only sets QuitRequested and raises quitting, so the process keeps running; Unity shuts
        /// the player down.
        /// </summary>
        public static void Quit() { QuitRequested = true; quitting?.Invoke(); }
        /// <summary>
        /// Ignores the exit code, which Unity would hand to the process.
        /// </summary>
        public static void Quit(int exitCode) => Quit();
        /// <summary>
        /// Only logs the address; Unity opens it in the browser.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
    }
}
