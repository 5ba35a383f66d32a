/*
 * Holds one serializable chat session: the chatbot, role and temperature, the message log, and
 * per-provider settings for ChatGPT, Azure and Gemini.
 */
using System;
using UnityEngine.Serialization;

namespace AiToolbox.Editor
{
  [Serializable]
  internal struct Conversation
  {
    public Guid id;

    // Model
    [FormerlySerializedAs("ai")] public Chatbot chatbot;
    public AiRole role;
    public float temperature;
    // Log
    public CoreMessage[] log;

    // ChatGPT
    public ConversationChatGpt chatGpt;
    public ConversationAzure azure;

    // Bard
    [FormerlySerializedAs("bard")] public ConversationGemini gemini;

    /// <summary>
    /// Each new conversation gets a fresh Guid and an empty log, and ChatGPT and Azure both start
    /// with the same chatGptModel.
    /// </summary>
    internal Conversation(Chatbot chatbot, AiRole role, float temperature, Settings.ChatGptModel chatGptModel,
      GeminiModel geminiModel)
    {
      this.chatbot = chatbot;
      this.role = role;
      this.temperature = temperature;

      id = Guid.NewGuid();
      log = Array.Empty<CoreMessage>();

      chatGpt = new ConversationChatGpt {chatGptModel = chatGptModel};
      azure = new ConversationAzure {chatGptModel = chatGptModel};
      gemini = new ConversationGemini {geminiModel = geminiModel};
    }

    /// <summary>
    /// Gives the author name used for AI messages: Gemini uses "model" and the other two
    /// "assistant"; any other Chatbot value throws.
    /// </summary>
    internal string GetAiAuthor() => chatbot switch
    {
      Chatbot.ChatGpt => "assistant",
      Chatbot.Azure => "assistant",
      Chatbot.Gemini => "model",
      _ => throw new ArgumentOutOfRangeException()
    };
  }
}
