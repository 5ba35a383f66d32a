/*
 * Adds an "Edit with ChatGPT" entry to the Project window's asset context menu. Its validator
 * enables the entry only for a C# script or for a shader that has an asset path and a
 * ShaderImporter. The action then opens the prompt window with that asset's importer, as a script
 * component or as a shader.
 */
using UnityEditor;
using UnityEngine;

namespace AiToolbox.Editor
{
    public static class AssetRightClickMenuItem
    {
        [MenuItem("Assets/Edit with ChatGPT", false, 19)]
        public static void EditWithChatGpt()
        {
            var mono = Selection.activeObject as MonoScript;
            if (mono != null)
            {
                var monoImporter = AssetImporter.GetAtPath(AssetDatabase.GetAssetPath(mono)) as MonoImporter;
                PromptWindow.ShowWindow(AssetType.Components, null, null, monoImporter, "Edit C# Script");
            }
            else
            {
                // Reached for any selection that is not a script, so it relies on the validator
                // having already accepted the selection as an imported shader.
                var shader = Selection.activeObject as Shader;
                var shaderImporter =
                    AssetImporter.GetAtPath(AssetDatabase.GetAssetPath(shader)) as ShaderImporter;
                PromptWindow.ShowWindow(AssetType.Shaders, null, null, shaderImporter, "Edit Shader");
            }
        }

        [MenuItem("Assets/Edit with ChatGPT", true)]
        public static bool ValidateEditWithChatGpt()
        {
            var selection = Selection.activeObject;
            if (selection == null)
                return false;

            var shader = selection as Shader;
            // Built-in or runtime-created shaders have no asset path, so they fail this check and
            // the entry stays disabled for them.
            var validShader = shader != null &&
                              !string.IsNullOrEmpty(AssetDatabase.GetAssetPath(shader)) &&
                              AssetImporter.GetAtPath(AssetDatabase.GetAssetPath(shader)) as ShaderImporter !=
                              null;

            return selection is MonoScript || validShader;
        }
    }
}
