using System;
using System.Collections.Generic;
using System.Linq;

namespace AiToolbox.Editor
{
    /// <summary>
    /// Turns the user's request into the full prompt sent to the chatbot or DALL·E.
    /// </summary>
    internal static class PromptBuilder
    {
        internal static string Compose(AssetType type, string prompt, string code = null)
        {
            var guidingPrompts = Settings.instance.GetEnabledGuidingPrompts(type);

            if (type == AssetType.Textures)
                return string.Join(", ", guidingPrompts.Prepend(prompt));

            var lines = new List<string>
            {
                type switch
                {
                    AssetType.Components => "Write a Unity C# script.",
                    AssetType.Shaders => "Write a Unity shader.",
                    AssetType.UiDocument => "Write a UXML document for Unity UI Toolkit.",
                    _ => throw new ArgumentOutOfRangeException(nameof(type))
                },
                "Reply with the code only, in one code block, without explanations."
            };
            lines.AddRange(guidingPrompts);

            if (!string.IsNullOrEmpty(code))
            {
                lines.Add("Change the code below.");
                lines.Add("```");
                lines.Add(code);
                lines.Add("```");
            }

            // The request goes last so that it is what the chatbot answers.
            lines.Add(prompt);

            return string.Join("\n", lines);
        }
    }
}
