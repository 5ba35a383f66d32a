// Part of the Unity stand-in: records what an OnGUI pass draws, one control after another, and
// answers the editor host's pending input (click, type, toggle, choose) from the control it names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEditor;
using UnityEngine;

namespace UnityStandIn
{
    /// <summary>
    /// One control of an OnGUI pass, as the editor host prints it.
    /// </summary>
    public sealed class Control
    {
        public int Index;
        public string Kind;
        public string Label;
        public string Value;
        public string[] Options;
        public bool Disabled;

        public override string ToString()
        {
            var text = $"{Index}: {Kind} {Escape(Label)}";
            if (Value != null)
                text += $" = {Escape(Value)}";
            if (Options != null)
                text += $" [{string.Join(" | ", Options)}]";
            return Disabled ? text + " (disabled)" : text;
        }

        private static string Escape(string text)
        {
            return text.Replace("\r", "").Replace("\n", "\\n");
        }
    }

    internal sealed class Input
    {
        public string Action;
        public int Target;
        public string Value;
        public bool Answered;
    }

    internal static class Recorder
    {
        internal static List<Control> Controls = new List<Control>();
        internal static Input Pending;
        internal static int RowDepth;
        internal static readonly Stack<bool> ChangeChecks = new Stack<bool>();
        internal static readonly Stack<bool> DisabledGroups = new Stack<bool>();
        private static string _rowLabel;

        /// <summary>
        /// Runs one OnGUI pass of a window, answering the input if one is given.
        /// </summary>
        internal static List<Control> Pass(EditorWindow window, Input input, Event key)
        {
            Controls = new List<Control>();
            Pending = input;
            RowDepth = 0;
            _rowLabel = null;
            ChangeChecks.Clear();
            DisabledGroups.Clear();
            GUI.enabled = true;
            GUI.changed = false;
            EditorGUI.indentLevel = 0;
            // Each pass runs OnGUI once, with either the key event or a Repaint event. Unity's
            // IMGUI runs a Layout event before each of those, so OnGUI code that behaves
            // differently during Layout never sees one here.
            Event.current = key ?? new Event { type = EventType.Repaint };
            Messages.Send(window, "OnGUI");
            Event.current = new Event { type = EventType.Repaint };
            Pending = null;

            return Controls;
        }

        private static Control Add(string kind, string label, string value = null, string[] options = null)
        {
            var control = new Control
            {
                Index = Controls.Count,
                Kind = kind,
                Label = string.IsNullOrEmpty(label) ? _rowLabel ?? "" : label,
                Value = value,
                Options = options,
                Disabled = !GUI.enabled || DisabledGroups.Contains(true)
            };
            // A field without a label of its own is named by the label just before it in its row.
            _rowLabel = kind == "label" && RowDepth > 0 ? label : null;
            Controls.Add(control);
            return control;
        }

        private static bool Answers(Control control, params string[] actions)
        {
            if (Pending == null || Pending.Answered || Pending.Target != control.Index || !actions.Contains(Pending.Action) || control.Disabled)
                return false;
            Pending.Answered = true;
            GUI.changed = true;
            return true;
        }

        internal static string Name(GUIContent content)
        {
            if (!string.IsNullOrEmpty(content.text))
                return content.text;
            return content.image != null ? content.image.name : content.tooltip ?? "";
        }

        internal static void Row(int change)
        {
            RowDepth += change;
            _rowLabel = null;
        }

        internal static void Label(string text, string kind = "label")
        {
            if (!string.IsNullOrEmpty(text))
                Add(kind, text);
        }

        internal static bool Button(GUIContent content)
        {
            return Answers(Add("button", Name(content)), "click");
        }

        internal static string Text(string label, string value)
        {
            var control = Add("text", label, value ?? "");
            return Answers(control, "type") ? Pending.Value : value ?? "";
        }

        internal static bool Toggle(string label, bool value, string kind = "toggle")
        {
            var control = Add(kind, label, value ? "on" : "off");
            return Answers(control, "toggle", "click") ? !value : value;
        }

        internal static int Popup(string label, int index, string[] options)
        {
            var control = Add("popup", label, index >= 0 && index < options.Length ? options[index] : "", options);
            var chosen = Array.FindIndex(options, o => Pending != null && string.Equals(o, Pending.Value, StringComparison.OrdinalIgnoreCase));
            return chosen >= 0 && Answers(control, "choose") ? chosen : index;
        }

        internal static float Number(string label, float value, float min, float max)
        {
            var control = Add("number", label, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var parsed = 0f;
            var valid = Pending != null && float.TryParse(Pending.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed);
            return valid && Answers(control, "type") ? Math.Clamp(parsed, min, max) : value;
        }
    }

    internal static class Messages
    {
        /// <summary>
        /// Calls a Unity message (OnGUI, OnEnable, OnDisable, OnDestroy) the way Unity does: by
        /// name, whatever its access, logging what it throws.
        /// </summary>
        internal static void Send(object target, string message)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method == null)
                    continue;
                try
                {
                    method.Invoke(target, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }

                return;
            }
        }
    }
}
