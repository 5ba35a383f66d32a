// Stands in for the Unity editor program: opens a project folder, loads the editor extension
// (Assembly-CSharp-Editor), runs its [InitializeOnLoad] classes, starts the stand-in AI services and
// points the fixed service hosts at them, and runs the commands below, printing the console log.
//   menus | menu PATH (or its last parts) | context PATH TARGET (an asset path, or GAMEOBJECT/COMPONENT)
//   select ASSETPATH | object NAME | inspect | settings
//   windows | show [N] | click LABEL|N | type LABEL|N TEXT (\n for a new line) | toggle LABEL|N | choose LABEL|N OPTION
//   key KEY [ctrl] | wait [SECONDS] | quit
// The editor loop runs only while `wait` pumps it; compiling happens on its next frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using AiServices;
using UnityEditor;
using UnityEngine;
using UnityStandIn;
using Object = UnityEngine.Object;

namespace EditorHost
{
    public sealed class EditorSession : IDisposable
    {
        private static readonly Lazy<StandInServices> Services = new Lazy<StandInServices>(() => StandInServices.Start());
        private static readonly Assembly Extension = Assembly.Load("Assembly-CSharp-Editor");

        private static readonly Dictionary<string, string[]> Kinds = new Dictionary<string, string[]>
        {
            ["click"] = new[] { "button", "foldout", "toggle" },
            ["type"] = new[] { "text", "number" },
            ["toggle"] = new[] { "toggle", "foldout" },
            ["choose"] = new[] { "popup" }
        };

        private readonly StringWriter _log = new StringWriter();

        public EditorSession(string projectFolder, string userName, TextWriter echo = null)
        {
            EditorState.Output = new Echo(_log, echo);
            Environment.SetEnvironmentVariable("STANDIN_AI_SERVICES", Services.Value.Address);
            EditorState.OpenProject(Path.GetFullPath(projectFolder), userName);
            foreach (var type in Extension.GetTypes().Where(t => t.GetCustomAttribute<InitializeOnLoadAttribute>() != null))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            Frame();
        }

        /// <summary>
        /// Runs one command line and returns what it printed; null after quit.
        /// </summary>
        public string Run(string line)
        {
            var start = _log.GetStringBuilder().Length;
            var words = line.TrimStart().StartsWith('#') ? new[] { "" } : line.Trim().Split(' ', 2);
            var rest = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0])
            {
                case "":
                    break;
                case "quit":
                    EditorState.Quit();
                    return null;
                case "menus":
                    foreach (var (path, _, validate) in MenuItems().OrderBy(m => m.path.StartsWith("CONTEXT/")))
                        Print(validate == null || (bool)validate.Invoke(null, null) ? path : path + " (disabled)");
                    break;
                case "menu":
                    RunMenu(rest, null);
                    break;
                case "context":
                    var split = rest.LastIndexOf(' ');
                    var target = split < 0 ? null : FindTarget(rest.Substring(split + 1));
                    if (target == null)
                        Print("No target given, or nothing is at it.");
                    else
                        RunMenu(rest.Substring(0, split), new MenuCommand(target));
                    break;
                case "select":
                    EditorState.Select(rest);
                    Print(Selection.activeObject == null ? $"No asset at {rest}." : $"Selected {Selection.activeObject}.");
                    break;
                case "object":
                    Print($"Selected {EditorState.SelectObject(rest)}.");
                    break;
                case "inspect":
                    Show(EditorState.Inspect());
                    break;
                case "settings":
                    Show(EditorState.OpenSettings());
                    break;
                case "windows":
                    for (var i = 0; i < EditorState.Windows.Count; i++)
                        Print(Describe(EditorState.Windows[i], i));
                    break;
                case "show":
                    if (int.TryParse(rest, out var index) && index >= 0 && index < EditorState.Windows.Count)
                        EditorState.Windows[index].Show();
                    Show(EditorState.Focused);
                    break;
                case "click":
                case "toggle":
                    Input(words[0], rest, null);
                    break;
                case "type":
                case "choose":
                    Input(words[0], rest.Replace("\\n", "\n"), "");
                    break;
                case "key":
                    PressKey(rest);
                    break;
                case "wait":
                    Wait(double.TryParse(rest, out var seconds) ? seconds : 60);
                    break;
                default:
                    Print($"Unknown command '{words[0]}'.");
                    break;
            }

