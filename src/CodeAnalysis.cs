/*
 * Post-processes model replies into asset source and decides where that source is saved. FixCode
 * cuts the first fenced block out of a reply, strips its fence lines and checks how the result
 * starts for the asset type. ExtractDetails then reads a class, shader or document name from that
 * text and builds the target path. An edited asset keeps its existing path, while a new file goes
 * into the chosen or configured folder. GetCommonStartLengthIgnoringWhitespace compares two texts
 * while skipping whitespace.
 */
using System;
using System.IO;
using System.Linq;
using UnityEditor;
using UnityEngine;

namespace AiToolbox.Editor
{
    internal static class CodeAnalysis
    {
        public static bool FixCode(ref string code, AssetType type)
        {
            var codeStart = code.IndexOf("```", StringComparison.Ordinal);
            // Searches past the opening fence, only when there is one.
            var codeEnd = codeStart == -1 ? -1 : code.IndexOf("```", codeStart + 3, StringComparison.Ordinal);
            if (codeStart != -1 &&
                codeEnd != -1)
            {
                // The substring keeps both fences, and TrimMarkdownCodeMarkers removes them next;
                // "Here:\n```csharp\nusing X;\n```\nDone" becomes "```csharp\nusing X;\n```" and
                // then "using X;".
                code = code.Substring(codeStart, codeEnd - codeStart + 3);
            }

            code = TrimMarkdownCodeMarkers(code, true);

            // The code has already been rewritten through ref at this point, so callers get the
            // trimmed text even when the result is false; shaders and any other type are accepted
            // without a check.
            switch (type)
            {
                case AssetType.Components:
                    return code.StartsWith("using") ||
                           code.StartsWith("namespace") ||
                           code.StartsWith("public") ||
                           code.StartsWith("private") ||
                           code.StartsWith("protected") ||
                           code.StartsWith("internal") ||
                           code.StartsWith("#") ||
                           code.StartsWith("//");
                case AssetType.UiDocument:
                    return code.StartsWith("<") && code.Contains("VisualElement");
            }
        
            return true;
        }

        public static string TrimMarkdownCodeMarkers(string code, bool codeFinished = false)
        {
            // The whole first line is dropped, so a language tag such as "csharp" after the fence
            // goes with it; text that has a fence but no newline is left unchanged.
            var startsWithMarkers = code.StartsWith("```");
            if (startsWithMarkers)
            {
                var idx = code.IndexOf('\n');
                code = idx == -1 ? code : code.Substring(idx + 1);
            }

            // A trailing fence is removed by cutting at the last newline. With codeFinished false
            // this only happens when an opening fence was also present, so text without one keeps
            // its trailing fence.
            if (code.EndsWith("```") && (startsWithMarkers || codeFinished))
            {
                var idx = code.LastIndexOf('\n');
                code = idx == -1 ? code : code.Substring(0, idx);
            }

            return code;
        }

        public static (string className, string path) ExtractDetails(string code, AssetType type,
            AssetImporter targetFile, DefaultAsset targetFolder)
        {
            switch (type)
            {
                case AssetType.Components:
                    return ParseComponent(code, targetFile, targetFolder);
                case AssetType.Shaders:
                    return ParseShader(code, targetFile, targetFolder);
                case AssetType.UiDocument:
                    return ParseUiDocument(code, targetFile, targetFolder);
                default:
                    throw new ArgumentOutOfRangeException(nameof(type));
            }
        }

        /// <summary>
        /// Walks both strings, skipping whitespace in each independently, and stops at the first
        /// differing non-whitespace pair or when either string ends. The returned indices are
        /// positions in a and b respectively; "x y" and "xz" give (2, 1), and "ab c" and "a bc"
        /// give (4, 4).
        /// </summary>
        public static (int length1, int length2) GetCommonStartLengthIgnoringWhitespace(string a, string b)
        {
            var index1 = 0;
            var index2 = 0;

            while (index1 < a.Length && index2 < b.Length)
            {
                if (char.IsWhiteSpace(a[index1]))
                {
                    index1++;
                    continue;
                }

                if (char.IsWhiteSpace(b[index2]))
                {
                    index2++;
                    continue;
                }

                if (a[index1] != b[index2])
                    break;

                index1++;
                index2++;
            }

            return (index1, index2);
        }

