/*
 * Drives whole user jobs through the editor host's text commands and checks what they leave
 * behind: files under the project folder, the open windows, the settings and the text the host
 * shows. Each test opens a fresh Project, usually stores keys with SetKeys, and then sends
 * commands through Run, which concatenates each command's output. Commands that need a reply from
 * a service are followed by "wait" before the next step uses that reply. Controls are addressed by
 * number, looked up with Project.Control in the focused window.
 */
using System.IO;
using System.Linq;
using AiToolbox.Editor;
using EditorHost;
using UnityEditor;
using UnityStandIn;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One test a job, started as Unity starts it: menus, the settings page, the inspector and
    /// the windows' buttons, on the stand-in services.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Settings_page_keeps_the_key_hidden_with_the_user_name()
        {
            // No SetKeys here, because the key reaches the settings only by being typed into the
            // settings page.
            using var project = new Project();
            project.Run("settings", "type API Key sk-secret", "type Output Path Scripts/AI");

            // Single requires exactly one file in UserSettings, and the raw saved text must not
            // hold the typed key in plain form.
            var saved = File.ReadAllText(Directory.GetFiles(Path.Combine(project.Folder, "UserSettings")).Single());
            Assert.DoesNotContain("sk-secret", saved);
            // Reveal with the same user name recovers the key, and a relative Output Path gains
            // the "Assets/" prefix: "Scripts/AI" becomes "Assets/Scripts/AI".
            Assert.Equal("sk-secret", Cipher.Reveal(Settings.instance.openAiApiKey, "tester"));
            Assert.Equal("Assets/Scripts/AI", Settings.instance.path);
            // A trailing slash is dropped, so "Assets/" is stored as "Assets".
            project.Run("type Output Path Assets/");
            Assert.Equal("Assets", Settings.instance.path);
        }

        /// <summary>
        /// Runs once per chatbot, choosing it by number in the first popup of the settings window
        /// before testing the connection.
        /// </summary>
        [Theory]
        [InlineData("OpenAI ChatGPT")]
        [InlineData("Azure ChatGPT")]
        [InlineData("Google Gemini")]
        public void Test_Connection_shows_the_reply(string chatbot)
        {
            using var project = new Project();
            project.SetKeys();
            project.Run("settings");
            project.Run($"choose {project.Control("popup")} {chatbot}", "click Test Connection", "wait");

            // The reply shown starts with "You said:" followed by the start of the connection
            // prompt.
            Assert.Contains("You said: Say in few words", project.Run("show"));
        }

        /// <summary>
        /// Each menu writes one asset whose name comes from the prompt: "rotating cube" becomes
        /// RotatingCube, with .cs, .shader or .uxml for the menu's type.
        /// </summary>
        [Theory]
        [InlineData("Generate Script", "Assets/Generated/RotatingCube.cs", "public class RotatingCube : MonoBehaviour")]
        [InlineData("Generate Shader", "Assets/Generated/RotatingCube.shader", "Shader \"Generated/RotatingCube\"")]
        [InlineData("Generate UI Document", "Assets/Generated/RotatingCube.uxml", "VisualElement name=\"RotatingCube\"")]
        public void Generates_an_asset_into_the_output_folder(string menu, string path, string content)
        {
            using var project = new Project();
            project.SetKeys();
            project.Run($"menu {menu}");
            // The first wait lets the generated reply arrive, and the second lets the accepted
            // asset be written.
            project.Run($"type {project.Control("text")} rotating cube", "click Generate", "wait", "click Accept", "wait");

            Assert.Contains(content, File.ReadAllText(Path.Combine(project.Folder, path)));
            // Accepting leaves no editor window open.
            Assert.Empty(EditorState.Windows);
        }

        [Fact]
        public void Edits_a_script_showing_the_diff_and_overwrites_it()
        {
            using var project = new Project();
            project.SetKeys();
            Directory.CreateDirectory(Path.Combine(project.Folder, "Assets/Scripts"));
            // The script is written straight to disk, and a wait comes before it is selected and
            // opened from the Assets menu.
            File.WriteAllText(Path.Combine(project.Folder, "Assets/Scripts/Mover.cs"), "using UnityEngine;\n\npublic class Mover : MonoBehaviour\n{\n}");
            project.Run("wait", "select Assets/Scripts/Mover.cs", "menu Assets/Edit with ChatGPT");
            project.Run($"type {project.Control("text")} add jumping", "click Generate", "wait");

            // The diff marks the added text in green bold rich text, with its line break shown as
            // the two characters \n.
            Assert.Contains("<color=#38b550><b>\\n// add jumping</b></color>", project.Run("show"));
            // Accepting over an existing file asks before overwriting, and the question names
            // Overwrite File.
            Assert.Contains("Overwrite File", project.Run("click Accept", "show"));
            project.Run("click Overwrite", "wait");
            // The edit is appended as a comment after the closing brace, and Overwrite writes it
            // into the original file.
            Assert.EndsWith("}\n// add jumping", File.ReadAllText(Path.Combine(project.Folder, "Assets/Scripts/Mover.cs")));
        }

        [Fact]
        public void Follow_up_changes_the_generated_code()
        {
            using var project = new Project();
            project.SetKeys();
            project.Run("menu Generate Script");
            // Follow-up is clicked after the first reply, before anything is accepted, and reopens
            // the prompt for a change request.
            project.Run($"type {project.Control("text")} rotating cube", "click Generate", "wait", "click Follow-up");

            Assert.Contains("Follow-up: describe what to change", project.Run("show"));
            project.Run($"type {project.Control("text")} spin faster", "click Generate", "wait", "click Accept", "wait");
            var code = File.ReadAllText(Path.Combine(project.Folder, "Assets/Generated/RotatingCube.cs"));
            // The follow-up works on the earlier code, which now ends with the change request as a
            // comment.
            Assert.EndsWith("}\n// spin faster", code);
        }

        [Fact]
        public void Code_that_fails_to_compile_is_fixed_on_request()
        {
            using var project = new Project();
            project.SetKeys();
            project.Run("menu Generate Script");
            // The prompt carries its own fenced code and "keep it", so the reply is that code: a
            // class Broken whose Start calls an undefined Missing. The braces are doubled only for
            // the interpolated string.
            project.Run($"type {project.Control("text")} ```\\npublic class Broken : UnityEngine.MonoBehaviour\\n{{\\n    void Start() {{ Missing(); }}\\n}}\\n```\\nkeep it",
                "click Generate", "wait");

            // Accepting saves Broken.cs, and the following wait reports error CS0103 for the
            // undefined name.
            Assert.Contains("error CS0103", project.Run("click Accept", "wait"));
            // The fix button is named after the chosen chatbot. The fixed reply is accepted, and
            // Overwrite replaces the saved file.
            project.Run("click Ask OpenAI ChatGPT to Fix It", "wait", "click Accept", "click Overwrite", "wait");
            var code = File.ReadAllText(Path.Combine(project.Folder, "Assets/Generated/Broken.cs"));
            Assert.DoesNotContain("Missing", code);
            // GetClass returns a class only once the fixed script compiles.
            Assert.NotNull(AssetDatabase.LoadAssetAtPath<MonoScript>("Assets/Generated/Broken.cs").GetClass());
        }

        [Fact]
        public void Revert_deletes_the_broken_script_and_reopens_the_prompt()
        {
            using var project = new Project();
            project.SetKeys();
            project.Run("menu Generate Script");
            // The field initializer reads an undefined y, so the accepted script fails to compile.
            project.Run($"type {project.Control("text")} ```\\npublic class Broken : UnityEngine.MonoBehaviour {{ int x = y; }}\\n```\\nkeep it",
                "click Generate", "wait", "click Accept", "wait");

            // Revert asks for confirmation, and Delete removes the saved script.
            project.Run("click Revert and Edit Prompt", "click Delete", "wait");
            Assert.False(File.Exists(Path.Combine(project.Folder, "Assets/Generated/Broken.cs")));
            // The windows list shows the reopened prompt window under the title Edit Prompt.
            Assert.Contains("Edit Prompt (PromptWindow)", project.Run("windows"));
        }

        [Fact]
        public void Generate_Component_attaches_the_new_script_to_the_GameObject()
        {
            using var project = new Project();
            project.SetKeys();
            // Creates a GameObject named Cube and inspects it, so the inspector's Generate
            // Component button can open the prompt.
            project.Run("object Cube", "inspect", "click Generate Component");
            project.Run($"type {project.Control("text")} spin it", "click Generate", "wait", "click Accept", "wait");

            // The new script is named from the prompt ("spin it" becomes SpinIt) and is listed as
            // a component of the Cube.
            Assert.Contains("component SpinIt", project.Run("inspect"));
            Settings.instance.showInspectorButton = false;
            // The inspector reads showInspectorButton each time it is drawn, so the button
            // disappears on the next inspect.
            Assert.DoesNotContain("Generate Component", project.Run("inspect"));
        }

        [Fact]
        public void Generates_a_tileable_texture_as_a_PNG()
        {
            using var project = new Project();
            project.SetKeys();
            project.Run("menu Generate Image");
            // The file name comes from the prompt with spaces replaced by underscores:
            // red_brick_wall.png.
            project.Run($"type {project.Control("text")} red brick wall", "choose Resolution 512x512", "toggle Tileable", "click Generate", "wait", "click Done");

            var png = File.ReadAllBytes(Path.Combine(project.Folder, "Assets/Generated/red_brick_wall.png"));
            // In a PNG, width and height are big-endian 32-bit values at bytes 16 to 19 and 20 to
            // 23 of the IHDR header. Reading only the last two bytes of each is enough for 512,
            // which is 0x02 then 0x00.
            Assert.Equal(512, (png[18] << 8) | png[19]);
            Assert.Equal(512, (png[22] << 8) | png[23]);
            Assert.Empty(EditorState.Windows);
        }

        [Fact]
        public void Chat_conversations_are_kept_after_the_editor_restarts()
        {
            using var project = new Project();
            project.SetKeys();
            project.Run("menu Chat with AI", "choose Chatbot Google Gemini");

            project.Run($"type {project.Control("text")} hello there", "click Send", "wait");
            // Closes the first editor session only, leaving the folder in place for a second
            // session.
            project.Editor.Dispose();

            // The new session opens the same folder as the same user.
            using var restarted = new EditorSession(project.Folder, "tester");
            var chat = restarted.Run("menu Chat with AI") + restarted.Run("show");
            // The chosen chatbot and the earlier message both come back from disk.
            Assert.Contains("label Google Gemini", chat);
            Assert.Contains("label You said: hello there", chat);
        }

        [Fact]
        public void Prompt_history_lists_deletes_and_clears()
        {
            using var project = new Project();
            // Entries go straight into the history store, with no service call.
            PromptHistory.AddChatGpt("first", AssetType.Components, 0.5f, null, null);
            PromptHistory.AddChatGpt("second", AssetType.Textures, float.NaN, null, null);
            project.Run("settings", "click View History");

            var listed = project.Run("show");
            // The later entry is listed first.
            Assert.True(listed.IndexOf("label second") < listed.IndexOf("label first"));
            // The first Delete button belongs to the newest entry, so only "first" is left.
            project.Run("click Delete");
            Assert.Equal(new[] { "first" }, PromptHistory.Get().Select(p => p.text));
            // Clear History asks for confirmation, and Clear empties the list.
            project.Run("click Clear History", "click Clear");
            Assert.Contains("There is no history yet.", project.Run("show"));
        }

        [Fact]
        public void A_wrong_key_shows_the_error_dialog()
        {
            using var project = new Project();
            // Only the OpenAI key is wrong. Test Connection runs against OpenAI, and its refusal
            // is shown as a dialog.
            project.SetKeys(openAi: "wrong");
            project.Run("settings", "click Test Connection", "wait");

            var dialog = project.Run("show");
            Assert.Contains("OpenAI returned error (DialogWindow)", dialog);
            Assert.Contains("Incorrect API key provided", dialog);
        }
    }
}
