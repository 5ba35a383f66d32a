// Part of the Unity stand-in: what the editor host drives. It opens a project folder, runs editor
// frames, passes compiled scripts in, and runs the windows' OnGUI passes with the host's input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEditor;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace UnityStandIn
{
    public static class EditorState
    {
        internal static readonly List<UnityWebRequest> Requests = new List<UnityWebRequest>();
        internal static readonly List<EditorWindow> OpenWindows = new List<EditorWindow>();
        internal static readonly List<GameObject> SceneObjects = new List<GameObject>();
        internal static readonly List<Action> Singletons = new List<Action>();

        /// <summary>
        /// Where the console log, dialogs and opened pages are printed.
        /// </summary>
        public static TextWriter Output { get; set; } = Console.Out;

        public static IReadOnlyList<EditorWindow> Windows => OpenWindows;
        public static EditorWindow Focused { get; internal set; }

        /// <summary>
        /// Set when a script under Assets/ was written or deleted; the host compiles on its next frame.
        /// </summary>
        public static bool ScriptsDirty { get; internal set; }

        public static Assembly Scripts { get; private set; }

        public static bool Busy
        {
            get
            {
                lock (Requests)
                    return Requests.Count > 0 || ScriptsDirty;
            }
        }

        internal static void Print(string text)
        {
            Output.WriteLine(text);
        }

        /// <summary>
        /// Opens a project folder (made with its Assets/ if missing) as the current directory, signed
        /// in as userName (empty: signed out), leaving nothing of the project open before.
        /// </summary>
        public static void OpenProject(string folder, string userName)
        {
            Quit();
            lock (Requests)
            {
                Requests.ForEach(r => r.Abort());
                Requests.Clear();
            }

            OpenWindows.Clear();
            Focused = null;
            SceneObjects.Clear();
            Selection.activeObject = null;
            EditorApplication.update = null;
            Application.ClearLogCallbacks();
            AssemblyReloadEvents.Reset();

            Directory.CreateDirectory(Path.Combine(folder, "Assets"));
            Directory.SetCurrentDirectory(folder);
            CloudProjectSettings.userName = userName ?? "";
            EditorPrefs.Reset();
            AssetDatabase.Reset();
            Scripts = null;
            ScriptsDirty = true;
        }

        /// <summary>
        /// Disables the settings singletons, which saves them, as quitting the editor does.
        /// </summary>
        public static void Quit()
        {
            foreach (var disable in Singletons.ToList())
                disable();
            Singletons.Clear();
        }

        /// <summary>
        /// One editor frame: web requests move on, then EditorApplication.update runs.
        /// </summary>
        public static void Tick()
        {
            List<UnityWebRequest> requests;
            lock (Requests)
                requests = Requests.ToList();
            foreach (var request in requests.Where(r => r.Update()))
            {
                lock (Requests)
                    Requests.Remove(request);
            }

            foreach (var callback in EditorApplication.update?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try
                {
                    callback.DynamicInvoke();
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }

        public static IEnumerable<string> ScriptFiles()
        {
            return AssetDatabase.ScriptsIn("Assets");
        }

        /// <summary>
        /// The scripts compiled: their types are what MonoScript.GetClass finds, and the assembly
        /// reload event is raised.
        /// </summary>
        public static void ScriptsCompiled(Assembly scripts)
        {
            ScriptsDirty = false;
            Scripts = scripts;
            AssemblyReloadEvents.Raise();
        }

        public static void ScriptsFailed(IEnumerable<string> errors)
        {
            ScriptsDirty = false;
            foreach (var error in errors)
                Debug.LogError(error);
        }

        public static List<Control> Show(EditorWindow window)
        {
            return Recorder.Pass(window, null, null);
        }

        /// <summary>
        /// Runs a pass in which control number `control` takes the input; false when it did not
        /// (no such control, another kind, disabled, or an option it does not have).
        /// </summary>
        public static bool Input(EditorWindow window, string action, int control, string value)
        {
            var input = new Input { Action = action, Target = control, Value = value };
            Recorder.Pass(window, input, null);
            Repaint(window);
            return input.Answered;
        }

        public static void Key(EditorWindow window, KeyCode key, EventModifiers modifiers)
        {
            Recorder.Pass(window, null, new Event { type = EventType.KeyDown, keyCode = key, modifiers = modifiers });
            Repaint(window);
        }

        /// <summary>
        /// Unity repaints a window after each input event: one more plain pass while it is open.
        /// </summary>
        private static void Repaint(EditorWindow window)
        {
            if (OpenWindows.Contains(window))
                Recorder.Pass(window, null, null);
        }

        public static void Select(string assetPath)
        {
            Selection.activeObject = AssetDatabase.LoadAssetAtPath<Object>(assetPath);
        }

        public static GameObject SelectObject(string name)
        {
            var gameObject = SceneObjects.FirstOrDefault(o => o.name == name);
            if (gameObject == null)
            {
                gameObject = new GameObject(name);
                SceneObjects.Add(gameObject);
            }

            Selection.activeObject = gameObject;
            return gameObject;
        }

        public static EditorWindow Inspect()
        {
            return EditorWindow.GetWindow<InspectorWindow>(false, "Inspector");
        }

        public static EditorWindow OpenSettings()
        {
            return SettingsService.OpenProjectSettings();
        }
    }
}
