namespace AiToolbox.Editor {
    internal static class DevLog {
        internal static void Log(string message) {
#if DEV_MODE
            UnityEngine.Debug.Log(message);
#endif
        }
    }
}
