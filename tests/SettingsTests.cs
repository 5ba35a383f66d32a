/*
 * Checks the settings-side text building: the full model name taken from the model, its chosen
 * version and the extended-context flag; the enabled guiding prompts for each asset type; the
 * default prompts that GuidingPrompts.Reset produces; and the prompt text that
 * PromptBuilder.Compose assembles from the type line, the enabled guiding prompts, any code to
 * change and the request. Every test except the Reset one opens a fresh Project, so
 * Settings.instance starts from that project's settings.
 */
using System;
using System.Collections.Generic;
using AiToolbox.Editor;
using Xunit;

namespace Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Per these rows, the 16k suffix is added only for GPT-3.5: GPT-4 and GPT-4 Turbo keep
        /// their names with extended context on. Versions append suffixes such as -0613 or
        /// -1106-preview.
        /// </summary>
        [Theory]
        [InlineData(Settings.ChatGptModel.Gpt35Turbo, "Latest", false, "gpt-3.5-turbo")]
        [InlineData(Settings.ChatGptModel.Gpt35Turbo, "Latest", true, "gpt-3.5-turbo-16k")]
        [InlineData(Settings.ChatGptModel.Gpt35Turbo, "Preview", true, "gpt-3.5-turbo-16k-0613")]
        [InlineData(Settings.ChatGptModel.Gpt4, "Latest", true, "gpt-4")]
        [InlineData(Settings.ChatGptModel.Gpt4, "V0613", false, "gpt-4-0613")]
        [InlineData(Settings.ChatGptModel.Gpt4, "V1106", false, "gpt-4-1106-preview")]
        [InlineData(Settings.ChatGptModel.Gpt4Turbo, "Latest", true, "gpt-4-turbo")]
        [InlineData(Settings.ChatGptModel.Gpt4Turbo, "Preview", false, "gpt-4-turbo-preview")]
        [InlineData(Settings.ChatGptModel.Gpt4o, "", true, "gpt-4o")]
        public void GetFullModelName_adds_the_chosen_version_and_extended_context(Settings.ChatGptModel model, string version, bool extended, string name)
        {
            using var project = new Project();
            var settings = Settings.instance;
            settings.useModelVariant16KTokens = extended;
            // Only the version field for the row's model is set, so the empty version of the Gpt4o
            // row is never parsed, which would throw.
            if (model == Settings.ChatGptModel.Gpt35Turbo)
                settings.chatGpt35ModelVersion = Enum.Parse<Settings.ChatGptModelVersion>(version);
            if (model == Settings.ChatGptModel.Gpt4)
                settings.chatGpt4ModelVersion = Enum.Parse<Settings.ChatGpt4ModelVersion>(version);
            if (model == Settings.ChatGptModel.Gpt4Turbo)
                settings.chatGpt4TurboModelVersion = Enum.Parse<Settings.ChatGptModelVersion>(version);

            Assert.Equal(name, Settings.GetFullModelName(model));
        }

        [Fact]
        public void GetEnabledGuidingPrompts_reads_each_type_with_its_own_flags()
        {
            using var project = new Project();
            var settings = Settings.instance;
            settings.guidingPromptsComponents = new List<string> { "c1", "c2" };
            // The Disabled list matches the prompt list by index, and true hides a prompt:
            // components { true, false } leaves only c2.
            settings.guidingPromptsComponentsDisabled = new List<bool> { true, false };
            settings.guidingPromptsShaders = new List<string> { "s1", "s2" };
            settings.guidingPromptsShadersDisabled = new List<bool> { false, true };
            settings.guidingPromptsUiDocuments = new List<string> { "u1", "u2" };
            settings.guidingPromptsUiDocumentsDisabled = new List<bool> { false, false };
            settings.guidingPromptsTextures = new List<string> { "t1", "t2" };
            settings.guidingPromptsTexturesDisabled = new List<bool> { true, true };

            Assert.Equal(new[] { "c2" }, settings.GetEnabledGuidingPrompts(AssetType.Components));
            Assert.Equal(new[] { "s1" }, settings.GetEnabledGuidingPrompts(AssetType.Shaders));
            Assert.Equal(new[] { "u1", "u2" }, settings.GetEnabledGuidingPrompts(AssetType.UiDocument));
            // With all texture flags set, the result is empty rather than null.
            Assert.Empty(settings.GetEnabledGuidingPrompts(AssetType.Textures));
        }

        [Fact]
        public void Reset_starts_the_comment_prompts_disabled()
        {
            // Called without a Project, since Reset only fills its out lists.
            GuidingPrompts.Reset(out var components, out var componentsDisabled, out var uiDocuments, out var uiDocumentsDisabled,
                out var shaders, out var shadersDisabled, out var textures, out var texturesDisabled);

            // Components has six prompts, and the last two, including the comment prompt at index
            // 5, start disabled.
            Assert.Equal(new[] { false, false, false, false, true, true }, componentsDisabled);
            Assert.Equal("Explain code using comments.", components[5]);
            Assert.Equal(new[] { "Add explanatory comments to the shader." }, shaders);
            // The single shader prompt starts disabled, while both UI document prompts and all
            // four texture prompts start enabled.
            Assert.Equal(new[] { true }, shadersDisabled);
            Assert.Equal(new[] { false, false }, uiDocumentsDisabled);
            Assert.Equal(new[] { "Unity3D", "high resolution", "4K", "game art" }, textures);
            Assert.Equal(new[] { false, false, false, false }, texturesDisabled);
        }

        [Theory]
        [InlineData(nameof(AssetType.Components), "Write a Unity C# script.")]
        [InlineData(nameof(AssetType.Shaders), "Write a Unity shader.")]
        [InlineData(nameof(AssetType.UiDocument), "Write a UXML document for Unity UI Toolkit.")]
        public void Compose_first_says_what_to_write_for_the_type(string type, string line)
        {
            using var project = new Project();

            // The type arrives as its name and is parsed back to AssetType.
            var prompt = PromptBuilder.Compose(Enum.Parse<AssetType>(type), "a menu");

            // The type line and the reply-only line come first, each followed by a line break, and
            // the request comes last.
            Assert.StartsWith(line + "\nReply with the code only, in one code block, without explanations.\n", prompt);
            Assert.EndsWith("\na menu", prompt);
        }

        [Fact]
        public void Compose_lists_the_enabled_guiding_prompts_then_the_request()
        {
            using var project = new Project();

            // Four guiding lines appear and the comment prompts do not, so a fresh project has
            // just those four component prompts enabled.
            Assert.Equal("Write a Unity C# script.\n" +
                         "Reply with the code only, in one code block, without explanations.\n" +
                         "The script is a MonoBehaviour.\n" +
                         "Do not use any custom MonoBehaviour components.\n" +
                         "If using a customizable value, expose it in the inspector.\n" +
                         "Add tooltips for exposed properties, if any.\n" +
                         "a rotating cube",
                PromptBuilder.Compose(AssetType.Components, "a rotating cube"));
        }

        [Fact]
        public void Compose_puts_the_code_to_change_before_the_request()
        {
            using var project = new Project();
            // Enables the shader comment prompt so that it appears between the fixed lines and the
            // code.
            Settings.instance.guidingPromptsShadersDisabled[0] = false;

            // The code to change is fenced with ``` after "Change the code below.", and the
            // request follows it.
            Assert.Equal("Write a Unity shader.\n" +
                         "Reply with the code only, in one code block, without explanations.\n" +
                         "Add explanatory comments to the shader.\n" +
                         "Change the code below.\n" +
                         "```\nShader \"Water\" {}\n```\n" +
                         "add fog",
                PromptBuilder.Compose(AssetType.Shaders, "add fog", "Shader \"Water\" {}"));
        }

        [Fact]
        public void Compose_joins_a_texture_request_and_its_guiding_prompts_with_commas()
        {
            using var project = new Project();

            // Textures get no instruction lines: the request comes first, followed by the enabled
            // texture prompts, joined with ", ".
            Assert.Equal("brick wall, Unity3D, high resolution, 4K, game art", PromptBuilder.Compose(AssetType.Textures, "brick wall"));
        }
    }
}
