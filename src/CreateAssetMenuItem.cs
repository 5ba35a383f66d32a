/*
 * Adds Create-menu entries in the Project window that open a prompt window for a new C# script, UI
 * Toolkit document or shader, or the image window for a texture. Each entry passes the selected
 * folder as the destination when it really is a folder, and null otherwise.
 */
using UnityEditor;
using UnityEngine;

namespace AiToolbox.Editor
{
    public static class CreateAssetMenuItem
    {
        /// <summary>
        /// The third MenuItem argument is the priority, which positions this entry among the
        /// editor's own Create items.
        /// </summary>
        [MenuItem("Assets/Create/C# Script by ChatGPT", false, 80)]
        public static void GenerateScript()
        {
            // Unity uses DefaultAsset both for folders and for asset types it does not recognize,
            // so IsValidFolder must confirm the selection is a folder.
            var folder = Selection.activeObject as DefaultAsset;
            if (!IsValidFolder(folder))
                folder = null;

            PromptWindow.ShowWindow(AssetType.Components, null, folder, null, "Generate C# Script");
        }

        [MenuItem("Assets/Create/UI Toolkit/UI Document by ChatGPT", false, 620)]
        public static void GenerateUIDocument()
        {
            var folder = Selection.activeObject as DefaultAsset;
            if (!IsValidFolder(folder))
                folder = null;

            PromptWindow.ShowWindow(AssetType.UiDocument, null, folder, null, "Generate UI Toolkit Document");
        }

        [MenuItem("Assets/Create/Shader/Generate with ChatGPT", false, 500)]
        public static void GenerateShader()
        {
            var folder = Selection.activeObject as DefaultAsset;
            if (!IsValidFolder(folder))
                folder = null;

            PromptWindow.ShowWindow(AssetType.Shaders, null, folder, null, "Generate Shader");
        }

        [MenuItem("Assets/Create/Texture by DALL·E", false, 120)]
        public static void GenerateTexture()
        {
            var folder = Selection.activeObject as DefaultAsset;
            if (!IsValidFolder(folder))
                folder = null;

            PromptWindowDalle.ShowWindow(folder, "Generate Texture");
        }

        private static bool IsValidFolder(DefaultAsset folder)
        {
            // A null selection returns false before any asset path lookup.
            if (folder == null)
                return false;

            var path = AssetDatabase.GetAssetPath(folder);
            return AssetDatabase.IsValidFolder(path);
        }
    }
}
