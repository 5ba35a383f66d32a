/*
 * Holds the editor's AI settings as one instance saved under the project's UserSettings folder.
 * These cover provider keys and endpoints, model choices, request options, and the guiding prompt
 * lists for each asset type. The constructor fills the prompt lists with the defaults from
 * GuidingPrompts.Reset, and OnDisable saves the instance. Static helpers read the instance to
 * classify the endpoint, check for keys, and build model names from the chosen model and version
 * enums. GetEnabledGuidingPrompts filters each prompt list by its matching disabled flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEditor;
using UnityEngine;
using UnityEngine.Serialization;

namespace AiToolbox.Editor
{
    /// <summary>
    /// ProjectFolder makes the path relative to the project root, so these settings are stored per
    /// project and outside Assets.
    /// </summary>
    [FilePath("UserSettings/AiToolbox.asset", FilePathAttribute.Location.ProjectFolder)]
    public sealed class Settings : ScriptableSingleton<Settings>
    {
        /// <summary>
        /// FormerlySerializedAs, here and below, lets values saved under the older field names load
        /// into the renamed fields.
        /// </summary>
        [FormerlySerializedAs("apiKey")] public string openAiApiKey;
        public string openAiProxyApiKey;
        [FormerlySerializedAs("model")] public ChatGptModel chatGptModel;
        public bool useModelVariant16KTokens;

        /// <summary>
        /// Unity stores enum values as their numbers, so adding a member in the middle would shift
        /// the choices already stored. InspectorName sets the text shown in popups.
        /// </summary>
        public enum ChatGptModel
        {
            [InspectorName("GPT-3.5 Turbo (Default)")]Gpt35Turbo,
            [InspectorName("GPT-4")]Gpt4,
            [InspectorName("GPT-4 Turbo")]Gpt4Turbo,
            [InspectorName("GPT-4o")]Gpt4o
        }
        
        public enum ChatGptModelVersion
        {
            [InspectorName("Latest stable")]Latest,
            [InspectorName("Preview")]Preview,
        }
        
        public ChatGptModelVersion chatGpt35ModelVersion;
        
        /// <summary>
        /// Members have explicit numbers, and those numbers are what gets stored, so
        /// GetVersionSuffix accepts only a stored value of 0, 2 or 3.
        /// </summary>
        public enum ChatGpt4ModelVersion
        {
            [InspectorName("Latest stable")]Latest = 0,
            [InspectorName("'0613'")]V0613 = 2,
            [InspectorName("'1106-preview'")]V1106 = 3,
        }
        
        public ChatGpt4ModelVersion chatGpt4ModelVersion;
        
        public ChatGptModelVersion chatGpt4TurboModelVersion;
        
        public string azureApiKey;
        public string azureRegion;
        public string azureEndpoint;
        public string azureDeploymentName;
        public string geminiApiKey;
        [FormerlySerializedAs("gcloudModel")] public GeminiModel geminiModel;
        public float temperature;
        [FormerlySerializedAs("guidingPrompts")] public List<string> guidingPromptsComponents;
        [FormerlySerializedAs("guidingPromptsDisabled")] public List<bool> guidingPromptsComponentsDisabled;
        public List<string> guidingPromptsUiDocuments;
        public List<bool> guidingPromptsUiDocumentsDisabled;
        public List<string> guidingPromptsShaders;
        public List<bool> guidingPromptsShadersDisabled;
        public List<string> guidingPromptsTextures;
        public List<bool> guidingPromptsTexturesDisabled;
        [FormerlySerializedAs("baseUrl")] public string openAiEndpoint = "https://api.openai.com";

        public bool useTimeout = true;
        public int timeout = 90;
        public string path = "Assets/Generated/";
        public bool showInspectorButton = true;
        public bool showWarningWhenOverwriting = true;
        public bool showWarningWhenDeleting = true;
        public bool autoAcceptNewScripts;
        public bool autoAcceptEdits;

        /// <summary>
        /// Uses Contains rather than equality, so an endpoint with more text after the base address
        /// still matches. An endpoint that matches neither known server counts as custom.
        /// </summary>
        public static bool IsOpenAiServer => instance.openAiEndpoint.Contains("https://api.openai.com");
        public static bool IsPawanKrdServer => instance.openAiEndpoint.Contains("https://api.pawan.krd");

        public static bool IsCustomServer => !IsOpenAiServer && !IsPawanKrdServer;
        /// <summary>
        /// Each of these two key checks also requires its matching server, so a stored key alone is
        /// not enough when the endpoint points somewhere else.
        /// </summary>
        public static bool OpenAiKeyOk => IsOpenAiServer && !string.IsNullOrEmpty(instance.openAiApiKey);
        public static bool PawanKeyOk => IsPawanKrdServer && !string.IsNullOrEmpty(instance.openAiProxyApiKey);
        public static bool GeminiKeyOk => !string.IsNullOrEmpty(instance.geminiApiKey);
        public static bool AzureKeyOk => !string.IsNullOrEmpty(instance.azureApiKey);

        public Settings()
        {
            GuidingPrompts.Reset(out guidingPromptsComponents, out guidingPromptsComponentsDisabled, out guidingPromptsUiDocuments, out guidingPromptsUiDocumentsDisabled, out guidingPromptsShaders, out guidingPromptsShadersDisabled, out guidingPromptsTextures, out guidingPromptsTexturesDisabled);
        }

        /// <summary>
        /// Save(true) writes the instance to its FilePath location as text.
        /// </summary>
        public void Save()
        {
            Save(true);
        }

        /// <summary>
        /// Saving here keeps any edits when the instance is unloaded, for example on a domain
        /// reload.
        /// </summary>
        private void OnDisable()
        {
            Save();
        }
        
        public static string GetSimpleModelName(ChatGptModel chatGptModel)
        {
            return chatGptModel switch
            {
                ChatGptModel.Gpt35Turbo => "GPT-3.5 Turbo",
                ChatGptModel.Gpt4 => "GPT-4",
                ChatGptModel.Gpt4Turbo => "GPT-4 Turbo",
                ChatGptModel.Gpt4o => "GPT-4o",
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        /// <summary>
        /// Adds GetVersionSuffix to the base name. GPT-3.5 Turbo with Latest and the 16K option on
        /// gives gpt-3.5-turbo-16k, and with the option off gives gpt-3.5-turbo. GPT-4 Turbo with
        /// Preview gives gpt-4-turbo-preview.
        /// </summary>
        public static string GetFullModelName(ChatGptModel chatGptModel)
        {
            return chatGptModel switch
            {
                ChatGptModel.Gpt35Turbo => "gpt-3.5-turbo" + GetVersionSuffix(chatGptModel),
                ChatGptModel.Gpt4 => "gpt-4" + GetVersionSuffix(chatGptModel),
                ChatGptModel.Gpt4Turbo => "gpt-4-turbo" + GetVersionSuffix(chatGptModel),
                ChatGptModel.Gpt4o => "gpt-4o" + GetVersionSuffix(chatGptModel),
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        private static string GetVersionSuffix(ChatGptModel model)
        {
            switch (model)
            {
                case ChatGptModel.Gpt35Turbo:
                    // Only GPT-3.5 uses the context suffix, which comes before any version suffix.
                    return instance.chatGpt35ModelVersion switch
                    {
                        ChatGptModelVersion.Latest => GetContextSuffix() ?? string.Empty,
                        ChatGptModelVersion.Preview => GetContextSuffix() + "-0613",
                        _ => throw new ArgumentOutOfRangeException()
                    };
                case ChatGptModel.Gpt4:
                    return instance.chatGpt4ModelVersion switch
                    {
                        ChatGpt4ModelVersion.Latest => "",
                        ChatGpt4ModelVersion.V0613 => "-0613",
                        ChatGpt4ModelVersion.V1106 => "-1106-preview",
                        _ => throw new ArgumentOutOfRangeException()
                    };
                case ChatGptModel.Gpt4Turbo:
                    return instance.chatGpt4TurboModelVersion switch
                    {
                        ChatGptModelVersion.Latest => "",
                        ChatGptModelVersion.Preview => "-preview",
                        _ => throw new ArgumentOutOfRangeException()
                    };
                // GPT-4o ignores every version setting.
                case ChatGptModel.Gpt4o:
                    return "";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private static string GetContextSuffix()
        {
            if (!instance.useModelVariant16KTokens)
            {
                return "";
            }
            
            return "-16k";
        }

        /// <summary>
        /// Keeps each prompt whose flag at the same index is false, reading the flags from
        /// instance. The flag list must reach every prompt index or the lookup throws;
        /// GuidingPrompts adds missing flags when it draws the rows. An unknown type gives null.
        /// </summary>
        internal List<string> GetEnabledGuidingPrompts(AssetType type)
        {
            return type switch
            {
                AssetType.Components => guidingPromptsComponents.Where((_, i) => !instance.guidingPromptsComponentsDisabled[i]).ToList(),
                AssetType.UiDocument => guidingPromptsUiDocuments.Where((_, i) => !instance.guidingPromptsUiDocumentsDisabled[i]).ToList(),
                AssetType.Shaders => guidingPromptsShaders.Where((_, i) => !instance.guidingPromptsShadersDisabled[i]).ToList(),
                AssetType.Textures => guidingPromptsTextures.Where((_, i) => !instance.guidingPromptsTexturesDisabled[i]).ToList(),
                _ => null
            };
        }
    }
}
