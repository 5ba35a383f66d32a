/*
 * Draws the prompt history, which is read again from PromptHistory on every GUI pass, as one box
 * per entry. Each box shows a header line, the prompt text and any stored details, with a Delete
 * button that removes that entry by its index. Clear History opens a confirmation dialog, and the
 * dialog's Clear button carries PromptHistory.Clear as its callback.
 */
using UnityEditor;
using UnityEngine;

namespace AiToolbox.Editor
{
    /// <summary>
    /// Lists the saved prompts, newest first, with deleting one or all of them.
    /// </summary>
    internal sealed class PromptHistoryWindow : EditorWindow
    {
        private Vector2 _scrollPosition;

        public static void ShowWindow()
        {
            var window = GetWindow<PromptHistoryWindow>(false, "Prompt History");
            window.Show();
        }

        private void OnGUI()
        {
            // Read on every pass, so deletions and new prompts appear without reopening the
            // window.
            var prompts = PromptHistory.Get();

            if (prompts.Length == 0)
            {
                EditorGUILayout.LabelField("There is no history yet.");
            }
            else
            {
                _scrollPosition = EditorGUILayout.BeginScrollView(_scrollPosition);
                // The loop index is the same index that PromptHistory.Delete takes.
                for (var i = 0; i < prompts.Length; i++)
                {
                    var prompt = prompts[i];
                    EditorGUILayout.BeginVertical(EditorStyles.helpBox);

                    // Textures are saved without a temperature (NaN).
                    var header = $"{prompt.date} · {prompt.type}";
                    // "0.##" drops trailing zeros, so 0.7 shows as "0.7" and 0.125 shows as
                    // "0.13".
                    if (!float.IsNaN(prompt.temperature))
                        header += $" · Temperature {prompt.temperature:0.##}";
                    EditorGUILayout.LabelField(header, EditorStyles.boldLabel);
                    EditorGUILayout.LabelField(prompt.text, EditorStyles.wordWrappedLabel);

                    // Skips both a null array and an empty one.
                    if (prompt.guidingPrompts is { Length: > 0 })
                        EditorGUILayout.LabelField("Guiding prompts: " + string.Join(", ", prompt.guidingPrompts), EditorStyles.wordWrappedLabel);
                    if (!string.IsNullOrEmpty(prompt.gameObjectName))
                        EditorGUILayout.LabelField($"GameObject: {prompt.gameObjectName} ({prompt.sceneName})");
                    if (!string.IsNullOrEmpty(prompt.editedScriptPath))
                        EditorGUILayout.LabelField($"Edited script: {prompt.editedScriptPath}");
                    if (!string.IsNullOrEmpty(prompt.targetFolder))
                        EditorGUILayout.LabelField($"Target folder: {prompt.targetFolder}");

                    // The click is kept until after EndVertical, so the box's layout group is
                    // closed before the loop breaks.
                    var delete = GUILayout.Button("Delete", EditorStyles.miniButton);
                    EditorGUILayout.EndVertical();

                    // The list has changed, so this pass stops drawing it.
                    if (delete)
                    {
                        PromptHistory.Delete(i);
                        break;
                    }
                }

                EditorGUILayout.EndScrollView();
            }

            // Clearing an empty history is disabled.
            GUI.enabled = prompts.Length > 0;
            if (GUILayout.Button("Clear History"))
            {
                // Nothing is deleted here; PromptHistory.Clear runs only from the dialog's Clear
                // button, and Cancel has no action.
                DialogWindow.Show(DialogWindow.Severity.Warning, "Clear History",
                    "Are you sure you want to clear the prompt history?\nThis action cannot be undone.",
                    new DialogWindow.Button[]
                    {
                        new("Cancel", "Keep the history."),
                        new("Clear", "Delete all prompts from the history.", PromptHistory.Clear)
                    });
            }

            GUI.enabled = true;
        }
    }
}
