/*
 * Tests the prompt history and the saved chat conversations, which are stored in EditorPrefs. Add
 * records each text through AddChatGpt with the same fixed other arguments, and Texts reads them
 * back newest first. Chat tests save through SetConversation, or write a ConversationList directly
 * under the private key, and read back through GetConversations. Each test opens a Project first.
 */
using System.Linq;
using System.Reflection;
using AiToolbox.Editor;
using UnityEditor;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class HistoryAndChatTests
    {
        /// <summary>
        /// The private static key is read by reflection, so tests can write a ConversationList
        /// straight into EditorPrefs under it.
        /// </summary>
        private static readonly string ChatKey = (string)typeof(ChatPersistence).GetField("ChatHistoryKey", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        [Fact]
        public void AddChatGpt_skips_only_a_repeat_of_the_newest_prompt()
        {
            using var project = new Project();

            // The second spin repeats the newest entry and is skipped, while the last spin is kept
            // because jump is newest by then.
            Add("spin", "spin", "jump", "spin");

            Assert.Equal(new[] { "spin", "jump", "spin" }, Texts());
        }

        [Fact]
        public void AddChatGpt_keeps_the_newest_hundred()
        {
            using var project = new Project();

            // Of the 101 prompts, 100 remain: prompt 0, the oldest, is dropped.
            Add(Enumerable.Range(0, 101).Select(i => $"prompt {i}").ToArray());

            Assert.Equal(100, Texts().Length);
            Assert.Equal("prompt 100", Texts().First());
            Assert.Equal("prompt 1", Texts().Last());
        }

        [Fact]
        public void Delete_removes_one_entry_and_ignores_an_index_out_of_range()
        {
            using var project = new Project();
            Add("a", "b", "c");

            // On the list c, b, a, index 3 is one past the end and is ignored just like -1, and
            // index 1 removes b.
            PromptHistory.Delete(-1);
            PromptHistory.Delete(3);
            PromptHistory.Delete(1);

            Assert.Equal(new[] { "c", "a" }, Texts());
        }

        [Fact]
        public void Clear_empties_the_history()
        {
            using var project = new Project();
            Add("a", "b");

            PromptHistory.Clear();

            Assert.Empty(PromptHistory.Get());
        }

        [Fact]
        public void GetConversations_drops_the_unanswered_question_of_the_last_conversation()
        {
            using var project = new Project();
            var stored = new[] { Chat("user", "assistant", "user"), Chat("user", "assistant", "user") };
            EditorPrefs.SetString(ChatKey, JsonUtility.ToJson(new ConversationList { conversations = stored }));

            // Both stored conversations end with a user message, but only the second, the last in
            // the list, loses it, so it goes from 3 messages to 2.
            Assert.Equal(new[] { 3, 2 }, ChatPersistence.GetConversations().conversations.Select(c => c.log.Length));
        }

        [Fact]
        public void SetConversation_stores_no_empty_conversation()
        {
            using var project = new Project();

            ChatPersistence.SetConversation(Chat());

            Assert.Empty(ChatPersistence.GetConversations().conversations);
        }

        [Fact]
        public void SetConversation_deletes_an_existing_conversation_saved_with_an_empty_log()
        {
            using var project = new Project();
            var kept = Chat("user", "assistant");
            var deleted = Chat("user", "assistant");
            ChatPersistence.SetConversation(deleted);
            ChatPersistence.SetConversation(kept);

            // Saving the same id again with an empty log removes the stored copy instead of
            // keeping an empty one.
            deleted.log = new CoreMessage[0];
            ChatPersistence.SetConversation(deleted);

            Assert.Equal(new[] { kept.id }, ChatPersistence.GetConversations().conversations.Select(c => c.id));
        }

        [Fact]
        public void SetConversation_purges_the_stored_empty_conversations()
        {
            using var project = new Project();
            var stored = new[] { Chat(), Chat("user", "assistant") };
            EditorPrefs.SetString(ChatKey, JsonUtility.ToJson(new ConversationList { conversations = stored }));
            var added = Chat("user", "assistant");

            // The empty conversation was written directly, bypassing SetConversation, and saving
            // another conversation purges it; the new one is added after the stored one.
            ChatPersistence.SetConversation(added);

            Assert.Equal(new[] { stored[1].id, added.id }, ChatPersistence.GetConversations().conversations.Select(c => c.id));
        }

        private static void Add(params string[] prompts)
        {
            foreach (var prompt in prompts)
                PromptHistory.AddChatGpt(prompt, AssetType.Components, 0.5f, null, null);
        }

        private static string[] Texts()
        {
            return PromptHistory.Get().Select(p => p.text).ToArray();
        }

        private static Conversation Chat(params string[] authors)
        {
            // Each author gives one message with the content text, so Chat() with no authors
            // yields an empty log.
            var conversation = new Conversation(Chatbot.ChatGpt, AiRole.None, 0.5f, Settings.ChatGptModel.Gpt35Turbo, GeminiModel.Gemini10Pro);
            conversation.log = authors.Select(a => new CoreMessage { author = a, content = "text" }).ToArray();
            return conversation;
        }
    }
}
