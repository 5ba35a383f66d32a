/*
 * Prepares C# code for display in Unity rich-text labels and can strip that markup again. Colorize
 * runs the ColorCode library's HTML formatter and rewrites its HTML into Unity's <b> and <color>
 * tags. BoldKeywords only bolds words from three fixed lists. RemoveRichTextTags removes the bold
 * and color tags that either of them produces.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using ColorCode;
using ColorCode.Styling;
using UnityEditor;

namespace AiToolbox.Editor
{
    internal static class SyntaxHighlight
    {
        private const string KeywordPattern =
            @"\b(class|public|private|protected|static|void|new|return|if|else|for|foreach|in|while|do|switch|case|break|continue|try|catch|finally|throw|using|namespace|this|base|override|abstract|sealed|virtual|partial|internal|readonly|const|event|operator|implicit|explicit|params|ref|out|as|is|typeof|sizeof|yield|async|await|get|set|add|remove|value|var|dynamic|partial|global|extern|new)\b";

        private const string AttributePattern =
            @"\b(Tooltip|SerializeField|HideInInspector|Range|Multiline|TextArea|Header|Space|RequireComponent)\b";

        private const string UnityTypePattern =
            @"\b(MonoBehaviour|GameObject|Transform|Vector2|Vector3|Vector4|Quaternion|Color|Color32|Rect|Bounds|Ray|Ray2D|Matrix4x4|Time|Mathf|Random|Application|Input|Object|Physics|Physics2D|Camera|Debug|TextAsset|Shader|Material|Texture|Texture2D|RenderTexture|Cubemap|RenderSettings|QualitySettings|GL|Graphics|Screen|Resources|AssetDatabase|AssetBundle|PlayerPrefs|PlayerPrefsException|SystemInfo|WaitForSeconds|WaitForFixedUpdate|WaitForEndOfFrame|Coroutine|AsyncOperation|YieldInstruction|Random|Mathf|MathfInternal|PlayerSettings|Cursor|Android|iPhone|iOS|Tizen|tvOS|WatchOS|Windows)\b";

        internal static string Colorize(string code)
        {
            // The color set follows the editor skin: dark styles for the Pro skin, light ones
            // otherwise.
            var styleDictionary = EditorGUIUtility.isProSkin ? StyleDictionary.DefaultDark : StyleDictionary.DefaultLight;
            var formatter = new HtmlFormatter(styleDictionary);
            var rawHtml = formatter.GetHtmlString(code, Languages.CSharp);

            var lines = rawHtml.Split('\n');
            var newLines = new string[lines.Length - 2];
            Array.Copy(lines, 1, newLines, 0, lines.Length - 2);
            rawHtml = string.Join("\n", newLines);

            // Spans without a style become bold, styled spans become <color=#RRGGBB>, and any
            // leftover closing span becomes </color>. Decoding runs last, so characters of the
            // code itself are still entities during the replacements and are never mistaken for
            // tags.
            var codeRegex = new Regex("<span>(.*?)</span>");
            rawHtml = codeRegex.Replace(rawHtml, "<b>$1</b>");
            rawHtml = Regex.Replace(rawHtml, @"<span style=""color:(#[0-9A-Fa-f]{6});"">", "<color=$1>");
            rawHtml = rawHtml.Replace("</span>", "</color>");
            rawHtml = WebUtility.HtmlDecode(rawHtml);

            return rawHtml;
        }

        internal static string BoldKeywords(string code)
        {
            // Each pass wraps whole words only, so "Transform" is bolded but "Transformer" is not.
            // Words inside strings or comments are bolded too, since the patterns ignore code
            // structure.
            var codeRegex = new Regex(KeywordPattern);
            code = codeRegex.Replace(code, "<b>$1</b>");

            codeRegex = new Regex(AttributePattern);
            code = codeRegex.Replace(code, "<b>$1</b>");

            codeRegex = new Regex(UnityTypePattern);
            code = codeRegex.Replace(code, "<b>$1</b>");

            return code;
        }

        internal static string RemoveRichTextTags(string text)
        {
            // Bold tags are removed before color tags, so "<color=#AABBCC><b>x</b></color>"
            // becomes "x". Both patterns need at least one character inside and cannot cross a
            // line break, so empty tags and tags spanning lines stay as they are.
            var boldRegex = new Regex(@"<b>(.+?)</b>");

            text = boldRegex.Replace(text, "$1");

            var colorRegex = new Regex(@"<color=#(.+?)>(.+?)</color>");

            text = colorRegex.Replace(text, "$2");

            return text;
        }
    }
}
