/*
 * Draws the controls that the prompt windows share. HistoryButtons steps the current prompt
 * through the history list by finding the prompt's index in it. AdvancedOptions draws the timeout
 * and save-to-history options, and stores the save-to-history choice in EditorPrefs on each pass.
 * It then closes the caller's options box and adds links to the guide, the settings and the
 * history.
 */
using UnityEditor;
using UnityEngine;

namespace AiToolbox.Editor
{
    /// <summary>
    /// The controls that the prompt windows share.
    /// </summary>
    internal static class PromptWindowControls
    {
        /// <summary>
        /// The buttons that step the prompt through the prompt history. Returns the prompt,
        /// replaced by another from the history when a button was clicked; GUI.enabled is left at
        /// enabled.
        /// </summary>
        internal static string HistoryButtons(string prompt, bool enabled)
        {
            EditorGUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            var prevIcon = EditorGUIUtility.IconContent("Animation.PrevKey");
            prevIcon.tooltip = "Previous prompt from history";
            var nextIcon = EditorGUIUtility.IconContent("Animation.NextKey");
            nextIcon.tooltip = "Next prompt from history";
            // The history is newest first, so Previous moves toward higher indices, meaning older
            // prompts, and Next moves toward index 0.
            var prompts = PromptHistory.Get();
            // There is nothing to step to when the history is empty or holds only the current
            // prompt.
            if (prompts.Length == 0 || (prompts.Length == 1 && prompts[0].text == prompt))
                GUI.enabled = false;
            // Stays -1 when the prompt is not in the history. An empty history also leaves it -1,
            // which equals Length - 1 and disables Previous.
            var historyIndex = -1;
            for (var i = 0; i < prompts.Length; i++)
            {
                if (prompts[i].text == prompt)
                {
                    historyIndex = i;
                    break;
                }
            }

            // The oldest prompt has no earlier one.
            if (historyIndex == prompts.Length - 1)
                GUI.enabled = false;
            if (GUILayout.Button(prevIcon, EditorStyles.miniButtonLeft))
            {
                // A prompt not in the history jumps to the newest entry. With three entries and
                // the prompt at index 1, this gives entry 2.
                prompt = historyIndex < 0 ? prompts[0].text : prompts[(historyIndex + 1) % prompts.Length].text;
                // Dropping focus makes the text area show the new prompt instead of its own edit
                // buffer.
                GUI.FocusControl(null);
            }

            // Restores the caller's enabled state, which the disabling above overrode.
            GUI.enabled = enabled;
            // Next needs a prompt from the history that is not already the newest.
            if (historyIndex < 0 || string.IsNullOrEmpty(prompt) || historyIndex == 0)
                GUI.enabled = false;
            if (GUILayout.Button(nextIcon, EditorStyles.miniButtonRight))
            {
                // Going past the newest prompt clears the text. With the prompt at index 2, this
                // gives entry 1.
                prompt = historyIndex == 0 ? "" : prompts[(historyIndex - 1 + prompts.Length) % prompts.Length].text;
                GUI.FocusControl(null);
            }

            GUI.enabled = enabled;

            EditorGUILayout.EndHorizontal();

            return prompt;
        }

        /// <summary>
        /// The timeout and save-to-history options, which end the advanced options box, then the
        /// links to the prompt guide, the settings and the history. The timeout is 0 when off.
        /// </summary>
        internal static void AdvancedOptions(ref int timeout, ref bool saveToHistory, string service)
        {
            // Timeout
            var timeoutTooltip =
                $"The maximum time in seconds to wait for a response from {service}. If {service} doesn't respond within the timeout, the script generation fails.\nCurrent default timeout (set in the project settings): " +
                (Settings.instance.useTimeout
                    ? $"{Settings.instance.timeout} seconds."
                    : "unlimited.");
            // The toggle is on exactly when the timeout is above 0.
            var useTimeout = EditorGUILayout.ToggleLeft(new GUIContent("Timeout", timeoutTooltip), timeout > 0);

            // Turning the timeout on starts it at the project default.
            if (useTimeout && timeout == 0)
                timeout = Settings.instance.timeout;

            EditorGUI.indentLevel++;
            // The slider allows 1 to 180 seconds, and turning it off stores 0.
            timeout = useTimeout ? EditorGUILayout.IntSlider("Seconds", timeout, 1, 180) : 0;
            EditorGUI.indentLevel--;

            // Save to history
            const string saveToHistoryTooltip =
                "Enable this option to save the generated script to the history. History can be accessed with the button below or in the project settings.";
            var saveToHistoryContent = new GUIContent("Save to history", saveToHistoryTooltip);
            saveToHistory = EditorGUILayout.ToggleLeft(saveToHistoryContent, saveToHistory);
            // Saved on each pass, so the next prompt window starts with the same choice.
            EditorPrefsService.SetSaveToHistory(saveToHistory);

            // Closes the vertical box that the caller began, so it must be called inside an open
            // vertical group.
            EditorGUILayout.EndVertical();
            EditorGUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();

            // Opens the prompt-writing guide in the browser.
            if (GUILayout.Button("How to write prompts", EditorStyles.miniButton))
                Application.OpenURL("https://docs.example/how-to-write-prompts/");
            if (GUILayout.Button("Settings", EditorStyles.miniButton))
                SettingsService.OpenProjectSettings("Project/AI Toolbox");
            if (GUILayout.Button("History", EditorStyles.miniButton))
                PromptHistoryWindow.ShowWindow();

            EditorGUILayout.EndHorizontal();
        }
    }
}
