// Stands in for Unity's asset database over the project folder (the current directory): assets
// are the files under Assets/, loaded by extension; writing or deleting a script marks the
// scripts for compiling, which the editor host does on its next frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityStandIn;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public class DefaultAsset : Object
    {
    }

    public class MonoScript : TextAsset
    {
        public Type GetClass()
        {
            return EditorState.Scripts?.GetTypes().FirstOrDefault(t => t.Name == name);
        }

        public static MonoScript FromMonoBehaviour(MonoBehaviour behaviour)
        {
            return AssetDatabase.FindAssets<MonoScript>().FirstOrDefault(s => s.GetClass() == behaviour.GetType());
        }
    }

    public class AssetImporter : Object
    {
        public string assetPath => AssetPath;

        public static AssetImporter GetAtPath(string path)
        {
            return AssetDatabase.GetImporter(path);
        }
    }

    public class MonoImporter : AssetImporter
    {
    }

    public class ShaderImporter : AssetImporter
    {
    }

    public static class Selection
    {
        public static Object activeObject { get; set; }
    }

    public class ProjectWindowUtil
    {
        internal static Object CreateScriptAssetWithContent(string pathName, string templateContent)
        {
            File.WriteAllText(pathName, templateContent);
            AssetDatabase.Changed(pathName);
            return AssetDatabase.LoadAssetAtPath<Object>(pathName);
        }
    }

    public static class AssetDatabase
    {
        private static readonly string[] TextExtensions = { ".txt", ".json", ".xml", ".csv", ".bytes", ".yaml", ".html", ".htm", ".fnt" };
        private static readonly Dictionary<string, (Object asset, DateTime written)> Assets = new Dictionary<string, (Object, DateTime)>();
        private static readonly Dictionary<string, AssetImporter> Importers = new Dictionary<string, AssetImporter>();
        private static string _scriptsSeen = "";

        public static string GetAssetPath(Object assetObject)
        {
            return assetObject?.AssetPath ?? "";
        }

        public static bool IsValidFolder(string path)
        {
            path = Normalize(path);
            return (path == "Assets" || path.StartsWith("Assets/")) && Directory.Exists(path);
        }

        public static string CreateFolder(string parentFolder, string newFolderName)
        {
            if (!IsValidFolder(parentFolder) || string.IsNullOrEmpty(newFolderName))
            {
                Debug.LogError($"Parent directory must exist before creating asset at {parentFolder}/{newFolderName}.");
                return "";
            }

            var path = Normalize(parentFolder + "/" + newFolderName);
            Directory.CreateDirectory(path);
            return AssetPathToGUID(path);
        }

        public static T LoadAssetAtPath<T>(string assetPath) where T : Object
        {
            var path = Normalize(assetPath ?? "");
            if (!File.Exists(path) && !Directory.Exists(path) || !(path == "Assets" || path.StartsWith("Assets/")))
                return null;

            var written = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            if (!Assets.TryGetValue(path, out var cached) || cached.written != written)
            {
                cached = (Load(path), written);
                Assets[path] = cached;
            }

            return cached.asset as T;
        }

        public static bool DeleteAsset(string path)
        {
            path = Normalize(path ?? "");
            if (LoadAssetAtPath<Object>(path) == null)
                return false;

            var scripts = ScriptsIn(path).Any();
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            else
                File.Delete(path);
            File.Delete(path + ".meta");

            foreach (var key in Assets.Keys.Where(k => k == path || k.StartsWith(path + "/")).ToList())
            {
                Assets[key].asset.Destroyed = true;
                Assets.Remove(key);
            }

            if (scripts)
                Changed(path + ".cs");
            return true;
        }

        public static void Refresh()
        {
            // Only scripts are compared here: a changed, added or removed .cs file under Assets/
            // marks the scripts for compiling. Unity's Refresh also imports every other asset that
            // changed.
            if (ScriptsSignature() != _scriptsSeen)
                Changed(".cs");
        }

        public static string AssetPathToGUID(string path)
        {
            path = Normalize(path);
            // The GUID is the MD5 hash of the normalized path, unlike Unity, which reads a GUID
            // stored in the asset's .meta file. Here a GUID changes when its asset is moved or
            // renamed, and a path that once held a deleted asset gets the same GUID again.
            return LoadAssetAtPath<Object>(path) == null ? "" : Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(path)));
        }

        public static bool OpenAsset(Object target)
        {
            // Only the path is printed, and the result is always true. Unity opens the asset in
            // its editor or in the external program set for it.
            EditorState.Print($"[OpenAsset] {GetAssetPath(target)}");
            return true;
        }

        internal static AssetImporter GetImporter(string path)
        {
            path = Normalize(path ?? "");
            if (LoadAssetAtPath<Object>(path) == null)
                return null;
            if (!Importers.TryGetValue(path, out var importer) || importer.Destroyed)
            {
                importer = Path.GetExtension(path) switch
                {
                    ".cs" => new MonoImporter(),
                    ".shader" => new ShaderImporter(),
                    _ => new AssetImporter()
                };
                importer.AssetPath = path;
                importer.name = Path.GetFileNameWithoutExtension(path);
                Importers[path] = importer;
            }

            return importer;
        }

        /// <summary>
        /// The project's assets of type T, found by the extensions of the files under Assets/.
        /// </summary>
        internal static IEnumerable<T> FindAssets<T>() where T : Object
        {
            if (!Directory.Exists("Assets"))
                return Enumerable.Empty<T>();
            return Directory.EnumerateFiles("Assets", "*", SearchOption.AllDirectories)
                .Where(f => typeof(T).IsAssignableFrom(TypeOf(f)))
                .Select(LoadAssetAtPath<T>)
                .Where(a => a != null)
                .ToList();
        }

        internal static IEnumerable<string> ScriptsIn(string folder)
        {
            if (File.Exists(folder))
                return folder.EndsWith(".cs") ? new[] { folder } : Array.Empty<string>();
            return Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "*.cs", SearchOption.AllDirectories).Select(Normalize).OrderBy(f => f, StringComparer.Ordinal).ToList()
                : Array.Empty<string>();
        }

        internal static void Changed(string path)
        {
            if (!path.EndsWith(".cs"))
                return;
            _scriptsSeen = ScriptsSignature();
            EditorState.ScriptsDirty = true;
        }

        internal static void Reset()
        {
            Assets.Clear();
            Importers.Clear();
            _scriptsSeen = ScriptsSignature();
        }

        private static string ScriptsSignature()
        {
            return string.Join("\n", ScriptsIn("Assets").Select(f => f + File.GetLastWriteTimeUtc(f).Ticks + new FileInfo(f).Length));
        }

        private static string Normalize(string path)
        {
            path = path.Replace('\\', '/');
            while (path.Contains("//"))
                path = path.Replace("//", "/");
            return path.TrimEnd('/');
        }

        private static Type TypeOf(string path)
        {
            if (Directory.Exists(path))
                return typeof(DefaultAsset);
            var extension = Path.GetExtension(path).ToLowerInvariant();
            return extension switch
            {
                ".cs" => typeof(MonoScript),
                ".shader" => typeof(Shader),
                ".png" or ".jpg" or ".jpeg" => typeof(Texture2D),
                ".prefab" => typeof(GameObject),
                ".meta" => null,
                _ => TextExtensions.Contains(extension) ? typeof(TextAsset) : typeof(DefaultAsset)
            };
        }

        private static Object Load(string path)
        {
            var type = TypeOf(path);
            var name = Path.GetFileNameWithoutExtension(path);
            // A .prefab file loads as a new empty GameObject named after the file. Its contents
            // are never read, unlike Unity, which loads the saved hierarchy.
            Object asset = type == typeof(Texture2D) ? Texture2D.DecodePng(File.ReadAllBytes(path))
                : type == typeof(GameObject) ? new GameObject(name)
                : type == null ? null
                : (Object)Activator.CreateInstance(type, true);
            if (asset != null)
            {
                asset.name = name;
                asset.AssetPath = path;
            }

            return asset;
        }
    }
}
