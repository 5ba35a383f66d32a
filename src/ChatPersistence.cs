/*
 * Keeps chat conversations as one JSON string in EditorPrefs under a fixed key. Reading
 * deserializes the list and trims the last conversation; saving reads the current list, updates it
 * by conversation id, drops empty conversations and writes the whole list back.
 */
using System;
using System.Linq;
using UnityEditor;
using UnityEngine;

namespace AiToolbox.Editor {
  internal static class ChatPersistence {
    private const string ChatHistoryKey = "AiToolbox.ChatHistory";

    public static ConversationList GetConversations() {
      ConversationList conversationList =
        JsonUtility.FromJson<ConversationList>(EditorPrefs.GetString(ChatHistoryKey, "{ \"conversations\": [] }"));
      conversationList.conversations ??= Array.Empty<Conversation>();
      if (conversationList.conversations.Length > 0) {
        Conversation lastConvo = conversationList.conversations.Last();
        // Only the final conversation is trimmed: a log ending [user, assistant, user] comes back
        // as [user, assistant].
        if (lastConvo.log.Length != 0 && lastConvo.log.Last().author == "user") {
          ArrayUtility.RemoveAt(ref lastConvo.log, lastConvo.log.Length - 1);
          conversationList.conversations[^1] = lastConvo;
        }
      }

      return conversationList;
    }

    public static void SetConversation(Conversation conversation) {
      ConversationList chatList = GetConversations();
      int i = Array.FindIndex(chatList.conversations, c => c.id == conversation.id);
      if (i >= 0) {
        if (conversation.log.Length == 0) {
          ArrayUtility.RemoveAt(ref chatList.conversations, i);
        } else {
          chatList.conversations[i] = conversation;
        }
      } else {
        if (conversation.log.Length == 0) return;
        ArrayUtility.Add(ref chatList.conversations, conversation);
      }

      // Also drops any other stored conversation whose log is empty.
      foreach (Conversation conversationToPurge in chatList.conversations.Where(c => c.log.Length == 0).ToArray()) {
        ArrayUtility.Remove(ref chatList.conversations, conversationToPurge);
      }

      string chatListJson = JsonUtility.ToJson(chatList, true);
      EditorPrefs.SetString(ChatHistoryKey, chatListJson);
    }
  }
}
