/*
 * Adds Inspector context-menu entries that open the prompt window for editing either the script
 * behind a MonoBehaviour component or a shader, passing that asset's importer.
 */
using UnityEditor;
using UnityEngine;

namespace AiToolbox.Editor
{
    public static class MonoBehaviourContextMenuItem
    {
        [MenuItem("CONTEXT/MonoBehaviour/Edit Script with ChatGPT", false, 610)]
        public static void EditScript(MenuCommand command)
        {
            // command.context is the component whose menu was opened; it is mapped to its
            // MonoScript asset, then to that asset's path and importer.
            var monoImporter =
                AssetImporter.GetAtPath(
                    AssetDatabase.GetAssetPath(MonoScript.FromMonoBehaviour(command.context as MonoBehaviour)))
                    as MonoImporter;

            PromptWindow.ShowWindow(AssetType.Components, null, null, monoImporter, "Edit Script");
        }

        [MenuItem("CONTEXT/Shader/Edit Shader with ChatGPT", false, 610)]
        public static void EditShader(MenuCommand command)
        {
            // For the shader entry, the inspected object itself is the shader, so its path leads
            // straight to the importer.
            var shader = command.context as Shader;
            var shaderImporter =
                AssetImporter.GetAtPath(AssetDatabase.GetAssetPath(shader)) as ShaderImporter;
            PromptWindow.ShowWindow(AssetType.Shaders, null, null, shaderImporter, "Edit Shader");
        }
    }
}
