/*
 * Calls the ChatGPT, Azure and Gemini services directly and checks how each one parses a reply and
 * reports errors. A StubServer answers with a chosen status and a body that the tests send in
 * separate pieces, so streaming and chunking cases can be controlled. The helpers point a service
 * at the stub, start one request whose update, completion and failure callbacks record into the
 * instance fields, and run "wait" so the reply is handled before any assertion. Error dialogs are
 * read back through Dialogs.Text by their window title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AiToolbox.Editor;
using UnityEditor;
using UnityStandIn;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so the recorded fields start empty every time.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Every text passed to the update callback, in order of arrival.
        /// </summary>
        private readonly List<string> _updates = new List<string>();
        /// <summary>
        /// The text passed to the completion callback, or null if completion never came.
        /// </summary>
        private string _completed;
        /// <summary>
        /// Set by the failure callback.
        /// </summary>
        private bool _failed;

        [Fact]
        public void ChatGpt_stream_reads_several_events_of_one_chunk()
        {
            using var project = new Project();
            using var server = new StubServer(200, Event("Hel") + Event("lo"), "data: [DONE]\n\n");

            // Both events arrive in one chunk and must still produce two updates.
            StreamFromChatGpt(project, server);

            Assert.Equal(new[] { "Hel", "lo" }, _updates);
            Assert.Equal("Hello", _completed);
        }

        [Fact]
        public void ChatGpt_stream_joins_an_event_split_across_chunks()
        {
            using var project = new Project();
            // Event("Hello") is 51 characters long, so the split falls at 25, inside the JSON, and
            // neither chunk holds a whole event.
            var split = Event("Hello").Length / 2;
            using var server = new StubServer(200, Event("Hello")[..split], Event("Hello")[split..], "data: [DONE]\n\n");

            StreamFromChatGpt(project, server);

            // The two halves are joined before parsing, which gives one update.
            Assert.Equal(new[] { "Hello" }, _updates);
            Assert.Equal("Hello", _completed);
        }

        [Fact]
        public void ChatGpt_stream_ends_at_DONE_and_ignores_the_rest_of_the_chunk()
        {
            using var project = new Project();
            using var server = new StubServer(200, Event("Hel") + "data: [DONE]\n\n" + Event("lo"));

            StreamFromChatGpt(project, server);

            // Text after [DONE] in the same chunk is dropped, so only "Hel" completes.
            Assert.Equal("Hel", _completed);
        }

        [Fact]
        public void ChatGpt_stream_with_a_malformed_event_fails()
        {
            using var project = new Project();
            // The second event's JSON breaks off after "choices", which fails the stream and
            // prevents completion.
            using var server = new StubServer(200, Event("Hel") + "data: {\"choices\":\n\n", "data: [DONE]\n\n");

            StreamFromChatGpt(project, server);

            Assert.True(_failed);
            Assert.Null(_completed);
        }

        [Fact]
        public void Overlapping_ChatGpt_quick_queries_both_complete_and_leave_no_timeout_check()
        {
            using var project = new Project();
            project.SetKeys();
            var completed = new List<string>();

            // Both queries start before any wait, so they are in flight at the same time.
            ChatGptService.QuickQuery("one", 0, 10, Settings.ChatGptModel.Gpt35Turbo, completed.Add, () => _failed = true);
            ChatGptService.QuickQuery("two", 0, 10, Settings.ChatGptModel.Gpt35Turbo, completed.Add, () => _failed = true);
            project.Run("wait");

            Assert.Equal(2, completed.Count);
            // Once both finish, nothing is left hooked on EditorApplication.update.
            Assert.Null(EditorApplication.update);
        }

        [Fact]
        public void ChatGpt_stream_cut_by_the_token_limit_fails_with_the_max_tokens_dialog()
        {
            using var project = new Project();
            // A finish_reason of "length" marks a reply cut short, and the stream fails instead of
            // completing.
            using var server = new StubServer(200, Event("Hel", "length"), "data: [DONE]\n\n");

            StreamFromChatGpt(project, server);

            Assert.True(_failed);
            Assert.Null(_completed);
            Assert.Contains("<b>Max tokens reached.</b>", Dialogs.Text("ChatGPT returned error"));
        }

        [Theory]
        [InlineData(401, "<b>Invalid API key.</b>")]
        [InlineData(400, "<b>HTTP/1.1 400 Bad Request</b>\n\nThis may be caused by content being too long")]
        [InlineData(404, "<b>HTTP/1.1 404 Not Found</b>\n\nThis error usually happens when you are trying to use a model")]
        [InlineData(429, "<b>HTTP/1.1 429 Too Many Requests</b>\n\nIf this happens repeatedly")]
        [InlineData(500, "Cause: Issue on OpenAI servers.")]
        [InlineData(504, "<b>HTTP/1.1 504 Gateway Timeout</b>\n\nIf this error persists, try increasing the timeout")]
        [InlineData(503, "<b>HTTP/1.1 503 Service Unavailable</b>\nIf this error persists")]
        public void An_OpenAI_status_without_a_structured_error_shows_its_dialog(int status, string message)
        {
            using var project = new Project();
            // A body that is not JSON leaves only the status to choose the advice, shown under the
            // title Server returned error.
            using var server = new StubServer(status, "not json");

            StreamFromChatGpt(project, server);

            Assert.True(_failed);
            Assert.Contains(message, Dialogs.Text("Server returned error"));
        }

        [Fact]
        public void An_OpenAI_body_without_a_structured_error_is_searched_for_a_status_code()
        {
            using var project = new Project();
            // Without a structured error, a status code found in the body picks the advice: this
            // 500 body contains 429, so the 429 advice is shown with the body in bold.
            using var server = new StubServer(500, "{\"detail\":\"rate limit 429\"}");

            StreamFromChatGpt(project, server);

            Assert.Contains("<b>{\"detail\":\"rate limit 429\"}</b>\n\nIf this happens repeatedly", Dialogs.Text("Server returned error"));
        }

        [Theory]
        [InlineData("{\"message\":\"Too long\",\"code\":\"context_length_exceeded\"}", "<i>'Extended Context'</i>")]
        [InlineData("{\"message\":\"No credit\",\"type\":\"insufficient_quota\"}", "Most likely, your OpenAI free trial")]
        [InlineData("{\"message\":\"You exceeded your current quota\"}", "Most likely, your OpenAI free trial")]
        [InlineData("{\"message\":\"Bad key\",\"code\":\"invalid_api_key\"}", "<b>\"Bad key\"</b>\n\nIf the error persists")]
        public void A_structured_OpenAI_error_shows_its_advice(string error, string advice)
        {
            using var project = new Project();
            // Wraps the case in an "error" object. context_length_exceeded points to Extended
            // Context. insufficient_quota, or a message about exceeding the quota, gives the
            // free-trial advice. Any other code shows the quoted message.
            using var server = new StubServer(400, "{\"error\":" + error + "}");

            StreamFromChatGpt(project, server);

            Assert.True(_failed);
            Assert.Contains(advice, Dialogs.Text("OpenAI returned error"));
        }

        [Theory]
        [InlineData(401, "{\"statusCode\":401,\"message\":\"boom\"}", "Azure unauthorized access error", "<b>boom</b>\n\nThis may also happen")]
        [InlineData(400, "{\"statusCode\":400,\"message\":\"boom\"}", "Azure returned error 400", "<b>boom</b>\n\nThis may be caused by content being too long")]
        [InlineData(404, "{\"statusCode\":404,\"message\":\"boom\"}", "Azure returned error 404", "<b>boom</b>\n\nThis error usually happens when you are trying to use a model")]
        [InlineData(500, "{\"statusCode\":500,\"message\":\"boom\"}", "Azure returned error 500", "Cause: Issue on Azure servers.")]
        [InlineData(504, "{\"statusCode\":504,\"message\":\"boom\"}", "Azure returned error 504", "<b>boom</b>\n\nIf this error persists, try increasing the timeout")]
        [InlineData(429, "{\"statusCode\":429,\"message\":\"boom\"}", "Azure returned error", "Azure returned error:\n<b>boom</b>")]
        [InlineData(400, "{\"error\":{\"message\":\"boom\",\"code\":\"context_length_exceeded\"}}", "Azure returned error", "make sure the OpenAI instance has '16k' in the model name")]
        [InlineData(400, "{\"error\":{\"message\":\"boom\",\"code\":\"content_filter\"}}", "Azure returned error", "Azure returned error:\n<b>boom</b>")]
        [InlineData(502, "Bad gateway", "Azure returned error", "Azure returned error:\n<b>Bad gateway</b>")]
        public void An_Azure_error_shows_its_dialog(int status, string body, string title, string message)
        {
            using var project = new Project();
            using var server = new StubServer(status, body);
            // The keys are set, and then only the endpoint is moved to the stub.
            project.SetKeys();
            Settings.instance.azureEndpoint = server.Address;

            // Azure takes no model argument and replies through the same three callbacks.
            AzureService.StreamQuery("hi", 0, 10, _updates.Add, text => _completed = text, () => _failed = true);
            project.Run("wait");

            Assert.True(_failed);
            Assert.Contains(message, Dialogs.Text(title));
        }

        [Fact]
        public void An_Azure_body_arriving_in_several_chunks_is_read_whole()
        {
            using var project = new Project();
            // The reply is a whole message, not delta events, and its JSON is split over two
            // chunks, so it must be gathered before parsing.
            using var server = new StubServer(200, "{\"choices\":[{\"message\":", "{\"content\":\"Hello\"}}]}");
            project.SetKeys();
            Settings.instance.azureEndpoint = server.Address;

            AzureService.StreamQuery("hi", 0, 10, _updates.Add, text => _completed = text, () => _failed = true);
            project.Run("wait");

            Assert.Equal("Hello", _completed);
            Assert.False(_failed);
        }

        [Fact]
        public void Overlapping_Gemini_requests_complete_with_or_without_updates_and_unhook()
        {
            using var project = new Project();
            project.SetKeys();
            var completed = new List<string>();

            // The first request passes null for updates and the second a real callback, and both
            // must complete.
            Gemini.SendRequest("one", 0, 10, GeminiModel.Gemini10Pro, null, completed.Add, () => _failed = true);
            Gemini.SendRequest("two", 0, 10, GeminiModel.Gemini10Pro, _updates.Add, completed.Add, () => _failed = true);
            project.Run("wait");

            Assert.Equal(2, completed.Count);
            Assert.Null(EditorApplication.update);
        }

        [Theory]
        [InlineData("STOP", "Hi there")]
        [InlineData("", "Hi there")]
        [InlineData("SAFETY", null)]
        public void Gemini_completes_unless_another_finish_reason_than_stop_is_given(string reason, string completed)
        {
            using var project = new Project();
            // The reply's text parts are joined: "Hi" and " there" complete as "Hi there".
            using var server = new StubServer(200, "{\"candidates\":[{\"content\":{\"parts\":[{\"text\":\"Hi\"},{\"text\":\" there\"}]},\"finishReason\":\"" + reason + "\"}]}");

            SendToGemini(project, server);

            Assert.Equal(completed, _completed);
            // Failure and the parse dialog appear exactly when no completion is expected, which
            // here is only for SAFETY.
            Assert.Equal(completed == null, _failed);
            Assert.Equal(completed == null, Dialogs.Text("Failed to parse response") != null);
        }

        [Fact]
        public void A_Gemini_reply_without_candidates_fails_with_the_parse_dialog()
        {
            using var project = new Project();
            // With only promptFeedback and no candidates, nothing can be parsed.
            using var server = new StubServer(200, "{\"promptFeedback\":{\"blockReason\":\"SAFETY\"}}");

            SendToGemini(project, server);

            Assert.True(_failed);
            Assert.NotNull(Dialogs.Text("Failed to parse response"));
        }

        [Theory]
        [InlineData(400, "[{\"error\":{\"code\":400,\"message\":\"Key invalid\"}}]", "Request to Google Gemini failed", "Error: HTTP/1.1 400 Bad Request\nMessage: Key invalid")]
        [InlineData(400, "{\"error\":{\"code\":400,\"message\":\"Key invalid\"}}", "Request to Google Gemini failed", "Gemini returned error:\n<b>Key invalid</b>")]
        [InlineData(401, "[{\"error\":{\"code\":401,\"message\":\"Key invalid\"}}]", "Access to Google Gemini is unauthorized", "Message: Key invalid\n\nPlease make sure you have set up your project")]
        public void A_Gemini_error_shows_its_dialog(int status, string body, string title, string message)
        {
            using var project = new Project();
            using var server = new StubServer(status, body);

            SendToGemini(project, server);

            Assert.True(_failed);
            Assert.Contains(message, Dialogs.Text(title));
        }

        /// <summary>
        /// Builds one server-sent event holding a chat delta and ending in a blank line.
        /// Event("Hel") gives data: {"choices":[{"delta":{"content":"Hel"}}]} and then two
        /// newlines, and a finishReason adds "finish_reason" inside the choice. The content is
        /// inserted as is.
        /// </summary>
        private static string Event(string content, string finishReason = null)
        {
            var finish = finishReason == null ? "" : $",\"finish_reason\":\"{finishReason}\"";
            return $"data: {{\"choices\":[{{\"delta\":{{\"content\":\"{content}\"}}{finish}}}]}}\n\n";
        }

        private void StreamFromChatGpt(Project project, StubServer server)
        {
            // A custom endpoint is used as the full URL, with the proxy key.
            Settings.instance.openAiEndpoint = server.Address;
            // Only the proxy key is set, hidden with the user name in the way SetKeys hides the
            // other keys.
            Settings.instance.openAiProxyApiKey = Cipher.Hide("pk-x", "tester");
            ChatGptService.StreamQuery("hi", 0, 10, Settings.ChatGptModel.Gpt35Turbo, _updates.Add, text => _completed = text, () => _failed = true);
            project.Run("wait");
        }

        private void SendToGemini(Project project, StubServer server)
        {
            project.SetKeys();
            // The current value is kept so the finally block can restore it even if the request
            // throws.
            var services = Environment.GetEnvironmentVariable("STANDIN_AI_SERVICES");
            Environment.SetEnvironmentVariable("STANDIN_AI_SERVICES", server.Address);
            try
            {
                Gemini.SendRequest("hi", 0, 10, GeminiModel.Gemini10Pro, _updates.Add, text => _completed = text, () => _failed = true);
                project.Run("wait");
            }
            finally
            {
                Environment.SetEnvironmentVariable("STANDIN_AI_SERVICES", services);
            }
        }
    }

    internal static class Dialogs
    {
        /// <summary>
        /// The texts of the open dialog with this title, one a line, or null when none is open.
        /// </summary>
        public static string Text(string title)
        {
            // Matches on the window type and the exact title, and takes the first match.
            var dialog = EditorState.Windows.FirstOrDefault(w => w is DialogWindow && w.titleContent.text == title);
            // Labels are joined with line breaks, and the tests look for fragments with Contains.
            return dialog == null ? null : string.Join("\n", EditorState.Show(dialog).Select(c => c.Label));
        }
    }
}
