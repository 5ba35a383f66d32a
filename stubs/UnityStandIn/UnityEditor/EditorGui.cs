// Stands in for Unity's editor GUI (EditorGUI, EditorGUILayout, EditorStyles, EditorGUIUtility,
// ReorderableList): each field is recorded as a control of the current OnGUI pass and answers the
// editor host's input.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityStandIn;

namespace UnityEditor
{
    public enum MessageType
    {
        Info = 1,
        Warning = 2,
        Error = 3
    }

    /// <summary>
    /// Each access makes a new default GUIStyle. Unity returns shared styles, so a change made to
    /// one of these is not seen on the next access, as it would be in Unity.
    /// </summary>
    public static class EditorStyles
    {
        public static GUIStyle label => new GUIStyle();
        public static GUIStyle boldLabel => new GUIStyle();
        public static GUIStyle wordWrappedLabel => new GUIStyle { wordWrap = true };
        public static GUIStyle textArea => new GUIStyle();
        public static GUIStyle helpBox => new GUIStyle();
        public static GUIStyle miniButton => new GUIStyle();
        public static GUIStyle miniButtonLeft => new GUIStyle();
        public static GUIStyle miniButtonMid => new GUIStyle();
        public static GUIStyle miniButtonRight => new GUIStyle();
    }

    public static class EditorGUIUtility
    {
        /// <summary>
        /// Always true, as if the dark skin were on, whatever the user picked in Unity.
        /// </summary>
        public static bool isProSkin => true;
        public static float singleLineHeight => 18f;
        /// <summary>
        /// Fixed at 150 and has no setter. In Unity, labelWidth can be set, and it changes how
        /// later fields are laid out.
        /// </summary>
        public static float labelWidth => 150f;
        public static bool editingTextField { get; set; }

        /// <summary>
        /// A fixed 1920 by 1080 rect, whatever the screen. Unity gives the main editor window's
        /// real position.
        /// </summary>
        public static Rect GetMainWindowPosition()
        {
            return new Rect(0, 0, 1920, 1080);
        }

        /// <summary>
        /// No art is drawn here: the icon is a blank texture named after it.
        /// </summary>
        public static GUIContent IconContent(string name)
        {
            return new GUIContent("", new Texture2D(1, 1) { name = name }, "");
        }
    }

    public static class EditorGUI
    {
        public static int indentLevel { get; set; }

        public static void BeginChangeCheck()
        {
            Recorder.ChangeChecks.Push(GUI.changed);
            GUI.changed = false;
        }

        public static bool EndChangeCheck()
        {
            var changed = GUI.changed;
            GUI.changed = Recorder.ChangeChecks.Pop() || changed;
            return changed;
        }

        public static void BeginDisabledGroup(bool disabled)
        {
            Recorder.DisabledGroups.Push(disabled);
        }

        public static void EndDisabledGroup()
        {
            Recorder.DisabledGroups.Pop();
        }

        public static string TextArea(Rect position, string text)
        {
            return Recorder.Text("", text);
        }

        public static bool Toggle(Rect position, bool value)
        {
            return Recorder.Toggle("", value);
        }

        public static Enum EnumPopup(Rect position, string label, Enum selected)
        {
            return EditorGUILayout.EnumPopup(label, selected);
        }

        /// <summary>
        /// Draws nothing and records no control.
        /// </summary>
        public static void DrawRect(Rect rect, Color color)
        {
        }
    }

    public static class EditorGUILayout
    {
        public static void BeginHorizontal(params GUILayoutOption[] options) => Recorder.Row(1);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Recorder.Row(1);
        public static void EndHorizontal() => Recorder.Row(-1);
        public static void BeginVertical(params GUILayoutOption[] options) => Recorder.Row(0);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Recorder.Row(0);
        public static void EndVertical() => Recorder.Row(0);
        /// <summary>
        /// The scroll position comes back unchanged, so a view never scrolls. In Unity, it returns
        /// the position the user scrolled to.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar,
            GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static void Space()
        {
        }

        public static void Space(float width)
        {
        }

        public static Rect GetControlRect(params GUILayoutOption[] options) => new Rect(0, 0, 100, EditorGUIUtility.singleLineHeight);
        public static Rect GetControlRect(bool hasLabel, float height, params GUILayoutOption[] options) => new Rect(0, 0, 100, height);

        public static void LabelField(string label, params GUILayoutOption[] options) => Recorder.Label(label);
        public static void LabelField(string label, GUIStyle style, params GUILayoutOption[] options) => Recorder.Label(label);
        public static void LabelField(GUIContent label, params GUILayoutOption[] options) => Recorder.Label(label.text);
        public static void LabelField(GUIContent label, GUIStyle style, params GUILayoutOption[] options) => Recorder.Label(label.text);

