// Stands in for the Unity editor's services that src/ calls: the editor loop, preferences,
// settings singletons, menu attributes, assembly reload events, dialogs, the signed-in account,
// undo, shader utilities and the Package Manager window.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine;
using UnityStandIn;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public static class EditorApplication
    {
        public delegate void CallbackFunction();

        public static CallbackFunction update;

        public static double timeSinceStartup => Time.Clock.Elapsed.TotalSeconds;
    }

    /// <summary>
    /// Kept in Library/EditorPrefs.json of the project folder.
    /// </summary>
    public static class EditorPrefs
    {
        private const string FilePath = "Library/EditorPrefs.json";
        private static Dictionary<string, string> _values;

        private static Dictionary<string, string> Values => _values ??= File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
            : new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue = "") => Values.GetValueOrDefault(key, defaultValue);
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && int.TryParse(v, out var i) ? i : defaultValue;
        public static bool GetBool(string key, bool defaultValue = false) => Values.TryGetValue(key, out var v) && bool.TryParse(v, out var b) ? b : defaultValue;

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            return Values.TryGetValue(key, out var v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : defaultValue;
        }

        public static void SetString(string key, string value) => Set(key, value);
        public static void SetInt(string key, int value) => Set(key, value.ToString(CultureInfo.InvariantCulture));
        public static void SetBool(string key, bool value) => Set(key, value.ToString());
        public static void SetFloat(string key, float value) => Set(key, value.ToString(CultureInfo.InvariantCulture));

        public static void DeleteKey(string key)
        {
            Values.Remove(key);
            Save();
        }

        internal static void Reset()
        {
            _values = null;
        }

        private static void Set(string key, string value)
        {
            Values[key] = value;
            Save();
        }

        private static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class FilePathAttribute : Attribute
    {
        public enum Location
        {
            ProjectFolder = 1
        }

        /// <summary>
        /// The location argument is ignored, so relativePath is always taken from the project
        /// folder. Unity also has a preferences folder location.
        /// </summary>
        public FilePathAttribute(string relativePath, Location location)
        {
            this.relativePath = relativePath;
        }

        internal string relativePath { get; }
    }

    /// <summary>
    /// Loaded from and saved to the JSON file named by the class's [FilePath], in the project
    /// folder.
    /// </summary>
    public class ScriptableSingleton<T> : ScriptableObject where T : ScriptableObject
    {
        private static T _instance;

        public static T instance
        {
            get
            {
                if (_instance != null)
                    return _instance;
                _instance = CreateInstance<T>();
                var path = FilePath;
                if (path != null && File.Exists(path))
                    JsonUtility.FromJsonOverwrite(File.ReadAllText(path), _instance);
                EditorState.Singletons.Add(() =>
                {
                    Messages.Send(_instance, "OnDisable");
                    _instance = null;
                });
                return _instance;
            }
        }

        private static string FilePath => typeof(T).GetCustomAttribute<FilePathAttribute>()?.relativePath;

        /// <summary>
        /// saveAsText is ignored: the stub always writes JsonUtility's JSON. Unity writes its own
        /// serialized asset format, as text only when saveAsText is true.
        /// </summary>
        protected virtual void Save(bool saveAsText)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonUtility.ToJson(this, true));
        }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class MenuItem : Attribute
    {
        public MenuItem(string itemName, bool isValidateFunction = false, int priority = 1000)
        {
            menuItem = itemName;
            validate = isValidateFunction;
            this.priority = priority;
        }

        public string menuItem { get; }
        public bool validate { get; }
        public int priority { get; }
    }

    public sealed class MenuCommand
    {
        public Object context;

        public MenuCommand(Object inContext)
        {
            context = inContext;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InitializeOnLoadAttribute : Attribute
    {
    }

    public static class AssemblyReloadEvents
    {
        public delegate void AssemblyReloadCallback();

        public static event AssemblyReloadCallback afterAssemblyReload;

        internal static void Raise()
        {
            afterAssemblyReload?.Invoke();
        }

        internal static void Reset()
        {
            afterAssemblyReload = null;
        }
    }

    /// <summary>
    /// Dialogs are printed, and answered as closing them answers.
    /// </summary>
    public static class EditorUtility
    {
        /// <summary>
        /// This returns false at once. Unity blocks until the user presses ok or closes the dialog.
        /// </summary>
        public static bool DisplayDialog(string title, string message, string ok)
        {
            EditorState.Print($"[Dialog] {title}: {message} [{ok}] -> closed");
            return false;
        }

        public static int DisplayDialogComplex(string title, string message, string ok, string cancel, string alt)
        {
            EditorState.Print($"[Dialog] {title}: {message} [{ok} | {cancel} | {alt}] -> closed");
            return 1;
        }
    }

    public static class CloudProjectSettings
    {
        public static string userName { get; internal set; } = "";
    }

    /// <summary>
    /// Both methods have empty bodies, so nothing is recorded and no change can be undone. Unity
    /// puts these changes on its undo stack.
    /// </summary>
    public static class Undo
    {
        public static void RecordObject(Object objectToUndo, string name)
        {
        }

        public static void RegisterCreatedObjectUndo(Object objectToUndo, string name)
        {
        }
    }

    public static class ArrayUtility
    {
        public static void Add<T>(ref T[] array, T item)
        {
            array = array.Append(item).ToArray();
        }

        public static void Remove<T>(ref T[] array, T item)
        {
            var list = array.ToList();
            list.Remove(item);
            array = list.ToArray();
        }

        public static void RemoveAt<T>(ref T[] array, int index)
        {
            var list = array.ToList();
            list.RemoveAt(index);
            array = list.ToArray();
        }
    }

    public struct ShaderMessage
    {
        public string message;
    }

    /// <summary>
    /// Shaders are not compiled here, so none has errors.
    /// </summary>
    public static class ShaderUtil
    {
        /// <summary>
        /// The source is ignored, and the shader returned is empty.
        /// </summary>
        public static Shader CreateShaderAsset(string source)
        {
            return new Shader();
        }

        public static bool ShaderHasError(Shader shader)
        {
            return false;
        }

        public static ShaderMessage[] GetShaderMessages(Shader shader)
        {
            return Array.Empty<ShaderMessage>();
        }
    }
}

namespace UnityEditor.PackageManager.UI
{
    public static class Window
    {
        /// <summary>
        /// Only the package name is printed. Unity opens the Package Manager window with that
        /// package selected.
        /// </summary>
        public static void Open(string packageToSelect)
        {
            EditorState.Print($"[Package Manager] {packageToSelect}");
        }
    }
}
