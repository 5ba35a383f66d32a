/*
 * Reads and writes the editor's persistent per-user preferences for the script generator and image
 * tools through EditorPrefs, one fixed key per setting. Each getter supplies the default that is
 * used when its key has never been written. Each setter overwrites its key at once, so values
 * survive editor restarts.
 */
using UnityEditor;
using UnityEngine;

namespace AiToolbox.Editor {
    internal static class EditorPrefsService {
        
    public static void SetClassName(string className)
    {
        EditorPrefs.SetString("ChatGptScriptGeneratorClassName", className);
    }

    public static string GetClassName()
    {
        return EditorPrefs.GetString("ChatGptScriptGeneratorClassName", "");
    }

    /// <summary>
    /// The key depends on the target: a game object gets its own key from its instance ID, for
    /// example ID 14562 gives "ChatGptScriptGeneratorPrompt-14562". Otherwise any file shares the
    /// single "-Edit" key, and no target at all uses "-Generic".
    /// </summary>
    public static void SetPrompt(string prompt, GameObject targetGameObject, AssetImporter targetFile) {
        EditorPrefs.SetString(targetGameObject != null 
            ? $"ChatGptScriptGeneratorPrompt-{targetGameObject.GetInstanceID()}"
            : targetFile != null
                ? "ChatGptScriptGeneratorPrompt-Edit"
                : "ChatGptScriptGeneratorPrompt-Generic", prompt);
    }

    /// <summary>
    /// The key selection must stay identical to SetPrompt, or saved prompts are looked up under a
    /// different key and come back empty.
    /// </summary>
    public static string GetPrompt(GameObject targetGameObject, AssetImporter targetFile) {
        return EditorPrefs.GetString(targetGameObject != null 
            ? $"ChatGptScriptGeneratorPrompt-{targetGameObject.GetInstanceID()}"
            : targetFile != null
                ? "ChatGptScriptGeneratorPrompt-Edit"
                : "ChatGptScriptGeneratorPrompt-Generic", "");
    }

    /// <summary>
    /// Defaults to true, so saving to history is on until the user turns it off.
    /// </summary>
    public static bool GetSaveToHistory() {
        return EditorPrefs.GetBool("ChatGptScriptGeneratorSaveToHistory", true);
    }

    public static void SetSaveToHistory(bool value) {
        EditorPrefs.SetBool("ChatGptScriptGeneratorSaveToHistory", value);
    }
    
    public static string GetPromptDalle() {
        return EditorPrefs.GetString("ChatGptScriptGeneratorPromptDalle", "");
    }

    public static void SetPromptDalle(string prompt) {
        EditorPrefs.SetString("ChatGptScriptGeneratorPromptDalle", prompt);
    }

    /// <summary>
    /// The index is stored separately from the X and Y values below; nothing here keeps the two in
    /// step.
    /// </summary>
    public static int GetImageResolutionIndex() {
        return EditorPrefs.GetInt("ChatGptScriptGeneratorResolutionIndex", 0);
    }

    public static void SetImageResolutionIndex(int index) {
        EditorPrefs.SetInt("ChatGptScriptGeneratorResolutionIndex", index);
    }

    /// <summary>
    /// Width and height live in two keys, each defaulting to 256, so an unset resolution reads as
    /// 256x256.
    /// </summary>
    public static Vector2Int GetImageResolution() {
        var x = EditorPrefs.GetInt("ChatGptScriptGeneratorResolutionX", 256);
        var y = EditorPrefs.GetInt("ChatGptScriptGeneratorResolutionY", 256);
        return new Vector2Int(x, y);
    }

    public static void SetImageResolution(Vector2Int resolution) {
        EditorPrefs.SetInt("ChatGptScriptGeneratorResolutionX", resolution.x);
        EditorPrefs.SetInt("ChatGptScriptGeneratorResolutionY", resolution.y);
    }

    public static bool GetTileable() {
        return EditorPrefs.GetBool("ChatGptScriptGeneratorTileable", false);
    }

    public static void SetTileable(bool value) {
        EditorPrefs.SetBool("ChatGptScriptGeneratorTileable", value);
    }

    /// <summary>
    /// Defaults to 0.05 when no seam size has been saved.
    /// </summary>
    public static float GetSeamSize() {
        return EditorPrefs.GetFloat("ChatGptScriptGeneratorSeamSize", 0.05f);
    }

    public static void SetSeamSize(float value) {
        EditorPrefs.SetFloat("ChatGptScriptGeneratorSeamSize", value);
    }

    public static string GetFollowUpPrompt() {
        return EditorPrefs.GetString("ChatGptScriptGeneratorFollowUpPrompt", "");
    }

    public static void SetFollowUpPrompt(string prompt) {
        EditorPrefs.SetString("ChatGptScriptGeneratorFollowUpPrompt", prompt);
    }

    /// <summary>
    /// The stored int is cast back without checking, so a value outside the enum's members comes
    /// back as an unnamed Chatbot value; the default 0 maps to whichever member has value 0.
    /// </summary>
    public static Chatbot GetChatbot() {
        return (Chatbot)EditorPrefs.GetInt("ChatGptScriptGeneratorChatbot", 0);
    }

    public static void SetChatbot(Chatbot chatbot) {
        EditorPrefs.SetInt("ChatGptScriptGeneratorChatbot", (int)chatbot);
    }

    public static int GetSettingsChatbotTab() {
        return EditorPrefs.GetInt("ChatGptScriptGeneratorSettingsChatbotTab", 0);
    }

    public static void SetSettingsChatbotTab(int tab) {
        EditorPrefs.SetInt("ChatGptScriptGeneratorSettingsChatbotTab", tab);
    }

    }
}
