using UnityEditor;
using UnityEngine;

namespace AiToolbox.Editor
{
    /// <summary>
    /// Adds a "Generate Component" button to the header of a GameObject's inspector.
    /// </summary>
    [InitializeOnLoad]
    internal static class GenerateComponentButton
    {
        static GenerateComponentButton()
        {
            UnityEditor.Editor.finishedDefaultHeaderGUI += OnHeaderGUI;
        }

        private static void OnHeaderGUI(UnityEditor.Editor editor)
        {
            if (!Settings.instance.showInspectorButton || !(editor.target is GameObject gameObject))
                return;

            var content = new GUIContent("Generate Component",
                "Describe a component and let the chatbot write it and add it to this GameObject.");
            if (GUILayout.Button(content))
            {
                // A prefab asset has a path; its importer tells the results window to add the
                // component to the prefab.
                var path = AssetDatabase.GetAssetPath(gameObject);
                var targetFile = !string.IsNullOrEmpty(path) ? AssetImporter.GetAtPath(path) : null;
                PromptWindow.ShowWindow(AssetType.Components, gameObject, null, targetFile, "Generate Component");
            }
        }
    }
}
