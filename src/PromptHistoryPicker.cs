using UnityEditor;
using UnityEngine;

namespace AiToolbox.Editor
{
    /// <summary>
    /// The buttons of the prompt windows that step their prompt through the prompt history.
    /// </summary>
    internal static class PromptHistoryPicker
    {
        /// <summary>
        /// Returns the prompt, replaced by another from the history when a button was clicked;
        /// GUI.enabled is left at enabled.
        /// </summary>
        internal static string Draw(string prompt, bool enabled)
        {
            EditorGUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            var prevIcon = EditorGUIUtility.IconContent("Animation.PrevKey");
            prevIcon.tooltip = "Previous prompt from history";
            var nextIcon = EditorGUIUtility.IconContent("Animation.NextKey");
            nextIcon.tooltip = "Next prompt from history";
            var prompts = PromptHistory.Get();
            // Previous is pointless when history is empty, or when its only entry is the text
            // already shown.
            if (prompts.Length == 0 || (prompts.Length == 1 && prompts[0].text == prompt))
                GUI.enabled = false;
            var historyIndex = -1;
            for (var i = 0; i < prompts.Length; i++)
            {
                if (prompts[i].text == prompt)
                {
                    historyIndex = i;
                    break;
                }
            }

            // The last index is the oldest prompt, so Previous is disabled there.
            if (historyIndex == prompts.Length - 1)
                GUI.enabled = false;
            if (GUILayout.Button(prevIcon, EditorStyles.miniButtonLeft))
            {
                // Previous steps to an older entry. With no match (index -1) it starts at the
                // newest entry, prompts[0]. Otherwise it takes index + 1 modulo the length, so
                // with 3 entries index 1 goes to 2. The button is already disabled at the last
                // index, so the wrap never happens here.
                prompt = historyIndex < 0 ? prompts[0].text : prompts[(historyIndex + 1) % prompts.Length].text;
                GUI.FocusControl(null);
            }

            // Re-enable before evaluating Next so the Previous disabling above does not carry over
            // to it.
            GUI.enabled = enabled;
            // Next needs a matched history entry and a non-empty prompt, and does nothing useful
            // from the newest entry.
            if (historyIndex < 0 || string.IsNullOrEmpty(prompt) || historyIndex == 0)
                GUI.enabled = false;
            if (GUILayout.Button(nextIcon, EditorStyles.miniButtonRight))
            {
                // Next steps toward newer entries. From index 0 it clears the prompt, so the user
                // can get back to a blank field. Otherwise it takes index - 1; the added length
                // keeps the modulo non-negative.
                prompt = historyIndex == 0 ? "" : prompts[(historyIndex - 1 + prompts.Length) % prompts.Length].text;
                GUI.FocusControl(null);
            }

            GUI.enabled = enabled;

            EditorGUILayout.EndHorizontal();

            return prompt;
        }
    }
}