        /// <summary>
        /// The message type is not recorded, so info, warning and error boxes all print the same
        /// "help" control. Unity draws a different icon for each.
        /// </summary>
        public static void HelpBox(string message, MessageType type) => Recorder.Label(message, "help");
        public static void HelpBox(string message, MessageType type, bool wide) => Recorder.Label(message, "help");

        public static string TextField(string text, params GUILayoutOption[] options) => Recorder.Text("", text);
        public static string TextField(string label, string text, params GUILayoutOption[] options) => Recorder.Text(label, text);
        public static string TextField(GUIContent label, string text, params GUILayoutOption[] options) => Recorder.Text(Recorder.Name(label), text);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) => Recorder.Text("", text);
        public static string TextArea(string text, params GUILayoutOption[] options) => Recorder.Text("", text);

        public static bool Toggle(string label, bool value, params GUILayoutOption[] options) => Recorder.Toggle(label, value);
        public static bool Toggle(GUIContent label, bool value, params GUILayoutOption[] options) => Recorder.Toggle(Recorder.Name(label), value);
        public static bool ToggleLeft(string label, bool value, params GUILayoutOption[] options) => Recorder.Toggle(label, value);
        public static bool ToggleLeft(GUIContent label, bool value, params GUILayoutOption[] options) => Recorder.Toggle(Recorder.Name(label), value);
        public static bool Foldout(bool foldout, GUIContent content) => Recorder.Toggle(Recorder.Name(content), foldout, "foldout");

        public static int Popup(string label, int selectedIndex, string[] displayedOptions, params GUILayoutOption[] options) =>
            Recorder.Popup(label, selectedIndex, displayedOptions);

        public static int Popup(GUIContent label, int selectedIndex, string[] displayedOptions, params GUILayoutOption[] options) =>
            Recorder.Popup(Recorder.Name(label), selectedIndex, displayedOptions);

        public static Enum EnumPopup(Enum selected, params GUILayoutOption[] options) => EnumPopup("", selected);
        public static Enum EnumPopup(GUIContent label, Enum selected, params GUILayoutOption[] options) => EnumPopup(Recorder.Name(label), selected);

        /// <summary>
        /// The options are the members' InspectorName texts, as Unity shows them.
        /// </summary>
        public static Enum EnumPopup(string label, Enum selected, params GUILayoutOption[] options)
        {
            var type = selected.GetType();
            var values = Enum.GetValues(type).Cast<Enum>().ToArray();
            var names = values.Select(v => type.GetField(v.ToString())?.GetCustomAttribute<InspectorNameAttribute>()?.displayName ?? v.ToString()).ToArray();
            return values[Recorder.Popup(label, Array.IndexOf(values, selected), names)];
        }

        public static float Slider(GUIContent label, float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            Recorder.Number(Recorder.Name(label), value, leftValue, rightValue);

        public static float Slider(string label, float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            Recorder.Number(label, value, leftValue, rightValue);

        public static int IntSlider(string label, int value, int leftValue, int rightValue, params GUILayoutOption[] options) =>
            (int)Recorder.Number(label, value, leftValue, rightValue);

        public static int IntField(string label, int value, params GUILayoutOption[] options) =>
            (int)Recorder.Number(label, value, int.MinValue, int.MaxValue);
    }
}

namespace UnityEditorInternal
{
    /// <summary>
    /// Draws the header, each element, and the add button.
    /// </summary>
    public class ReorderableList
    {
        public delegate void HeaderCallbackDelegate(Rect rect);

        public delegate void ElementCallbackDelegate(Rect rect, int index, bool isActive, bool isFocused);

        private readonly Type _elementType;
        private readonly bool _displayAddButton;

        /// <summary>
        /// draggable, displayHeader and displayRemoveButton are ignored. The header callback runs
        /// even when displayHeader is false, and there is no remove button and no reordering.
        /// Unity's list offers all of these.
        /// </summary>
        public ReorderableList(IList elements, Type elementType, bool draggable, bool displayHeader, bool displayAddButton, bool displayRemoveButton)
        {
            list = elements;
            _elementType = elementType;
            _displayAddButton = displayAddButton;
        }

        public IList list { get; set; }
        public HeaderCallbackDelegate drawHeaderCallback;
        public ElementCallbackDelegate drawElementCallback;
        public float elementHeight;

        public void DoLayoutList()
        {
            drawHeaderCallback?.Invoke(new Rect());
            for (var i = 0; i < list.Count; i++)
                drawElementCallback?.Invoke(new Rect(0, 0, 300, elementHeight), i, false, false);
            if (_displayAddButton && Recorder.Button(new GUIContent("+", "Add to the list")))
                list.Add(_elementType.IsValueType ? Activator.CreateInstance(_elementType) : null);
        }
    }
}
