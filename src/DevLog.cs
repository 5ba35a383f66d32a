namespace AiToolbox.Editor {
    internal static class DevLog {
        internal static void M(string message) {
#if DEV_MODE
            UnityEngine.Debug.Log(message);
#endif
        }
    }
}
