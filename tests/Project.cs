using System;
using System.IO;
using System.Linq;
using AiToolbox.Editor;
using EditorHost;
using UnityStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A fresh temporary project open in the editor host, signed in as "tester".
    /// </summary>
    public sealed class Project : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "editor-tests", Guid.NewGuid().ToString("N"));
        public readonly EditorSession Editor;

        public Project(string user = "tester")
        {
            Editor = new EditorSession(Folder, user);
        }

        public string Run(params string[] commands)
        {
            return string.Concat(commands.Select(Editor.Run));
        }

        /// <summary>
        /// The number of the first control of the focused window of this kind whose label holds the text.
        /// </summary>
        public int Control(string kind, string label = "")
        {
            return EditorState.Show(EditorState.Focused).First(c => c.Kind == kind && c.Label.Contains(label)).Index;
        }

        /// <summary>
        /// Stores the keys as the settings page does: hidden with the signed-in user's name.
        /// </summary>
        public void SetKeys(string openAi = "sk-test", string azure = "azurekey", string gemini = "AIzaTest")
        {
            Settings.instance.openAiApiKey = Cipher.Hide(openAi, "tester");
            Settings.instance.azureApiKey = Cipher.Hide(azure, "tester");
            Settings.instance.azureRegion = "eastus";
            Settings.instance.azureEndpoint = "https://test.openai.azure.com";
            Settings.instance.azureDeploymentName = "gpt";
            Settings.instance.geminiApiKey = Cipher.Hide(gemini, "tester");
        }

        public void Dispose()
        {
            Editor.Dispose();
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            Directory.Delete(Folder, true);
        }
    }
}
