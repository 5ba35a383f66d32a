/*
 * Serializable record of past prompts. Each Prompt keeps its text, target AssetType, temperature,
 * guiding prompts, the scene object and script it came from, a target folder and a date string.
 */
using System;

namespace AiToolbox.Editor
{
    [Serializable]
    struct History
    {
        public Prompt[] prompts;
    }

    [Serializable]
    struct Prompt
    {
        public string text;
        public AssetType type;
        public float temperature;
        public string[] guidingPrompts;
        
        // Inspection info.
        public string gameObjectId;
        public string gameObjectName;
        public string sceneName;
        public string editedScriptName;
        public string editedScriptPath;
        public string editedScriptGuid;
        
        public string targetFolder;
        
        // Time info.
        public string date;
    }
}
