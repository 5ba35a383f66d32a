using System;
using System.IO;
using System.Linq;
using AiToolbox.Editor;
using UnityEditor;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Tests
{
    public class AssetTests
    {
        [Fact]
        public void CreateFolder_creates_each_missing_parent()
        {
            using var project = new Project();
            Directory.CreateDirectory("Assets/A");

            AssetService.CreateFolder("Assets/A/B/C");

            Assert.True(AssetDatabase.IsValidFolder("Assets/A/B/C"));
        }

        [Fact]
        public void Create_over_an_existing_file_asks_first_and_Cancel_keeps_it()
        {
            using var project = new Project();
            File.WriteAllText("Assets/Notes.txt", "old");
            string error = null;

            // Create returns while the overwrite dialog is still open, so the old text is checked
            // both before and after Cancel, and the error callback holds the cancel message
            // afterwards.
            AssetService.Create("new", "Assets/Notes.txt", e => error = e);

            Assert.Contains("Are you sure you want to overwrite <b>Assets/Notes.txt</b>?", Dialogs.Text("Overwrite File"));
            Assert.Equal("old", File.ReadAllText("Assets/Notes.txt"));
            project.Run("click Cancel");
            Assert.Equal("Overwriting was canceled.", error);
            Assert.Equal("old", File.ReadAllText("Assets/Notes.txt"));
        }

        [Fact]
        public void Create_with_Always_Overwrite_writes_and_stops_asking()
        {
            using var project = new Project();
            File.WriteAllText("Assets/Notes.txt", "old");

            AssetService.Create("new", "Assets/Notes.txt", _ => { });
            project.Run("click Always Overwrite");
            Assert.Equal("new", File.ReadAllText("Assets/Notes.txt"));

            // The second Create opens no dialog, since Dialogs.Text gives null, and it writes at
            // once.
            AssetService.Create("newer", "Assets/Notes.txt", _ => { });
            Assert.Null(Dialogs.Text("Overwrite File"));
            Assert.Equal("newer", File.ReadAllText("Assets/Notes.txt"));
        }

        [Fact]
        public void Create_of_a_shader_stops_forwarding_errors_once_written()
        {
            using var project = new Project();
            string error = null;

            AssetService.Create("Shader \"Generated/A\" { }", "Assets/A.shader", e => error = e);
            // This error is logged after the shader file is written, and error staying null shows
            // that the callback no longer receives logged errors.
            Debug.LogError("unrelated");

            Assert.True(File.Exists("Assets/A.shader"));
            Assert.Null(error);
        }

        [Fact]
        public void Delete_asks_first_while_the_warning_is_on()
        {
            using var project = new Project();
            File.WriteAllText("Assets/Notes.txt", "old");

            AssetService.Delete("Assets/Notes.txt");

            Assert.Contains("Are you sure you want to delete <b>Assets/Notes.txt</b>?", Dialogs.Text("Delete File"));
            Assert.True(File.Exists("Assets/Notes.txt"));
            project.Run("click Delete");
            Assert.False(File.Exists("Assets/Notes.txt"));
        }

        [Fact]
        public void Delete_without_the_warning_deletes_at_once()
        {
            using var project = new Project();
            File.WriteAllText("Assets/Notes.txt", "old");
            // With this setting off, EditorState.Windows stays empty and the file is gone as soon
            // as Delete returns.
            Settings.instance.showWarningWhenDeleting = false;

            AssetService.Delete("Assets/Notes.txt");

            Assert.Empty(EditorState.Windows);
            Assert.False(File.Exists("Assets/Notes.txt"));
        }

        [Fact]
        public void Rearrange_shifts_by_half_the_size_with_wraparound()
        {
            var texture = new Texture2D(4, 4);
            // Pixel (x, y) sits at index y*4+x with red i/16, so each red value shows which source
            // pixel landed where.
            texture.SetPixels(Enumerable.Range(0, 16).Select(i => new Color(i / 16f, 0, 0)).ToArray());

            ImageTiling.Rearrange(texture);

            // (3, 1) moves to (1, 3): x wraps past the right edge.
            Assert.Equal(7 / 16f, texture.GetPixels()[3 * 4 + 1].r);
            // (0, 0) moves to (2, 2).
            Assert.Equal(0f, texture.GetPixels()[2 * 4 + 2].r);
        }

        [Fact]
        public void PrepareForInpainting_clears_the_central_cross_but_not_the_borders()
        {
            var texture = new Texture2D(16, 16);
            texture.SetPixels(Enumerable.Range(0, 256).Select(i => new Color(i / 256f, 0, 0)).ToArray());

            var (rearranged, mask) = ImageTiling.PrepareForInpainting(texture, 0.25f);

            // The caller's texture is left as it was; the copy is shifted.
            Assert.Equal(0f, texture.GetPixels()[0].r);
            // With the half-size shift of 8, (8, 8) of the copy comes from (0, 0), whose red is 0.
            Assert.Equal(0f, rearranged.GetPixels()[8 * 16 + 8].r);
            float Alpha(int x, int y) => mask.GetPixels()[y * 16 + x].a;
            // Alpha 0 marks the cleared cross through the centre, which here still covers (8, 3)
            // and (2, 8), while the outer row and column at index 0 and the off-cross pixel (2, 2)
            // keep alpha 1.
            Assert.Equal(0f, Alpha(8, 8));
            Assert.Equal(0f, Alpha(8, 3));
            Assert.Equal(0f, Alpha(2, 8));
            Assert.Equal(1f, Alpha(8, 0));
            Assert.Equal(1f, Alpha(0, 8));
            Assert.Equal(1f, Alpha(2, 2));
        }

        [Fact]
        public void Colorize_turns_the_highlighted_html_into_rich_text()
        {
            var text = SyntaxHighlight.Colorize("var s = \"a<b\";");

            // The string literal's < must come out as a plain character rather than an HTML
            // entity, and each colour may be any six hex digits.
            Assert.Matches("^<color=#[0-9A-Fa-f]{6}>var</color> s = <color=#[0-9A-Fa-f]{6}>\"a<b\"</color>;$", text);
        }

        [Fact]
        public void BoldKeywords_bolds_whole_words_only()
        {
            // Publicity and publicity contain public but stay plain, int stays plain too, and the
            // Unity names MonoBehaviour and SerializeField are bolded.
            Assert.Equal("<b>public</b> <b>class</b> Publicity : <b>MonoBehaviour</b> { [<b>SerializeField</b>] int publicity; }",
                SyntaxHighlight.BoldKeywords("public class Publicity : MonoBehaviour { [SerializeField] int publicity; }"));
        }

        [Fact]
        public void RemoveRichTextTags_keeps_the_tagged_text()
        {
            Assert.Equal("public int x", SyntaxHighlight.RemoveRichTextTags("<b>public</b> <color=#569CD6>int</color> x"));
        }

        [Fact]
        public void Cipher_reveals_what_it_hid()
        {
            // Hide with a key gives text that differs from the input, and Reveal with the same key
            // restores it.
            var hidden = Cipher.Hide("sk-secret", "tester");

            Assert.NotEqual("sk-secret", hidden);
            Assert.Equal("sk-secret", Cipher.Reveal(hidden, "tester"));
        }

        [Fact]
        public void Cipher_wraps_chars_pushed_past_the_last_one_and_brings_them_back()
        {
            // 'A' shifts by 1.
            var hidden = Cipher.Hide("\uFFFF", "A");

            Assert.Equal("\0", hidden);
            Assert.Equal("\uFFFF", Cipher.Reveal(hidden, "A"));
        }

        [Fact]
        public void Cipher_refuses_an_empty_key()
        {
            Assert.Throws<ArgumentException>(() => Cipher.Hide("sk-secret", ""));
        }
    }
}
