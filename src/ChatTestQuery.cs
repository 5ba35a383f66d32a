/*
 * Tracks one test chat request. Reset marks it in progress and records the editor time. Progress
 * replaces the partial response, and Succeed or Fail end the request and drop the cancel callback.
 */
using UnityEditor;

namespace AiToolbox.Editor
{
    internal struct ChatTestQuery
    {
        public string response;
        public bool inProgress;
        public bool completed;
        public bool succeeded;
        public double startTime;
        public System.Action cancel;

        public void Reset()
        {
            inProgress = true;
            completed = false;
            succeeded = false;
            response = null;
            startTime = EditorApplication.timeSinceStartup;
        }

        /// <summary>
        /// A null partial response is stored as empty text.
        /// </summary>
        public void Progress(string s)
        {
            response = s == null ? string.Empty : s.Trim();
        }

        /// <summary>
        /// Trim is called on the argument directly, so it must not be null. Because this is a
        /// struct, callers must call these methods on a stored field, not on a copy.
        /// </summary>
        public void Succeed(string s)
        {
            response = s.Trim();
            inProgress = false;
            completed = true;
            succeeded = true;
            cancel = null;
        }
        
        public void Fail()
        {
            response = "Request failed.";
            inProgress = false;
            completed = true;
            succeeded = false;
            cancel = null;
        }
    }
}