            return _log.GetStringBuilder().ToString(start, _log.GetStringBuilder().Length - start);
        }

        public void Dispose()
        {
            EditorState.Quit();
            EditorState.Output = Console.Out;
        }

        private void Print(string text)
        {
            EditorState.Output.WriteLine(text);
        }

        /// <summary>
        /// One editor frame: scripts that changed are compiled, then web requests and
        /// EditorApplication.update move on.
        /// </summary>
        private static void Frame()
        {
            if (EditorState.ScriptsDirty)
            {
                var files = EditorState.ScriptFiles().ToList();
                var errors = new List<string>();
                var scripts = files.Count == 0 ? null : ScriptCompiler.Compile(files, out errors);
                if (errors.Count > 0)
                    EditorState.ScriptsFailed(errors);
                else
                    EditorState.ScriptsCompiled(scripts);
            }

            EditorState.Tick();
        }

        /// <summary>
        /// Pumps the editor loop every 10 ms until no request or compile is pending for ten frames
        /// in a row, or the seconds pass.
        /// </summary>
        private void Wait(double seconds)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (var idle = 0; idle < 10; idle = EditorState.Busy ? 0 : idle + 1)
            {
                if (clock.Elapsed.TotalSeconds > seconds)
                {
                    Print($"Still busy after {seconds} seconds.");
                    return;
                }

                Frame();
                Thread.Sleep(10);
            }
        }

        private static List<(string path, MethodInfo method, MethodInfo validate)> MenuItems()
        {
            var methods = Extension.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .SelectMany(m => m.GetCustomAttributes<MenuItem>().Select(a => (path: MenuPath(a.menuItem), a, m)))
                .ToList();
            return methods.Where(m => !m.a.validate)
                .OrderBy(m => m.a.priority)
                .Select(m => (m.path, m.m, methods.FirstOrDefault(v => v.a.validate && v.path == m.path).m))
                .ToList();
        }

        /// <summary>
        /// The menu path without its shortcut: "Window/Chat &amp;#c" is "Window/Chat".
        /// </summary>
        private static string MenuPath(string item)
        {
            var space = item.LastIndexOf(' ');
            return space > 0 && "%#&_".Contains(item[space + 1]) ? item.Substring(0, space) : item;
        }

        private void RunMenu(string path, MenuCommand command)
        {
            // The path matches a menu item's full path or any trailing part of it, ignoring case,
            // and the first match in priority order wins; Unity's
            // EditorApplication.ExecuteMenuItem takes only the full menu path.
            var item = MenuItems().FirstOrDefault(m => string.Equals(m.path, path, StringComparison.OrdinalIgnoreCase)
                                                      || m.path.EndsWith("/" + path, StringComparison.OrdinalIgnoreCase));
            if (item.method == null)
            {
                Print($"No menu item {path}.");
                return;
            }

            // The validate method is invoked without arguments, even for a context item, whereas
            // Unity passes the MenuCommand to a validate method that declares one.
            if (item.validate != null && !(bool)item.validate.Invoke(null, null))
            {
                Print($"Menu item {path} is disabled.");
                return;
            }

            try
            {
                item.method.Invoke(null, item.method.GetParameters().Length == 0 ? null : new object[] { command });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        /// <summary>
        /// An asset path, a GameObject of the scene, or GAMEOBJECT/COMPONENT for one of its components.
        /// </summary>
        private static Object FindTarget(string target)
        {
            if (target.StartsWith("Assets"))
                return AssetDatabase.LoadAssetAtPath<Object>(target);
            var parts = target.Split('/', 2);
            var gameObject = EditorState.SelectObject(parts[0]);
            return parts.Length == 1 ? gameObject : gameObject.GetComponents<MonoBehaviour>().FirstOrDefault(c => c.GetType().Name == parts[1]);
        }

        private void Show(EditorWindow window)
        {
            if (window == null)
            {
                Print("No window is open.");
                return;
            }

            var controls = EditorState.Show(window);
            Print(Describe(window, EditorState.Windows.ToList().IndexOf(window)));
            foreach (var control in controls)
                Print("  " + control);
        }

        private static string Describe(EditorWindow window, int index)
        {
            var focus = window == EditorState.Focused ? " *" : "";
            return $"{index}: {window.titleContent.text} ({window.GetType().Name}){focus}";
        }

        /// <summary>
        /// Names the control by number, by a quoted label, or by the longest leading words that are
        /// the label of a control of the right kind; the words after it are the value.
        /// </summary>
        private void Input(string action, string rest, string value)
        {
            var window = EditorState.Focused;
            if (window == null)
            {
                Print("No window is open.");
                return;
            }

            var controls = EditorState.Show(window).Where(c => Kinds[action].Contains(c.Kind)).ToList();
            Control control = null;
            var words = rest.Split(' ');
            for (var count = value == null ? words.Length : words.Length - 1; count > 0 && control == null; count--)
            {
                var label = string.Join(' ', words.Take(count)).Trim('"');
                control = int.TryParse(label, out var number)
                    ? controls.FirstOrDefault(c => c.Index == number)
                    : controls.OrderBy(c => c.Disabled).FirstOrDefault(c => string.Equals(Regex.Replace(c.Label, "<[^>]*>", "").Trim(), label, StringComparison.OrdinalIgnoreCase));
                value = value == null ? null : string.Join(' ', words.Skip(count));
            }

            if (control == null)
                Print($"No {string.Join(" or ", Kinds[action])} '{rest}' in {window.titleContent.text}.");
            else if (!EditorState.Input(window, action, control.Index, value))
                Print($"{control} did not take '{action} {value}'.");
        }

        private void PressKey(string rest)
        {
            var words = rest.Split(' ');
            if (!Enum.TryParse<KeyCode>(words[0], true, out var key) || EditorState.Focused == null)
            {
                Print($"No key '{words[0]}', or no window is open.");
                return;
            }

            var modifiers = words.Contains("ctrl") ? EventModifiers.Control : EventModifiers.None;
            EditorState.Key(EditorState.Focused, key, modifiers);
        }

        /// <summary>
        /// Writes to the session's log and, when given, to the console as it comes.
        /// </summary>
        private sealed class Echo : TextWriter
        {
            private readonly TextWriter _log;
            private readonly TextWriter _console;

            public Echo(TextWriter log, TextWriter console)
            {
                _log = log;
                _console = console;
            }

            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                _log.Write(value);
                _console?.Write(value);
            }

            public override void Write(string value)
            {
                _log.Write(value);
                _console?.Write(value);
            }
        }
    }
}
