/*
 * Drives the editor windows through a test project and reads back their controls to check what a
 * user would see: key warnings and disabled buttons in the prompt window, stepping through prompt
 * history, how the chat window shapes its request for each chatbot, and the generate-then-repair
 * flow on scripts. Every test opens a Project in a using block and sets keys or endpoints on
 * Settings.instance. It then either reads a window's controls through EditorState.Show or passes
 * project.Run a list of scripted steps such as click, type and wait. Requests meant for a service
 * go to a StubServer, and the chat test parses the body that server captured to check message
 * count, order and roles.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using AiToolbox.Editor;
using UnityStandIn;
using Xunit;

namespace Tests
{
    public class WindowTests
    {
        [Theory]
        [InlineData(0, "OpenAI ChatGPT")]
        [InlineData(1, "Azure ChatGPT")]
        [InlineData(2, "Google Gemini")]
        public void PromptWindow_disables_Generate_while_the_chosen_chatbot_has_no_key(int chatbot, string name)
        {
            using var project = new Project();
            project.SetKeys();
            // Keys for every chatbot are set first and only the chosen one is blanked, so the
            // warning and the disabled button can come only from the chosen chatbot.
            SetKey((Chatbot)chatbot, "");
            EditorPrefsService.SetChatbot((Chatbot)chatbot);

            var window = PromptWindow.ShowWindow(AssetType.Components, null, null, null, "Generate");

            var controls = EditorState.Show(window);
            Assert.Contains(controls, c => c.Kind == "help" && c.Label == $"{name} API Key hasn't been set. Please check the project settings.");
            Assert.True(controls.Single(c => c.Label == "Generate").Disabled);
            // The same window is shown again after the key is set, so the test checks that a later
            // show reads the key anew.
            SetKey((Chatbot)chatbot, "key");
            controls = EditorState.Show(window);
            Assert.DoesNotContain(controls, c => c.Kind == "help");
            Assert.False(controls.Single(c => c.Label == "Generate").Disabled);
        }

        [Fact]
        public void PromptWindow_takes_a_custom_ChatGpt_endpoint_without_a_key()
        {
            using var project = new Project();
            // SetKeys is not called here, so Generate being enabled rests on the custom endpoint
            // alone.
            Settings.instance.openAiEndpoint = "http://127.0.0.1:1";

            var window = PromptWindow.ShowWindow(AssetType.Components, null, null, null, "Generate");

            Assert.False(EditorState.Show(window).Single(c => c.Label == "Generate").Disabled);
        }

        [Fact]
        public void PromptWindow_steps_through_the_history_between_the_newest_and_the_oldest()
        {
            using var project = new Project();
            // Entries are added oldest first, so the last one added is the newest, and the window
            // opens on an empty prompt, one step past it.
            foreach (var prompt in new[] { "oldest", "middle", "newest" })
                PromptHistory.AddChatGpt(prompt, AssetType.Components, 0.5f, null, null);
            var window = PromptWindow.ShowWindow(AssetType.Components, null, null, null, "Generate");

            Assert.Equal("", Prompt(window));
            Assert.True(Button(window, "Animation.NextKey").Disabled);
            // Three steps back from the empty prompt pass newest, then middle, then oldest, where
            // PrevKey turns disabled.
            project.Run("click Animation.PrevKey", "click Animation.PrevKey", "click Animation.PrevKey");
            Assert.Equal("oldest", Prompt(window));
            Assert.True(Button(window, "Animation.PrevKey").Disabled);
            project.Run("click Animation.NextKey");
            Assert.Equal("middle", Prompt(window));
            project.Run("click Animation.NextKey");
            Assert.Equal("newest", Prompt(window));
            Assert.True(Button(window, "Animation.NextKey").Disabled);
        }

        [Theory]
        [InlineData(0, "Unity developer", 2, "system", "You are a Unity developer.")]
        [InlineData(1, "Unity developer", 2, "system", "You are a Unity developer.")]
        [InlineData(2, "Unity developer", 3, "user", "You are a Unity developer.")]
        [InlineData(0, "None", 1, "user", "hello")]
        [InlineData(2, "None", 1, "user", "hello")]
        public void ChatWindow_sends_the_role_as_each_chatbot_takes_it(int chatbot, string role, int count, string firstRole, string firstText)
        {
            using var project = new Project();
            project.SetKeys();
            // Each chatbot gets a body in its own shape: case 0 a streamed data event followed by
            // [DONE], case 1 a single JSON message, and the default case a candidates reply with
            // finishReason STOP.
            using var server = new StubServer(200, chatbot switch
            {
                0 => "data: {\"choices\":[{\"delta\":{\"content\":\"Hi\"}}]}\n\ndata: [DONE]\n\n",
                1 => "{\"choices\":[{\"message\":{\"content\":\"Hi\"}}]}",
                _ => "{\"candidates\":[{\"content\":{\"parts\":[{\"text\":\"Hi\"}]},\"finishReason\":\"STOP\"}]}"
            });
            // Both endpoints and the STANDIN_AI_SERVICES variable point at the stub, so whichever
            // chatbot is chosen sends its request there.
            Settings.instance.openAiEndpoint = server.Address;
            Settings.instance.openAiProxyApiKey = Cipher.Hide("pk-x", "tester");
            Settings.instance.azureEndpoint = server.Address;
            // The earlier value is saved so the finally block restores it even when a step throws,
            // keeping the variable from carrying into later tests.
            var services = Environment.GetEnvironmentVariable("STANDIN_AI_SERVICES");
            Environment.SetEnvironmentVariable("STANDIN_AI_SERVICES", server.Address);
            EditorPrefsService.SetChatbot((Chatbot)chatbot);
            try
            {
                ChatWindow.ShowWindow();
                project.Run($"choose Role {role}", $"type {project.Control("text")} hello", "click Send", "wait");
            }
            finally
            {
                Environment.SetEnvironmentVariable("STANDIN_AI_SERVICES", services);
            }

            // Chatbot 2 sends its turns under contents with the text in parts, and the others send
            // messages with a content string. The rows show the result: Unity developer with
            // chatbot 0 gives 2 messages with a system one first, with chatbot 2 it gives 3 with a
            // user turn carrying the role text first, and None gives one user message, hello.
            var messages = JsonDocument.Parse(server.Request).RootElement.GetProperty(chatbot == 2 ? "contents" : "messages");
            var first = messages[0];
            Assert.Equal(count, messages.GetArrayLength());
            Assert.Equal(firstRole, first.GetProperty("role").GetString());
            Assert.Equal(firstText, chatbot == 2 ? first.GetProperty("parts")[0].GetProperty("text").GetString() : first.GetProperty("content").GetString());
            // The stub's reply, Hi, must appear in the shown window.
            Assert.Contains("Hi", project.Run("show"));
        }

        [Fact]
        public void Generate_Component_attaches_the_script_that_a_fix_made_to_compile()
        {
            using var project = new Project();
            project.SetKeys();
            project.Run("object Cube", "inspect", "click Generate Component");
            // Doubled braces are escapes of the interpolated string, and each \\n is a backslash
            // followed by n in the C# string. The script calls Missing(), which the class does not
            // declare.
            project.Run($"type {project.Control("text")} ```\\npublic class Spinner : UnityEngine.MonoBehaviour\\n{{\\n    void Start() {{ Missing(); }}\\n}}\\n```\\nkeep it",
                "click Generate", "wait", "click Accept", "wait");

            project.Run("click Ask OpenAI ChatGPT to Fix It", "wait", "click Accept", "click Overwrite", "wait");
            // Inspecting afterwards must list Spinner as a component on the Cube.
            Assert.Contains("component Spinner", project.Run("inspect"));
        }

        [Fact]
        public void Cancelling_a_fix_without_code_restores_the_edited_script()
        {
            using var project = new Project();
            // Kept so the file can be compared exactly after the cancelled step.
            const string original = "using UnityEngine;\n\npublic class Mover : MonoBehaviour\n{\n}";
            Directory.CreateDirectory(Path.Combine(project.Folder, "Assets/Scripts"));
            File.WriteAllText(Path.Combine(project.Folder, "Assets/Scripts/Mover.cs"), original);
            Settings.instance.openAiProxyApiKey = Cipher.Hide("pk-x", "tester");
            project.Run("wait", "select Assets/Scripts/Mover.cs", "menu Assets/Edit with ChatGPT");
            // This stub answers the edit with code that reads an undeclared y. It closes when its
            // block ends, so the later request needs a second stub at a new address.
            using (var edit = new StubServer(200, "data: {\"choices\":[{\"delta\":{\"content\":\"public class Mover { int x = y; }\"}}]}\n\ndata: [DONE]\n\n"))
            {
                Settings.instance.openAiEndpoint = edit.Address;
                project.Run($"type {project.Control("text")} break it", "click Generate", "wait", "click Accept", "click Overwrite", "wait");
            }

            // This reply holds prose and no code, so Cancel is taken, and the file must then equal
            // the original text.
            using var fix = new StubServer(200, "data: {\"choices\":[{\"delta\":{\"content\":\"Sorry.\"}}]}\n\ndata: [DONE]\n\n");
            Settings.instance.openAiEndpoint = fix.Address;
            project.Run("click Ask OpenAI ChatGPT to Fix It", "wait", "click Cancel", "click Overwrite", "wait");
            Assert.Equal(original, File.ReadAllText(Path.Combine(project.Folder, "Assets/Scripts/Mover.cs")));
        }

        [Fact]
        public void PromptHistoryWindow_without_history_says_so_and_disables_Clear()
        {
            using var project = new Project();

            PromptHistoryWindow.ShowWindow();

            var controls = EditorState.Show(EditorState.Focused);
            Assert.Contains(controls, c => c.Label == "There is no history yet.");
            Assert.True(controls.Single(c => c.Label == "Clear History").Disabled);
        }

        [Fact]
        public void PromptHistoryWindow_shows_the_temperature_only_when_there_is_one()
        {
            using var project = new Project();
            PromptHistory.AddChatGpt("a cube", AssetType.Components, 0.25f, null, null);
            // NaN marks the texture entry, whose label must end at its asset type, while 0.25 on
            // the other entry shows as Temperature 0.25.
            PromptHistory.AddChatGpt("bricks", AssetType.Textures, float.NaN, null, null);

            PromptHistoryWindow.ShowWindow();

            var labels = EditorState.Show(EditorState.Focused).Select(c => c.Label).ToList();
            Assert.Contains(labels, l => l.EndsWith(" · Textures"));
            Assert.Contains(labels, l => l.EndsWith(" · Components · Temperature 0.25"));
        }

        private static void SetKey(Chatbot chatbot, string key)
        {
            // Every key is stored hidden under the same second argument, and any chatbot other
            // than ChatGpt or Azure writes the Gemini field.
            var hidden = Cipher.Hide(key, "tester");
            if (chatbot == Chatbot.ChatGpt)
                Settings.instance.openAiApiKey = hidden;
            else if (chatbot == Chatbot.Azure)
                Settings.instance.azureApiKey = hidden;
            else
                Settings.instance.geminiApiKey = hidden;
        }

        private static string Prompt(UnityEditor.EditorWindow window)
        {
            // The window's first text control is taken as the prompt box.
            return EditorState.Show(window).First(c => c.Kind == "text").Value;
        }

        private static Control Button(UnityEditor.EditorWindow window, string label)
        {
            // Single throws when no button has this label or more than one does, so the lookup
            // also checks that the label is unique.
            return EditorState.Show(window).Single(c => c.Kind == "button" && c.Label == label);
        }
    }
}
