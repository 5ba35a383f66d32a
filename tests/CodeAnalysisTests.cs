/*
 * Checks how CodeAnalysis cleans up generated code and picks asset names and paths. FixCode takes
 * the code by ref, keeps the first fenced block and reports whether its start fits the asset type.
 * ExtractDetails returns a (name, path) pair from the code together with an edited asset, a target
 * folder or, when both are null, the path setting. Tests that touch files or settings open a
 * Project first.
 */
using System;
using System.IO;
using AiToolbox.Editor;
using UnityEditor;
using Xunit;

namespace Tests
{
    public class CodeAnalysisTests
    {
        [Fact]
        public void FixCode_keeps_the_first_fenced_block()
        {
            var code = "Here it is:\n```csharp\nusing A;\n```\nOr:\n```\nusing B;\n```";

            // The prose before and between the fences is dropped, and of the two blocks only the
            // first survives, without its fence lines.
            Assert.True(CodeAnalysis.FixCode(ref code, AssetType.Components));
            Assert.Equal("using A;", code);
        }

        /// <summary>
        /// Component code passes when it opens with a using, namespace, access modifier, #if or //
        /// line, and it fails on prose such as Sure!. A UI document must open with the UXML root
        /// and hold a VisualElement, and each failing row lacks one or the other. Shader text is
        /// accepted even when it is plain prose.
        /// </summary>
        [Theory]
        [InlineData(nameof(AssetType.Components), "using UnityEngine;", true)]
        [InlineData(nameof(AssetType.Components), "namespace A {}", true)]
        [InlineData(nameof(AssetType.Components), "public class A {}", true)]
        [InlineData(nameof(AssetType.Components), "private class A {}", true)]
        [InlineData(nameof(AssetType.Components), "protected class A {}", true)]
        [InlineData(nameof(AssetType.Components), "internal class A {}", true)]
        [InlineData(nameof(AssetType.Components), "#if UNITY_EDITOR", true)]
        [InlineData(nameof(AssetType.Components), "// A script", true)]
        [InlineData(nameof(AssetType.Components), "Sure! class A {}", false)]
        [InlineData(nameof(AssetType.UiDocument), "<ui:UXML><ui:VisualElement /></ui:UXML>", true)]
        [InlineData(nameof(AssetType.UiDocument), "<ui:UXML><ui:Label /></ui:UXML>", false)]
        [InlineData(nameof(AssetType.UiDocument), "VisualElement <ui:UXML/>", false)]
        [InlineData(nameof(AssetType.Shaders), "Sure, here you go", true)]
        public void FixCode_checks_how_the_code_starts_for_its_asset_type(string type, string code, bool accepted)
        {
            Assert.Equal(accepted, CodeAnalysis.FixCode(ref code, Enum.Parse<AssetType>(type)));
        }

        /// <summary>
        /// A whole block loses both fences, and an unclosed opening fence is dropped. A closing
        /// fence with no opening one stays until finished is true.
        /// </summary>
        [Theory]
        [InlineData("```cs\nint x;\n```", false, "int x;")]
        [InlineData("```cs\nint x;", false, "int x;")]
        [InlineData("int x;\n```", false, "int x;\n```")]
        [InlineData("int x;\n```", true, "int x;")]
        public void TrimMarkdownCodeMarkers_drops_a_closing_fence_only_after_an_opening_one_or_when_finished(string code, bool finished, string expected)
        {
            Assert.Equal(expected, CodeAnalysis.TrimMarkdownCodeMarkers(code, finished));
        }

        /// <summary>
        /// Row one matches i, n, t, skips the space, then matches x, so all 5 chars of int x and 4
        /// of intx; are used and only the semicolon is left. Row two stops at the second char,
        /// after one char in each string.
        /// </summary>
        [Theory]
        [InlineData("int x", "intx;", 5, 4)]
        [InlineData("ab", "ac", 1, 1)]
        [InlineData("a b", "a b", 3, 3)]
        public void GetCommonStartLengthIgnoringWhitespace_skips_whitespace_in_both(string a, string b, int length1, int length2)
        {
            Assert.Equal((length1, length2), CodeAnalysis.GetCommonStartLengthIgnoringWhitespace(a, b));
        }

