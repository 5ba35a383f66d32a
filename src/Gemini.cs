/*
 * Sends chat messages to the Gemini generateContent API from the editor and delivers the reply
 * text through callbacks. The public overloads turn their input into a list of CoreMessage,
 * optionally prefixing a context exchange. The private SendRequest converts that list to the JSON
 * body, starts the request built by GetWebRequest and returns an abort action. While the request
 * runs, editor update handlers enforce a timeout and, when an update callback is given, re-parse
 * the growing body. On completion, CompleteResponse either parses the final text through the
 * shared ParseResponse or routes errors to ProcessErrorResponse and dialogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEditor;
using UnityEngine;
using UnityEngine.Networking;

namespace AiToolbox.Editor {
    internal static class Gemini {
        private static Action SendRequest(List<CoreMessage> messages, float temperature, int timeout, GeminiModel model, Action<string> updateCallback,
            Action<string> completeCallback, Action failureCallback) {
            var messagesConverted = new GeminiTypes.RequestContent[messages.Count];
            for (var i = 0; i < messages.Count; i++) {
                var message = messages[i];
                // Only the exact author "user" keeps that role; every other author, such as
                // "assistant", is sent as "model".
                messagesConverted[i] = new GeminiTypes.RequestContent {
                    role = message.author == "user" ? "user" : "model",
                    parts = new[] { new GeminiTypes.RequestPart { text = message.content } }
                };
            }

            // JsonUtility serialises the public fields of the request types; the one safety
            // setting lowers blocking for the dangerous-content category only.
            var request = JsonUtility.ToJson(new GeminiTypes.GlobalRequest {
                contents = messagesConverted,
                generationConfig = new GeminiTypes.GenerationConfig {
                    temperature = temperature
                },
                safetySettings = new[] {
                    new GeminiTypes.SafetySetting {
                        category = "HARM_CATEGORY_DANGEROUS_CONTENT",
                        threshold = "BLOCK_NONE"
                    }
                }
            });
            var webRequest = GetWebRequest(request, model, timeout, failureCallback);
            
            if (webRequest == null) {
                failureCallback();
                return () => { };
            }
            
            var operation = webRequest.SendWebRequest();
            // The watchdog fires slightly before the request's own timeout: with timeout 10 it
            // aborts after 9.9 seconds, and with timeout 0, which leaves the request unlimited, it
            // still aborts after 30.
            var timeoutInternal = timeout > 0 ? timeout - 0.1f : 30;
            var startTime = Time.realtimeSinceStartup;
            EditorApplication.CallbackFunction checkTimeout = null;
            // The lambda captures its own variable so that CheckTimeout can unsubscribe it once it
            // fires.
            checkTimeout = () => CheckTimeout(startTime, timeoutInternal, webRequest, checkTimeout);
            EditorApplication.update += checkTimeout;
            
            // Finishing in time removes the watchdog, so a completed request is not aborted later.
            operation.completed += _ => {
                EditorApplication.update -= checkTimeout;
            };
            
            EditorApplication.CallbackFunction updateResponse = null;
            // If updateCallback is provided, proceed with streaming
            if (updateCallback != null) {
                // Remembering the last body avoids re-parsing and re-notifying on ticks where
                // nothing new arrived.
                var previousResponseText = string.Empty;

                updateResponse = delegate {
                    var currentResponseText = webRequest.downloadHandler.text;
                    if (currentResponseText != previousResponseText) {
                        previousResponseText = currentResponseText;

                        // Mid-download the body is usually not yet whole JSON, so ParseResponse
                        // returns null and updateCallback may receive null until a parse succeeds.
                        var currentResponse = ParseResponse(webRequest);

                        updateCallback?.Invoke(currentResponse);
                    }
                };
                EditorApplication.update += updateResponse;
            }

            operation.completed += _ => {
                // CompleteResponse runs for success and failure alike; removing updateResponse
                // when it was never set is a no-op.
                CompleteResponse(webRequest, failureCallback, completeCallback);
                EditorApplication.update -= updateResponse;
            };

            // The abort action unhooks both handlers before aborting, so neither of them touches
            // the request after it is cancelled.
            return () => {
                // On Abort
                EditorApplication.update -= checkTimeout;
                EditorApplication.update -= updateResponse;
                webRequest.Abort();
            };
        }

        private static void CheckTimeout(float startTime, float timeoutInternal, UnityWebRequest request, EditorApplication.CallbackFunction checkTimeout) {
            // realtimeSinceStartup is unscaled real time, so the elapsed value is the wall-clock
            // time since the send.
            if (Time.realtimeSinceStartup - startTime > timeoutInternal) {
                request.Abort();
                Debug.LogError($"<b>[{Chatbot.Gemini.Name()}]</b> Request timed out after {timeoutInternal} seconds.");
                EditorApplication.update -= checkTimeout;
            }
        }
        
        /// <summary>
        /// Returns the reply text or null: null for a transport error, an empty or unparsable body,
        /// no candidates, a finish reason other than stop, or no parts.
        /// </summary>
        private static string ParseResponse(UnityWebRequest request)
        {
            if (!string.IsNullOrEmpty(request.error) || string.IsNullOrEmpty(request.downloadHandler.text)) {
                return null;
            }
            
            GeminiTypes.ResponseMessage response;
            try
            {
                response = JsonUtility.FromJson<GeminiTypes.ResponseMessage>(request.downloadHandler.text);
            }
            catch (Exception)
            {
                // A body still arriving is not whole JSON yet; only a finished one is an error.
                if (request.isDone) Debug.LogError($"<b>[{Chatbot.Gemini.Name()}]</b>: Failed to parse response.\n<i>{request.downloadHandler.text}</i>");
                return null;
            }

            if (response.candidates == null || response.candidates.Length == 0) {
                return null;
            }

            var candidate = response.candidates[0];
            // An empty finish reason or "STOP" in any letter case is accepted; any other reason,
            // such as "MAX_TOKENS", is logged and yields null, which drops the partial text.
            if (!string.IsNullOrEmpty(candidate.finishReason) &&
                !string.Equals(candidate.finishReason, "stop", StringComparison.OrdinalIgnoreCase)) {
                Debug.Log($"<b>[{Chatbot.Gemini.Name()}]</b> Finish reason: {candidate.finishReason}");
                return null;
            }

            if (candidate.content.parts.Length == 0) {
                return null;
            }

            // All parts of the first candidate are joined in order, for example parts "Hel" and
            // "lo" give "Hello".
            return candidate.content.parts.Aggregate(string.Empty, (current, part) => current + part.text);
        }

        private static void CompleteResponse(UnityWebRequest request, Action failureCallback, Action<string> completeCallback) {
            if (!request.isDone) {
                return;
            }

            // Errors show a dialog or a console message first, then failureCallback runs.
            if (!string.IsNullOrEmpty(request.error)) {
                ProcessErrorResponse(request);
                failureCallback?.Invoke();
                return;
            }

            var currentResponse = ParseResponse(request);

            // A successful request that still yields no text, such as a blocked or empty
            // candidate, is treated as a failure, and its raw body is offered for logging.
            if (string.IsNullOrEmpty(currentResponse)) {
                var details = string.IsNullOrEmpty(request.error) ? request.downloadHandler.text : request.error;
                var message = $"<b>Failed to parse response from {Chatbot.Gemini.Name()}:</b>\n{details}";
                DialogWindow.Show(DialogWindow.Severity.Error, "Failed to parse response", message, new[] {
                    new DialogWindow.Button("Log to Console", () => Debug.Log(details))
                });
                failureCallback?.Invoke();
                return;
            }
            
            completeCallback?.Invoke(currentResponse);
        }
        
        
        private static void ProcessErrorResponse(UnityWebRequest request) {
            if (!string.IsNullOrEmpty(request.downloadHandler.text)) {
                // JsonUtility doesn't support top-level arrays, so the error is wrapped into an object before parsing
                VertexAiTypes.ErrorResponse parsedError;
                try {
                    // For example, a body "[{...}]" becomes {"objects":[{...}]}; if the parse or
                    // the [0] index fails, the catch below tries the body as one object.
                    parsedError = JsonUtility.FromJson<VertexAiTypes.ErrorContainer>("{\"objects\":" + request.downloadHandler.text + "}")
                        .objects[0];
                }
                catch (Exception) {
                    // The error is not an array, so try to parse it as a single error object
                    try {
                        // If this parse or the message lookup fails, the nested catch falls back
                        // to logging the status and the raw body.
                        var singleError = JsonUtility.FromJson<VertexAiTypes.ErrorResponse>(request.downloadHandler.text);
                        DialogWindow.Show(DialogWindow.Severity.Error, $"Request to {Chatbot.Gemini.Name()} failed",
                            $"Gemini returned error:\n<b>{singleError.error.message}</b>",
                            new[]
                            {
                                new DialogWindow.Button("Log to Console", () => Debug.Log(singleError.error.message)),
                                new DialogWindow.Button($"{Chatbot.Gemini.Name()} Setup Guide", () => Application.OpenURL("https://docs.vendor.example/gemini-set-up/")),
                                new DialogWindow.Button("Open AI Studio", () => Application.OpenURL("https://aistudio.google.com/"))
                            });
                    }
                    catch (Exception) {
                        Debug.LogError($"<b>[{Chatbot.Gemini.Name()}]</b>: {request.error}\nMessage: {request.downloadHandler.text}");
                    }
                    // Returning here skips the array-based dialogs below, whichever fallback ran.
                    return;
                }

                var consoleMessage = "Error: " + request.error + "\nMessage: " + parsedError.error.message;
                // request.error holds the HTTP status text, so a 401 response takes the
                // unauthorized branch with an extra setup hint.
                if (request.error.ToLower().Contains("unauthorized")) {
                    
                    consoleMessage += "\n\nPlease make sure you have set up your project correctly in Google AI Studio and/or Google Cloud.";
                    DialogWindow.Show(DialogWindow.Severity.Error, $"Access to {Chatbot.Gemini.Name()} is unauthorized", consoleMessage,
                        new[]
                        {
                            new DialogWindow.Button($"{Chatbot.Gemini.Name()} Setup Guide", () => Application.OpenURL("https://docs.vendor.example/gemini-set-up/")),
                            new DialogWindow.Button("Log to Console", () => Debug.Log(consoleMessage)),
                        });
                    return;
                }
                
                DialogWindow.Show(DialogWindow.Severity.Error, $"Request to {Chatbot.Gemini.Name()} failed", consoleMessage,
                    new[]
                    {
                        new DialogWindow.Button($"{Chatbot.Gemini.Name()} Setup Guide", () => Application.OpenURL("https://docs.vendor.example/gemini-set-up/")),
                        new DialogWindow.Button("Log to Console", () => Debug.Log(consoleMessage)),
                    });
              
            }
            else {
                // An error with no body, such as a connection failure, is only logged.
                Debug.LogError($"<b>[{Chatbot.Gemini.Name()}]</b>: " + request.error);
            }
        }

        internal static Action SendRequest(string prompt, float temperature, int timeout, GeminiModel model, Action<string> updateCallback,
            Action<string> completeCallback, Action failureCallback) {
            // The single prompt is sent as one user message with no context.
            return SendRequest(new List<CoreMessage> {
                new CoreMessage {
                    author = "user",
                    content = prompt
                }
            }, null, temperature, timeout, model, updateCallback, completeCallback, failureCallback);
        }
        
        internal static Action SendRequest(List<CoreMessage> messages, string context, float temperature, int timeout, GeminiModel model, Action<string> updateCallback,
            Action<string> completeCallback, Action failureCallback) {
            // A context adds a priming exchange at the front of the caller's list, which is
            // changed in place: context "Unity expert" inserts the user message "You are a Unity
            // expert." and then the model reply, growing the list by two.
            if (!string.IsNullOrEmpty(context)) {
                messages.Insert(0, new CoreMessage {
                    author = "user",
                    content = $"You are a {context}."
                });
                messages.Insert(1, new CoreMessage {
                    author = "model",
                    content = "OK, ask me anything."
                });
            }
            return SendRequest(messages, temperature, timeout, model, updateCallback, completeCallback, failureCallback);
        }
        
        private static UnityWebRequest GetWebRequest(string requestJson, GeminiModel model, int timeout, Action failureCallback) {
            // The model code from GetModelCode is placed between the models path and
            // ":generateContent".
            var url = "https://generativelanguage.googleapis.com/v1beta/models/" + model.GetModelCode() + ":generateContent";
                                                                                                                                     
            var userName =
                UnityEditor.CloudProjectSettings.userName;
            // Without a signed-in account, failureCallback runs and an exception is thrown out to
            // the caller of SendRequest, since this step runs synchronously.
            if (string.IsNullOrEmpty(userName))
            {
                failureCallback?.Invoke();
                throw new Exception($"[{Chatbot.Gemini.Name()}] You must be signed in to Unity to use this feature.");
            }
            var apiKey = Cipher.Reveal(Settings.instance.geminiApiKey, userName);
            // The key, passed through Cipher.Reveal with the account name, travels in the query
            // string rather than in a header.
            var webRequest = new UnityWebRequest($"{url}?key={apiKey}", "POST") {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(requestJson)),
                downloadHandler = new DownloadHandlerBuffer()
            };
            webRequest.SetRequestHeader("Content-Type", "application/json");
            webRequest.timeout = timeout;

            return webRequest;
        }
    }
}
