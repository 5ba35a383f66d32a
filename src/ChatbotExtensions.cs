/*
 * Returns a Chatbot value's InspectorName display name when its enum field has one, otherwise the
 * plain enum member name.
 */
using System;
using UnityEngine;

namespace AiToolbox.Editor
{
  internal static class ChatbotExtensions
  {
    internal static string Name(this Chatbot chatbot)
    {
      var type = chatbot.GetType();
      var name = Enum.GetName(type, chatbot);
      return ((InspectorNameAttribute)Attribute.GetCustomAttribute(type.GetField(name),
        typeof(InspectorNameAttribute)))?.displayName ?? name;
    }
  }
}
