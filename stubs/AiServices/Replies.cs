// Stand-in for the OpenAI / Azure OpenAI / Gemini / DALL·E web services, used when those services
// can't be reached: the chat reply, computed from the last user message (no canned answers, no
// randomness). The first rule that fits applies:
// a) a file-name request → the first three words of the quoted description, joined by "_";
// b) a message holding code → that code in a fenced block, without the line a quoted compiler
//    position (line,col) names, else with a comment carrying the request as its last line;
// c) a request for a C# script, a shader or a UXML document → the smallest valid one, named from
//    the message's last line;
// d) anything else → "You said: " and the message.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace AiServices
{
    internal static class Replies
    {
        public static string For(string message)
        {
            message ??= "";
            return FileName(message) ?? Code(message) ?? Asset(message) ?? "You said: " + message;
        }

        /// <summary>Splits a reply at word and line boundaries into chunks of up to about 30 characters, at least two when it has two words.</summary>
        public static IEnumerable<string> Chunks(string text)
        {
            var size = Math.Clamp(text.Length / 2, 1, 30);
            var chunk = new StringBuilder();
            foreach (Match piece in Regex.Matches(text, @"\s+|\S+\s*"))
            {
                if (chunk.Length > 0 && chunk.Length + piece.Length > size)
                {
                    yield return chunk.ToString();
                    chunk.Clear();
                }

                chunk.Append(piece.Value);
            }

            if (chunk.Length > 0)
                yield return chunk.ToString();
        }

        private static string FileName(string message)
        {
            if (!message.Contains("Create a filename for an image", StringComparison.Ordinal))
                return null;

            var following = message.IndexOf("following:", StringComparison.Ordinal);
            var start = message.IndexOf('"', Math.Max(following, 0));
            var end = message.LastIndexOf('"');
            var description = start >= 0 && end > start ? message.Substring(start + 1, end - start - 1) : "";
            var words = description.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .Select(word => new string(word.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant())
                .Where(word => word.Length > 0)
                .Take(3);
            return string.Join("_", words);
        }

        private static string Code(string message)
        {
            var lines = message.Split('\n');
            string before, code, request;

            var open = Array.FindIndex(lines, IsFence);
            var close = open >= 0 ? Array.FindIndex(lines, open + 1, IsFence) : -1;
            var below = Array.FindIndex(lines, line => line.Contains("code is below", StringComparison.OrdinalIgnoreCase));
            if (close >= 0)
            {
                before = string.Join("\n", lines.Take(open));
                code = string.Join("\n", lines.Skip(open + 1).Take(close - open - 1));
                request = LastNonEmptyLine(lines.Skip(close + 1)) ?? LastNonEmptyLine(lines.Take(open)) ?? "";
            }
            else if (below >= 0)
            {
                before = string.Join("\n", lines.Take(below + 1));
                code = string.Join("\n", lines.Skip(below + 1));
                request = LastNonEmptyLine(lines) ?? "";
            }
            else
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(code))
                return null;

            var language = code.TrimStart().StartsWith("<") ? "xml" : code.Contains("Shader \"") ? "shader" : "csharp";
            var position = Regex.Match(before, @"\((\d+),(\d+)\)");
            if (position.Success)
            {
                var codeLines = code.Split('\n').ToList();
                if (int.TryParse(position.Groups[1].Value, out var line) && line >= 1 && line <= codeLines.Count)
                    codeLines.RemoveAt(line - 1);
                code = string.Join("\n", codeLines);
            }
            else
            {
                var comment = language == "xml" ? "<!-- " + request.Replace("--", "- -") + " -->" : "// " + request;
                code = code.EndsWith("\n") ? code + comment + "\n" : code + "\n" + comment;
            }

            return Fenced(language, code);
        }

        private static string Asset(string message)
        {
            var firstLine = message.Split('\n')[0].Trim();
            var name = PascalCase(LastNonEmptyLine(message.Split('\n')) ?? "");

            if (firstLine.StartsWith("Write a Unity C# script", StringComparison.OrdinalIgnoreCase))
                return Fenced("csharp", "using UnityEngine;\n\npublic class " + name + " : MonoBehaviour\n{\n}");
            if (firstLine.StartsWith("Write a Unity shader", StringComparison.OrdinalIgnoreCase))
                return Fenced("shader", "Shader \"Generated/" + name + "\"\n{\n    SubShader\n    {\n        Pass\n        {\n        }\n    }\n}");
            if (firstLine.StartsWith("Write a UXML document", StringComparison.OrdinalIgnoreCase))
                return Fenced("xml", "<ui:UXML xmlns:ui=\"UnityEngine.UIElements\">\n    <ui:VisualElement name=\"" + name + "\" />\n</ui:UXML>");
            return null;
        }

        /// <summary>"make a rotating cube" → "MakeARotatingCube"; a leading digit gets "_"; nothing left gives "Generated".</summary>
        private static string PascalCase(string text)
        {
            var name = new StringBuilder();
            var startOfWord = true;
            foreach (var c in text)
            {
                if (!char.IsLetterOrDigit(c))
                {
                    startOfWord = true;
                    continue;
                }

                name.Append(startOfWord ? char.ToUpperInvariant(c) : c);
                startOfWord = false;
            }

            if (name.Length == 0)
                return "Generated";
            return char.IsDigit(name[0]) ? "_" + name : name.ToString();
        }

        private static bool IsFence(string line)
        {
            return line.TrimStart().StartsWith("```", StringComparison.Ordinal);
        }

        private static string LastNonEmptyLine(IEnumerable<string> lines)
        {
            return lines.Select(line => line.Trim()).LastOrDefault(line => line.Length > 0);
        }

        /// <summary>The code between a fence line with the language and a closing fence line, so that trimming the fences gives the code back unchanged.</summary>
        private static string Fenced(string language, string code)
        {
            return "```" + language + "\n" + code + "\n```";
        }
    }
}
