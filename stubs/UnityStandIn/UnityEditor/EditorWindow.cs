// Stands in for Unity's editor windows, inspectors and settings providers. Windows are listed by
// the editor host, which calls their OnGUI; the inspector and the Project Settings window are the
// stand-in's own.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;
using UnityStandIn;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public class EditorWindow : ScriptableObject
    {
        public Rect position { get; set; } = new Rect(0, 0, 400, 300);
        public Vector2 minSize { get; set; }
        public Vector2 maxSize { get; set; }
        public GUIContent titleContent { get; set; } = new GUIContent();
        public VisualElement rootVisualElement { get; } = new VisualElement();

        /// <summary>
        /// The utility argument is ignored in this stub, so a plain window is always opened; in
        /// Unity, true opens a floating utility window.
        /// </summary>
        public static T GetWindow<T>(bool utility = false, string title = null, bool focus = true) where T : EditorWindow
        {
            var window = EditorState.OpenWindows.OfType<T>().FirstOrDefault() ?? CreateInstance<T>();
            if (title != null || string.IsNullOrEmpty(window.titleContent.text))
                window.titleContent = new GUIContent(title ?? typeof(T).Name);
            window.Show();
            return window;
        }

        public void Show()
        {
            if (!EditorState.OpenWindows.Contains(this))
                EditorState.OpenWindows.Add(this);
            EditorState.Focused = this;
        }

        public void Close()
        {
            if (Destroyed)
                return;
            EditorState.OpenWindows.Remove(this);
            if (EditorState.Focused == this)
                EditorState.Focused = EditorState.OpenWindows.LastOrDefault();
            Destroyed = true;
            Messages.Send(this, "OnDisable");
            Messages.Send(this, "OnDestroy");
        }

        /// <summary>
        /// Repaint does nothing in this stub, unlike Unity, which schedules the window to be
        /// redrawn; here OnGUI runs only when the host calls it.
        /// </summary>
        public void Repaint()
        {
        }
    }

    public class Editor : ScriptableObject
    {
        public static event Action<Editor> finishedDefaultHeaderGUI;

        public Object target { get; private set; }

        public static Editor CreateEditor(Object targetObject)
        {
            // Only a Material gets a MaterialEditor in this stub; Unity picks any editor class
            // registered for the target's type with [CustomEditor].
            var editor = targetObject is Material ? new MaterialEditor() : new Editor();
            editor.target = targetObject;
            return editor;
        }

        internal static void FinishDefaultHeaderGUI(Editor editor)
        {
            finishedDefaultHeaderGUI?.Invoke(editor);
        }
    }

    public class MaterialEditor : Editor
    {
        /// <summary>
        /// In this stub no material properties are drawn and false is always returned, while Unity
        /// draws each property of the material.
        /// </summary>
        public bool PropertiesGUI()
        {
            return false;
        }

        public void DrawPreview(Rect previewArea)
        {
        }
    }

    /// <summary>
    /// The inspector of the selection: its components, then what the header GUI hooks draw.
    /// </summary>
    internal sealed class InspectorWindow : EditorWindow
    {
        private void OnGUI()
        {
            var target = Selection.activeObject;
            if (target == null)
            {
                Recorder.Label("Nothing selected.");
                return;
            }

            Recorder.Label($"{target.name} ({target.GetType().Name})", "inspecting");
            if (target is GameObject gameObject)
            {
                foreach (var component in gameObject.GetComponents<Component>())
                    Recorder.Label(component.GetType().Name, "component");
            }

            Editor.FinishDefaultHeaderGUI(Editor.CreateEditor(target));
        }
    }

    public enum SettingsScope
    {
        Project = 1
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SettingsProviderAttribute : Attribute
    {
    }

    public class SettingsProvider
    {
        /// <summary>
        /// The scope and keywords are dropped in this stub; Unity keeps the keywords for the
        /// Project Settings search.
        /// </summary>
        public SettingsProvider(string path, SettingsScope scopes, IEnumerable<string> keywords = null)
        {
            settingsPath = path;
        }

        public string settingsPath { get; }

        public virtual void OnGUI(string searchContext)
        {
        }

        public void Repaint()
        {
        }
    }

    public static class SettingsService
    {
        public static EditorWindow OpenProjectSettings(string settingsPath = null)
        {
            var window = EditorWindow.GetWindow<SettingsWindow>(false, "Project Settings");
            EditorState.Print($"[Project Settings] {window.Select(settingsPath)}");
            return window;
        }
    }

    /// <summary>
    /// The Project Settings window: the page of the provider that a [SettingsProvider] method gives.
    /// </summary>
    internal sealed class SettingsWindow : EditorWindow
    {
        private List<SettingsProvider> _providers;
        private SettingsProvider _selected;

        internal string Select(string settingsPath)
        {
            _providers ??= AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == typeof(SettingsProvider).Assembly.GetName().Name))
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(m => m.GetCustomAttribute<SettingsProviderAttribute>() != null)
                .Select(m => (SettingsProvider)m.Invoke(null, null))
                .ToList();
            _selected = _providers.FirstOrDefault(p => p.settingsPath == settingsPath) ?? _providers.FirstOrDefault();
            return _selected?.settingsPath;
        }

        private void OnGUI()
        {
            if (_selected == null)
            {
                Recorder.Label("No settings provider.");
                return;
            }

            Recorder.Label(_selected.settingsPath, "page");
            _selected.OnGUI("");
        }
    }
}
