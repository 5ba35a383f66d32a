/*
 * Serializable data shapes for chat conversations: the chosen chatbot backend, per-backend model
 * selection, and stored messages. ConversationList groups conversations, and CoreMessage holds one
 * message's author, content and display text.
 */
using System;
using DiffMatchPatch;
using UnityEditor;
using UnityEngine;
using UnityEngine.Serialization;
using ChatGptModel = AiToolbox.Editor.Settings.ChatGptModel;

namespace AiToolbox.Editor
{
    [Serializable]
    enum Chatbot
    {
        /// <summary>
        /// InspectorName sets the label Unity shows for each value in inspector popups.
        /// </summary>
        [InspectorName("OpenAI ChatGPT")]
        ChatGpt,
        [InspectorName("Azure ChatGPT")]
        Azure,
        [InspectorName("Google Gemini")]
        Gemini
    }

    [Serializable]
    struct ConversationAzure
    {
        public ChatGptModel chatGptModel;
    }

    [Serializable]
    struct ConversationChatGpt
    {
        /// <summary>
        /// FormerlySerializedAs lets data saved under the name model load into chatGptModel.
        /// </summary>
        [FormerlySerializedAs("model")] public ChatGptModel chatGptModel;
    }

    [Serializable]
    struct ConversationGemini
    {
        [FormerlySerializedAs("gcloudModel")] public GeminiModel geminiModel;
    }

    [Serializable]
    struct ConversationList
    {
        public Conversation[] conversations;
    }

    [Serializable]
    public struct CoreMessage
    {
        [FormerlySerializedAs("role")] public string author;
        public string content;
        public string display;
    }

    public enum GeminiModel
    {
        [InspectorName("Gemini 1.0 Pro")] Gemini10Pro,
        [InspectorName("Gemini 1.5 Pro")] Gemini15Pro,
        [InspectorName("Gemini 1.5 Flash")] Gemini15Flash
    }
}
