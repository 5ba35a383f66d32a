/*
 * Registers AI Toolbox entries under the Window menu. They open the chat window, the image
 * generator, or the prompt window for a new script, shader or UI document, with no target file or
 * folder.
 */
using UnityEditor;

namespace AiToolbox.Editor
{
    internal static class WindowMenu
    {
        /// <summary>
        /// In the menu path suffix, &amp; means Alt and # means Shift, so this entry's shortcut is
        /// Alt+Shift+C; the image and script entries use D and S the same way.
        /// </summary>
        [MenuItem("Window/AI Toolbox/Chat with AI &#c", false, 10000)]
        private static void OpenGeneralChatWindow()
        {
            ChatWindow.ShowWindow();
        }

        /// <summary>
        /// The wide gaps between priority values keep chat, image and asset generation in separate
        /// groups of the menu.
        /// </summary>
        [MenuItem("Window/AI Toolbox/Generate Image &#d", false, 60000)]
        private static void OpenImageGeneratorWindow()
        {
            PromptWindowDalle.ShowWindow(null, "Generate Image");
        }

        [MenuItem("Window/AI Toolbox/Generate Script &#s", false, 80000)]
        private static void OpenScriptGeneratorWindow()
        {
            PromptWindow.ShowWindow(AssetType.Components, null, null, null, "Generate Script");
        }
        
        [MenuItem("Window/AI Toolbox/Generate Shader", false, 80000)]
        private static void OpenShaderGeneratorWindow()
        {
            PromptWindow.ShowWindow(AssetType.Shaders, null, null, null, "Generate Shader");
        }
        
        [MenuItem("Window/AI Toolbox/Generate UI Document", false, 80000)]
        private static void OpenUIDocumentGeneratorWindow()
        {
            PromptWindow.ShowWindow(AssetType.UiDocument, null, null, null, "Generate UI Document");
        }
    }
}