        private static (string className, string path) ParseComponent(string code, AssetImporter targetFile,
            DefaultAsset targetFolder)
        {
            // The class name is the last space-separated word before the first colon, so "public
            // class Foo : MonoBehaviour" yields "Foo". With no colon the whole text is used and
            // its last word is taken.
            var words = code.Split(':').First().Split(' ');
            words = words.Where(w => !string.IsNullOrEmpty(w)).ToArray();
            var className = words[words.Length - 1];
            string path;
            if (targetFile == null)
            {
                var counter = 1;
                // A new script gets a numeric suffix until no loaded TextAsset has that name,
                // giving Foo, then Foo1, Foo2 and so on.
                while (Resources.FindObjectsOfTypeAll<TextAsset>().Any(s => s.name == className))
                {
                    className = words[words.Length - 1] + counter++;
                }

                EditorPrefsService.SetClassName(className);

                // The selected folder wins over the configured default path, and the folder is
                // created before the file path is built from the sanitized class name.
                var folder = targetFolder != null
                    ? AssetDatabase.GetAssetPath(targetFolder)
                    : Settings.instance.path;
                AssetService.CreateFolder(folder);
                path = folder + $"/{ToFileName(className)}.cs";
            }
            else
            {
                // When editing, the existing asset's path is kept and the class name is used as
                // found, without the uniqueness check.
                path = AssetDatabase.GetAssetPath(targetFile);
            }

            return (className, path);
        }

        private static (string className, string path) ParseShader(string code, AssetImporter replaceShader,
            DefaultAsset targetFolder)
        {
            // Takes the first quoted name after Shader " and keeps the part after its last slash,
            // so Shader "Custom/Toon" gives "Toon"; text without that marker makes the [1] index
            // throw.
            var shaderName = code
                .Split(new[] { "Shader \"" }, StringSplitOptions.None)[1]
                .Split('"')
                .First()
                .Split('/')
                .Last();

            string path;
            if (replaceShader == null)
            {
                var folder = targetFolder != null
                    ? AssetDatabase.GetAssetPath(targetFolder)
                    : Settings.instance.path;
                AssetService.CreateFolder(folder);
                path = folder + $"/{ToFileName(shaderName)}.shader";
            }
            else
            {
                path = AssetDatabase.GetAssetPath(replaceShader);
            }

            return (shaderName, path);
        }

        private static (string documentName, string path) ParseUiDocument(string code, AssetImporter replaceDocument,
            DefaultAsset targetFolder)
        {
            var split = code
                .Split(new[] { "VisualElement name=\"" }, StringSplitOptions.None);

            // Fewer than two pieces means there is no VisualElement with a name attribute, and
            // that attribute is the only source of the document name.
            if (split.Length < 2)
                throw new Exception("Invalid UXML");

            var documentName = split[1]
                .Split('"')
                .First();

            string path;
            if (replaceDocument == null)
            {
                var folder = targetFolder != null
                    ? AssetDatabase.GetAssetPath(targetFolder)
                    : Settings.instance.path;
                AssetService.CreateFolder(folder);
                path = folder + $"/{ToFileName(documentName)}.uxml";
            }
            else
            {
                path = AssetDatabase.GetAssetPath(replaceDocument);
            }

            return (documentName, path);
        }

        private static string ToFileName(string name)
        {
            // Replaces path separators and every character the platform forbids in file names with
            // '_', so "A/B" becomes "A_B".
            var invalid = Path.GetInvalidFileNameChars();
            var chars = name
                .Select(c => c == '/' || c == '\\' || invalid.Contains(c) ? '_' : c)
                .ToArray();
            return new string(chars);
        }
    }
}