        [Fact]
        public void ExtractDetails_names_a_script_after_its_class_in_the_output_folder()
        {
            using var project = new Project();
            // With no edited file and no folder given, the path comes from this setting, the
            // folder is created and the class name is saved to editor prefs.
            Settings.instance.path = "Assets/Out/Scripts";

            var details = CodeAnalysis.ExtractDetails("public class Mover : MonoBehaviour {}", AssetType.Components, null, null);

            Assert.Equal(("Mover", "Assets/Out/Scripts/Mover.cs"), details);
            Assert.True(AssetDatabase.IsValidFolder("Assets/Out/Scripts"));
            Assert.Equal("Mover", EditorPrefsService.GetClassName());
        }

        [Fact]
        public void ExtractDetails_numbers_a_class_name_that_an_asset_already_has()
        {
            using var project = new Project();
            File.WriteAllText("Assets/Mover.cs", "");
            File.WriteAllText("Assets/Mover1.txt", "");

            // Mover.cs and Mover1.txt sit in Assets, not in the target folder, yet both names
            // count as taken, so numbering reaches 2 and the extension makes no difference.
            var details = CodeAnalysis.ExtractDetails("public class Mover : MonoBehaviour {}", AssetType.Components, null, Folder("Assets/Target"));

            Assert.Equal(("Mover2", "Assets/Target/Mover2.cs"), details);
        }

        [Fact]
        public void ExtractDetails_keeps_the_path_and_name_of_an_edited_file()
        {
            using var project = new Project();
            File.WriteAllText("Assets/Mover.cs", "");

            // Mover.cs already exists, but as the edited asset it keeps its own path and name with
            // no number added.
            var details = CodeAnalysis.ExtractDetails("public class Mover : MonoBehaviour {}", AssetType.Components, AssetImporter.GetAtPath("Assets/Mover.cs"), null);

            Assert.Equal(("Mover", "Assets/Mover.cs"), details);
        }

        /// <summary>
        /// A shader takes the last segment of its Shader path as its name, and a backslash becomes
        /// _ in the file name only; a document takes its VisualElement's name attribute.
        /// </summary>
        [Theory]
        [InlineData("Shader \"Custom/Water FX\" { }", "Water FX", "Assets/Target/Water FX.shader")]
        [InlineData("Shader \"Custom/A\\B\" { }", "A\\B", "Assets/Target/A_B.shader")]
        [InlineData("<ui:UXML><ui:VisualElement name=\"Menu\" /></ui:UXML>", "Menu", "Assets/Target/Menu.uxml")]
        public void ExtractDetails_names_shaders_and_documents_from_their_text(string code, string name, string path)
        {
            using var project = new Project();
            var type = code.StartsWith("Shader") ? AssetType.Shaders : AssetType.UiDocument;

            Assert.Equal((name, path), CodeAnalysis.ExtractDetails(code, type, null, Folder("Assets/Target")));
        }

        [Fact]
        public void ExtractDetails_rejects_a_document_without_a_named_VisualElement()
        {
            using var project = new Project();

            // When the VisualElement has no name, a plain Exception is thrown, not a subtype,
            // since Assert.Throws matches the exact type.
            var exception = Assert.Throws<Exception>(() => CodeAnalysis.ExtractDetails("<ui:UXML><ui:VisualElement /></ui:UXML>", AssetType.UiDocument, null, null));
            Assert.Equal("Invalid UXML", exception.Message);
        }

        /// <summary>
        /// The folder is created on disk first so that AssetDatabase can load it as the
        /// DefaultAsset that ExtractDetails takes as its target folder.
        /// </summary>
        private static DefaultAsset Folder(string path)
        {
            Directory.CreateDirectory(path);
            return AssetDatabase.LoadAssetAtPath<DefaultAsset>(path);
        }
    }
}
