/*
 * Runs a chat inside an editor window over a list of conversations that ChatPersistence loads and
 * saves. The window keeps the array in memory and writes each changed entry back by index before
 * saving it. Send adds the user's message and then starts a streaming request on the chosen
 * service. The streamed text goes into _reply and is redrawn as it arrives. OnReply adds the
 * finished answer to its conversation, found by id, while OnFailure or Cancel only clear
 * _isSending. While _isSending is true, OnGUI locks the conversation and settings controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEditor;
using UnityEngine;

namespace AiToolbox.Editor
{
    /// <summary>
    /// Chats with the chosen chatbot; conversations are kept through ChatPersistence.
    /// </summary>
    internal sealed class ChatWindow : EditorWindow
    {
        /// <summary>
        /// Group 1 is the text between the line that opens a fence, which may carry a language tag,
        /// and the closing fence. Singleline lets the dot match newlines, and the lazy .*? ends
        /// each match at the nearest closing fence, so two blocks are replaced separately. For
        /// example, "```csharp\nint x;\n```" gives "int x;\n".
        /// </summary>
        private static readonly Regex CodeBlockRegex = new Regex("```[^\n]*\n(.*?)```", RegexOptions.Singleline);

        /// <summary>
        /// Each entry is a struct, so an edit only counts once it is assigned back into this array.
        /// </summary>
        private Conversation[] _conversations;
        /// <summary>
        /// Load and NewChat point this at the last entry, so OnGUI indexes it without a range
        /// check. It is -1 only inside Load when nothing is stored, which makes NewChat use the
        /// default settings.
        /// </summary>
        private int _selected = -1;
        private string _message = "";
        /// <summary>
        /// Set by a successful Send and cleared by OnReply, OnFailure, Cancel or a start-up
        /// exception.
        /// </summary>
        private bool _isSending;
        /// <summary>
        /// ChatGpt appends its deltas here, while Azure and Gemini replace it with the whole text
        /// so far.
        /// </summary>
        private string _reply = "";
        /// <summary>
        /// The cancel action returned by the service that started the request.
        /// </summary>
        private Action _cancelCallback;
        private Vector2 _scrollPosition;

        public static void ShowWindow()
        {
            // false asks for a normal dockable window rather than a utility window, and an
            // existing instance is reused.
            var window = GetWindow<ChatWindow>(false, "Chat");
            window.Show();
        }

        private void OnEnable()
        {
            // Loading here rather than in ShowWindow also refills the list after a script reload,
            // and reopening the window from the menu keeps the current state.
            Load();
        }

        private void OnDestroy()
        {
            // The services share one running request, so only a request of this window is cancelled.
            if (_isSending)
                _cancelCallback?.Invoke();
        }

        /// <summary>
        /// Reselects the newest stored conversation, which is the last one. If none are stored, it
        /// adds a fresh chat instead.
        /// </summary>
        private void Load()
        {
            _conversations = ChatPersistence.GetConversations().conversations;
            _selected = _conversations.Length - 1;
            if (_selected < 0)
                NewChat();
        }

        /// <summary>
        /// Adds an empty conversation, which is saved only once it has a message.
        /// </summary>
        private void NewChat()
        {
            // Copies the chatbot, role and temperature of the conversation shown now, while the
            // models always come from the project settings. With nothing selected, the chatbot
            // comes from EditorPrefs and the role is Unity developer.
            var conversation = _selected >= 0
                ? new Conversation(_conversations[_selected].chatbot, _conversations[_selected].role,
                    _conversations[_selected].temperature, Settings.instance.chatGptModel, Settings.instance.geminiModel)
                : new Conversation(EditorPrefsService.GetChatbot(), AiRole.UnityDeveloper, Settings.instance.temperature,
                    Settings.instance.chatGptModel, Settings.instance.geminiModel);
            ArrayUtility.Add(ref _conversations, conversation);
            _selected = _conversations.Length - 1;
        }

        private void Delete()
        {
            // An empty log makes ChatPersistence remove the conversation.
            var conversation = _conversations[_selected];
            conversation.log = Array.Empty<CoreMessage>();
            ChatPersistence.SetConversation(conversation);
            // Reloading reselects the last conversation. If the deleted one was the only one, Load
            // creates a new empty chat.
            Load();
        }

        private static string GetTitle(Conversation conversation)
        {
            var text = conversation.log.FirstOrDefault(m => m.author == "user").content;
            if (string.IsNullOrEmpty(text))
                return "New Chat";

            // A popup treats '/' as a submenu separator, so it is shown as a look-alike.
            text = text.Trim().Replace('\n', ' ').Replace('/', '\u2215');
            // A 50-character message becomes its first 40 characters plus "…", and text of 40
            // characters or fewer is kept whole.
            return text.Length > 40 ? text.Substring(0, 40) + "…" : text;
        }

        private void OnGUI()
        {
            // The conversation and its settings are locked while a reply streams in.
            GUI.enabled = !_isSending;

            EditorGUILayout.BeginHorizontal();
            // Titles are rebuilt on every GUI pass, so a first message shows up as a title right
            // after it is sent.
            _selected = EditorGUILayout.Popup("Conversation", _selected, _conversations.Select(GetTitle).ToArray());
            if (GUILayout.Button("New Chat", EditorStyles.miniButtonLeft, GUILayout.ExpandWidth(false)))
                NewChat();
            if (GUILayout.Button("Delete", EditorStyles.miniButtonRight, GUILayout.ExpandWidth(false)))
                Delete();
            EditorGUILayout.EndHorizontal();

            // Conversation is a struct: changes are written back to the array.
            var conversation = _conversations[_selected];

            // One change check covers the chatbot, model, role and temperature controls, so any
            // edit among them saves the conversation once.
            EditorGUI.BeginChangeCheck();
            // The popup index is cast straight to the enum, so this names array must stay in the
            // enum's order.
            conversation.chatbot = (Chatbot)EditorGUILayout.Popup("Chatbot", (int)conversation.chatbot,
                new[] { Chatbot.ChatGpt.Name(), Chatbot.Azure.Name(), Chatbot.Gemini.Name() });

            var chatGptModels = new[]
            {
                Settings.GetSimpleModelName(Settings.ChatGptModel.Gpt35Turbo),
                Settings.GetSimpleModelName(Settings.ChatGptModel.Gpt4),
                Settings.GetSimpleModelName(Settings.ChatGptModel.Gpt4Turbo),
                Settings.GetSimpleModelName(Settings.ChatGptModel.Gpt4o)
            };
            // Each chatbot has its own model field, so switching chatbots keeps the model chosen
            // for the others.
            switch (conversation.chatbot)
            {
                case Chatbot.ChatGpt:
                    conversation.chatGpt.chatGptModel = (Settings.ChatGptModel)EditorGUILayout.Popup("Model",
                        (int)conversation.chatGpt.chatGptModel, chatGptModels);
                    break;
                case Chatbot.Azure:
                    conversation.azure.chatGptModel = (Settings.ChatGptModel)EditorGUILayout.Popup("Model",
                        (int)conversation.azure.chatGptModel, chatGptModels);
                    break;
                case Chatbot.Gemini:
                    conversation.gemini.geminiModel = (GeminiModel)EditorGUILayout.Popup("Model",
                        (int)conversation.gemini.geminiModel,
                        new[] { GeminiModel.Gemini10Pro.Name(), GeminiModel.Gemini15Pro.Name(), GeminiModel.Gemini15Flash.Name() });
                    break;
            }

            conversation.role = (AiRole)EditorGUILayout.Popup("Role", (int)conversation.role, new[] { "None", "Unity developer" });
            conversation.temperature = EditorGUILayout.Slider("Temperature", conversation.temperature, 0f, 1f);
            if (EditorGUI.EndChangeCheck())
            {
                _conversations[_selected] = conversation;
                ChatPersistence.SetConversation(conversation);
            }

            // This is checked after the settings, so a chatbot changed in this pass is validated
            // at once.
            var apiKeyOk = PromptWindow.IsApiKeyOk(conversation.chatbot);
            if (!apiKeyOk)
            {
                EditorGUILayout.HelpBox($"{conversation.chatbot.Name()} API Key hasn't been set. Please check the project settings.", MessageType.Error);
                if (GUILayout.Button("Open Project Settings"))
                    SettingsService.OpenProjectSettings("Project/AI Toolbox");
            }

            // Re-enabled so the log can be scrolled and the next message typed while a reply
            // streams in.
            GUI.enabled = true;

            var messageStyle = new GUIStyle(EditorStyles.wordWrappedLabel) { richText = true };
            _scrollPosition = EditorGUILayout.BeginScrollView(_scrollPosition, GUILayout.ExpandHeight(true));
            // Replies carry a highlighted display text, while user messages have none and fall
            // back to their content.
            foreach (var m in conversation.log)
            {
                EditorGUILayout.LabelField(m.author == "user" ? "You" : conversation.chatbot.Name(), EditorStyles.boldLabel);
                EditorGUILayout.LabelField(string.IsNullOrEmpty(m.display) ? m.content : m.display, messageStyle);
            }

            if (_isSending)
            {
                EditorGUILayout.LabelField(conversation.chatbot.Name(), EditorStyles.boldLabel);
                // Shows "..." until the first chunk arrives.
                EditorGUILayout.LabelField(string.IsNullOrEmpty(_reply) ? "..." : _reply, messageStyle);
            }

            EditorGUILayout.EndScrollView();

            _message = EditorGUILayout.TextArea(_message, new GUIStyle(EditorStyles.textArea) { wordWrap = true },
                GUILayout.Height(60));

            if (_isSending)
            {
                if (GUILayout.Button("Cancel"))
                {
                    // The user message stays in the log, and the partial reply is not saved.
                    _cancelCallback?.Invoke();
                    _isSending = false;
                }
            }
            else
            {
                // Without a working key, neither the button nor the hotkey sends.
                GUI.enabled = apiKeyOk;
                // Ctrl or Cmd with Return triggers the same path as the Send button.
                var isHotKeyDown = apiKeyOk && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Return &&
                                   (Event.current.modifiers & (EventModifiers.Control | EventModifiers.Command)) != 0;
                if (GUILayout.Button(new GUIContent("Send", "Sends the message. [Ctrl+Enter / Cmd+Enter]")) || isHotKeyDown)
                    Send();

                GUI.enabled = true;
            }
        }

        private void Send()
        {
            // Only an empty message is ignored, so whitespace alone is still sent.
            if (string.IsNullOrEmpty(_message))
                return;

            var conversation = _conversations[_selected];
            // The user message is saved before the request, so it is kept whatever happens to the
            // request.
            ArrayUtility.Add(ref conversation.log, new CoreMessage { author = "user", content = _message });
            _conversations[_selected] = conversation;
            ChatPersistence.SetConversation(conversation);

            _message = "";
            // Drops the text area's own copy of the sent text.
            GUI.FocusControl(null);
            _isSending = true;
            _reply = "";
            // An infinite offset is clamped to the bottom of the scroll view, so the newest
            // message is shown.
            _scrollPosition = new Vector2(0, float.PositiveInfinity);

            // Captured so that the reply is added to the conversation that asked for it, looked up
            // by id rather than by the current selection.
            var id = conversation.id;
            // Only the Unity developer role adds a context; with None, the services get no system
            // text.
            var context = conversation.role == AiRole.UnityDeveloper ? "Unity developer" : null;
            // 0 stands for no timeout.
            var timeout = Settings.instance.useTimeout ? Settings.instance.timeout : 0;

            // Only errors thrown while starting the request land here; later failures arrive
            // through OnFailure.
            try
            {
                // Each service returns an action that cancels its request, and the window keeps it
                // in _cancelCallback.
                _cancelCallback = conversation.chatbot switch
                {
                    Chatbot.ChatGpt => ChatGptService.StreamQuery(GetOpenAiMessages(conversation, context),
                        conversation.temperature,
                        timeout,
                        conversation.chatGpt.chatGptModel,
                        delta =>
                        {
                            // ChatGpt passes only the new piece of text, so it is appended.
                            _reply += delta;
                            Repaint();
                        },
                        text => OnReply(id, text),
                        OnFailure),

                    // Azure and Gemini pass the whole text received so far.
                    Chatbot.Azure => AzureService.StreamQuery(GetOpenAiMessages(conversation, context),
                        conversation.temperature,
                        timeout,
                        text =>
                        {
                            // The whole text so far replaces the reply.
                            _reply = text;
                            Repaint();
                        },
                        text => OnReply(id, text),
                        OnFailure),

                    Chatbot.Gemini => Gemini.SendRequest(conversation.log.ToList(),
                        context,
                        conversation.temperature,
                        timeout,
                        conversation.gemini.geminiModel,
                        text =>
                        {
                            // Gemini gets the raw log and the context separately, instead of the
                            // mapped OpenAI-style messages.
                            _reply = text;
                            Repaint();
                        },
                        text => OnReply(id, text),
                        OnFailure),

                    _ => throw new ArgumentOutOfRangeException()
                };
            }
            catch (Exception e)
            {
                // Unlocks the window; the user message was already saved above.
                _isSending = false;
                Debug.Log($"<color=red><b>{conversation.chatbot.Name()}</b> Error:</color> {e.Message}");
            }
        }

        /// <summary>
        /// The log with the context as a system message. Replies written under another chatbot
        /// ("model") are sent with the role these services know.
        /// </summary>
        private static List<CoreMessage> GetOpenAiMessages(Conversation conversation, string context)
        {
            // Every author other than "user" becomes "assistant". A reply saved under Gemini as
            // "model" is therefore sent to ChatGpt or Azure as "assistant".
            var messages = conversation.log
                .Select(m => new CoreMessage { author = m.author == "user" ? "user" : "assistant", content = m.content })
                .ToList();
            // The system message must come first, so it is inserted at index 0.
            if (context != null)
                messages.Insert(0, new CoreMessage { author = "system", content = $"You are a {context}." });
            return messages;
        }

        private void OnReply(Guid id, string text)
        {
            // Looked up by the id captured in Send, so the reply goes to the right conversation
            // even if the array was reloaded in the meantime.
            var i = Array.FindIndex(_conversations, c => c.id == id);
            var conversation = _conversations[i];
            ArrayUtility.Add(ref conversation.log,
                new CoreMessage { author = conversation.GetAiAuthor(), content = text, display = FormatReply(text) });
            _conversations[i] = conversation;
            ChatPersistence.SetConversation(conversation);

            _isSending = false;
            // Scrolls down to the newly added reply.
            _scrollPosition = new Vector2(0, float.PositiveInfinity);
            Repaint();
        }

        private void OnFailure()
        {
            // The user message stays; ChatPersistence drops an unanswered last message on load.
            _isSending = false;
            // The failure arrives outside a GUI pass, so a repaint is requested to unlock the
            // controls.
            Repaint();
        }

        /// <summary>
        /// Replaces each fenced code block with its highlighted code; the text around it is kept.
        /// </summary>
        private static string FormatReply(string text)
        {
            // Only group 1, the code inside a fence, is highlighted. The fence lines and any
            // language tag are dropped.
            return CodeBlockRegex.Replace(text,
                match => SyntaxHighlight.BoldKeywords(SyntaxHighlight.Colorize(match.Groups[1].Value)));
        }
    }
}
