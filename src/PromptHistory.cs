/*
 * Keeps a newest-first history of up to 100 past prompts as JSON in EditorPrefs under one key.
 * Every change reads the whole history, changes the array, and writes it back through SetHistory,
 * which cuts it to the limit. Clear deletes the key, so the next read starts empty.
 */
using System;
using System.Linq;
using UnityEditor;
using UnityEngine;

namespace AiToolbox.Editor
{
    internal static class PromptHistory
    {
        private static readonly int MaxHistorySize = 100;

        /// <summary>
        /// Does nothing when the prompt text matches the newest entry, so sending the same request
        /// again adds no duplicate. Otherwise it records the type, the temperature, the guiding
        /// prompts enabled right now, and the names and paths of any targets.
        /// </summary>
        public static void AddChatGpt(string corePrompt, AssetType type, float temperature, GameObject targetGameObject, DefaultAsset targetFolder, AssetImporter editedFile = null)
        {
            var history = GetHistory();
            if (history.prompts.Length > 0 && history.prompts[0].text == corePrompt)
            {
                return;
            }
            
            // A null target leaves its fields null. The script GUID is looked up from the edited
            // asset's path.
            var newPrompt = new Prompt
            {
                text = corePrompt,
                type = type,
                temperature = temperature,
                guidingPrompts = Settings.instance.GetEnabledGuidingPrompts(type).ToArray(),
                date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                gameObjectId = targetGameObject != null ? targetGameObject.GetInstanceID().ToString() : null,
                gameObjectName = targetGameObject != null ? targetGameObject.name : null,
                sceneName = targetGameObject != null ? targetGameObject.scene.name : null,
                editedScriptName = editedFile != null ? editedFile.name : null,
                editedScriptPath = editedFile != null ? AssetDatabase.GetAssetPath(editedFile) : null,
                editedScriptGuid = editedFile != null ? AssetDatabase.AssetPathToGUID(AssetDatabase.GetAssetPath(editedFile)) : null,
                targetFolder = targetFolder != null ? AssetDatabase.GetAssetPath(targetFolder) : null,
            };

            // Prepending keeps index 0 as the newest entry, which the duplicate check and
            // SetHistory's Take depend on. When a new prompt is added to 100 stored entries, the
            // oldest one is dropped.
            history.prompts = history.prompts.Prepend(newPrompt).ToArray();
            
            SetHistory(history);
        }
        
        public static Prompt[] Get()
        {
            return GetHistory().prompts;
        }

        private static History GetHistory()
        {
            var content = EditorPrefs.GetString("ChatGptScriptGeneratorHistory", "");
            // A missing key gives an empty string and a new History. The null check covers JSON
            // that has no prompts array.
            var history = string.IsNullOrEmpty(content) ? new History() : JsonUtility.FromJson<History>(content);
            history.prompts ??= Array.Empty<Prompt>();
            return history;
        }

        private static void SetHistory(History history)
        {
            if (history.prompts.Length > MaxHistorySize)
            {
                history.prompts = history.prompts.Take(MaxHistorySize).ToArray();
            }
            
            var content = JsonUtility.ToJson(history);
            EditorPrefs.SetString("ChatGptScriptGeneratorHistory", content);
        }

        public static void Clear()
        {
            EditorPrefs.DeleteKey("ChatGptScriptGeneratorHistory");
        }
        
        public static void Delete(int index)
        {
            var history = GetHistory();
            
            // An index outside the history is ignored instead of throwing.
            if (index < 0 || index >= history.prompts.Length)
            {
                return;
            }
            
            var promptsList = history.prompts.ToList();
            promptsList.RemoveAt(index);
            history.prompts = promptsList.ToArray();

            SetHistory(history);
        }
    }
}
