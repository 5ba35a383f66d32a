/*
 * Sends chat prompts to an OpenAI-style chat completions endpoint from the Unity editor, either as
 * one-shot requests answered in an AsyncOperation completion handler or as streamed requests
 * advanced frame by frame. StreamQuery builds a coroutine from Stream, stores it in the shared
 * _enumerator field and hooks Update to EditorApplication.update, which steps it until it ends;
 * starting a new stream drops the previous one. Both paths serialize a request struct with
 * JsonUtility, adjust max_tokens through SetMaxTokens and get an authorized UnityWebRequest from
 * GetWebRequest. The nested structs mirror the JSON written and read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEditor;
using UnityEngine;
using UnityEngine.Networking;

namespace AiToolbox.Editor
{
	/// <summary>
	///     Service for communicating with the OpenAI API.
	/// </summary>
	public static class ChatGptService
	{
		/// <summary>
		/// The one coroutine that Update drives; only one stream runs at a time, and null means
		/// none is running.
		/// </summary>
		private static IEnumerator _enumerator;

		public static Action StreamQuery(string prompt, float temperature, int timeout, Settings.ChatGptModel chatGptModel, Action<string> updateCallback,
		                                 Action<string> completeCallback, Action failureCallback)
		{
			// Because _enumerator is shared, this action stops whichever stream is current when it
			// is called, not necessarily the one this call started.
			Action cancel = () =>
			{
				if (_enumerator != null)
				{
					EditorApplication.update -= Update;
					_enumerator = null;
				}
			};

			// A stream still running is unhooked and replaced, so its callbacks stop firing.
			if (_enumerator != null)
			{
				EditorApplication.update -= Update;
				_enumerator = null;
			}

			// A single prompt is wrapped as one message authored "user".
			_enumerator = Stream(new List<CoreMessage>
			{
				new CoreMessage
				{
					author = "user",
					content = prompt
				}
			}, temperature, timeout, chatGptModel, updateCallback, completeCallback, failureCallback);

			EditorApplication.update += Update;

			return cancel;
		}

		/// <summary>
		/// Same flow for a whole conversation; each message's author becomes its request role.
		/// </summary>
		public static Action StreamQuery(List<CoreMessage> messages, float temperature, int timeout, Settings.ChatGptModel chatGptModel, Action<string> updateCallback,
		                                 Action<string> completeCallback, Action failureCallback)
		{
			Action cancel = () =>
			{
				if (_enumerator != null)
				{
					EditorApplication.update -= Update;
					_enumerator = null;
				}
			};

			if (_enumerator != null)
			{
				EditorApplication.update -= Update;
				_enumerator = null;
			}

			_enumerator = Stream(messages, temperature, timeout, chatGptModel, updateCallback, completeCallback, failureCallback);

			EditorApplication.update += Update;

			return cancel;
		}

		public static void QuickQuery(string prompt, float temperature, int timeout, Settings.ChatGptModel chatGptModel, Action<string> completeCallback, Action failureCallback)
		{
			// With stream = false the reply is one JSON body whose choices[0].message holds the
			// text; max_tokens stays 0 for SetMaxTokens to handle.
			var requestJson = JsonUtility.ToJson(new GlobalRequest
			{
				model = Settings.GetFullModelName(chatGptModel),
				temperature = temperature,
				stream = false,
				messages = new[] {new RoleContent {role = "user", content = prompt}},
			});

			SetMaxTokens(ref requestJson);

			// failureCallback is called below, once, and not inside GetWebRequest too.
			var request = GetWebRequest(requestJson, timeout, null);

			if (request == null)
			{
				failureCallback?.Invoke();
				return;
			}

			var operation = request.SendWebRequest();
			// Watchdog limit: 0.1 seconds under the request timeout, so a timeout of 10 gives 9.9;
			// a timeout of 0 or less gives 30.
			var timeoutInternal = timeout > 0 ? timeout - 0.1f : 30f;
			var startTime = Time.realtimeSinceStartup;

			EditorApplication.CallbackFunction checkTimeout = null;
			// Polled every editor update; once elapsed real time passes the limit it aborts the
			// request and unhooks itself.
			checkTimeout = () =>
			{
				if (Time.realtimeSinceStartup - startTime > timeoutInternal)
				{
					request.Abort();
					EditorApplication.update -= checkTimeout;
				}
			};
			EditorApplication.update += checkTimeout;

			operation.completed += _ =>
			{
				// Unhooks the watchdog whether or not it fired; removing a handler that is no
				// longer registered has no effect.
				EditorApplication.update -= checkTimeout;

				if (!string.IsNullOrEmpty(request.error))
				{
					failureCallback?.Invoke();

					return;
				}

				var response = JsonUtility.FromJson<Response>(request.downloadHandler.text);

				if (response.choices == null || response.choices.Length == 0)
				{
					failureCallback?.Invoke();

					return;
				}

				var text = response.choices[0].message.content;

				completeCallback?.Invoke(text);
			};
		}

		/// <summary>
		/// Steps the coroutine once per editor update; when MoveNext returns false the coroutine
		/// has finished, so the handler unhooks itself and clears the field. An exception from
		/// MoveNext propagates out of this handler.
		/// </summary>
		private static void Update()
		{
			if (_enumerator != null)
			{
				if (!_enumerator.MoveNext())
				{
					EditorApplication.update -= Update;
					_enumerator = null;
				}
			}
		}

		/// <summary>
		///     Sends a request to the OpenAI API and returns the response as a Unity coroutine.
		/// </summary>
		/// <param name="messages">The request messages</param>
		/// <param name="temperature">The temperature of the model</param>
		/// <param name="timeout">The timeout of the request</param>
		/// <param name="chatGptModel">The selected GPT model version</param>
		/// <param name="updateCallback">The callback to call when new text is received</param>
		/// <param name="completeCallback">The callback to call when the request is complete</param>
		/// <param name="failureCallback">The callback to call when the request fails</param>
		private static IEnumerator Stream(List<CoreMessage> messages, float temperature, int timeout, Settings.ChatGptModel chatGptModel, Action<string> updateCallback,
		                                  Action<string> completeCallback, Action failureCallback)
		{
			// Copies each CoreMessage author and content into the wire role and content pair.
			var requestMessages = new RoleContent[messages.Count];
			for (var i = 0; i < messages.Count; i++) requestMessages[i] = new RoleContent {role = messages[i].author, content = messages[i].content};

			// When Settings.IsPawanKrdServer is true the fixed model string is sent instead of the
			// chosen model; stream = true asks for server-sent events.
			var requestJson = JsonUtility.ToJson(new GlobalRequest
			{
				model = Settings.IsPawanKrdServer ? "pai-001-light-beta" : Settings.GetFullModelName(chatGptModel),
				temperature = temperature,
				stream = true,
				messages = requestMessages
			});

			SetMaxTokens(ref requestJson);

			// The using disposes the request when the coroutine ends; a null request means
			// GetWebRequest has already called failureCallback.
			using var request = GetWebRequest(requestJson, timeout, failureCallback);

			if (request == null) yield break;

			var operation = request.SendWebRequest();

			// textLength counts buffer characters already parsed; completeText gathers every delta
			// for the final callback.
			var textLength = 0;
			var completeText = "";

			// The iteration in which isDone is first seen true sets extraPass, still reads the
			// buffer, and then the loop exits, so data from the last frame is not lost.
			var extraPass = false;

			// While the request is not done, or extra pass is not done
			while (!operation.isDone || !extraPass)
			{
				extraPass = operation.isDone;

				// Parsing happens only when the buffer has grown past what was handled.
				if (request.downloadHandler.text.Length > textLength)
				{
					if (!string.IsNullOrEmpty(request.error))
					{
						OpenAiErrorHandler.HandleError(request);
						failureCallback();

						yield break;
					}

					var fullText = request.downloadHandler.text;
					// Only whole events, each ending in a blank line, are read; the rest of an event
					// cut off mid-JSON is waited for.
					var wholeEvents = fullText.LastIndexOf("\n\n", StringComparison.Ordinal);
					// Example: buffer "data: A\n\ndata: B" with textLength 0 has its last blank
					// line at index 7, so fullText is cut to 9 characters and "data: B" waits.
					// With no new blank line at or past textLength the cut stays at textLength and
					// newText is empty.
					fullText = fullText.Substring(0, wholeEvents < textLength ? textLength : wholeEvents + 2);
					var newText = fullText.Substring(textLength);

					// Each pass takes the text after the next "data: " up to the following one as
					// one event and drops it from newText, so "data: {a}\n\ndata: {b}\n\n" yields
					// "{a}\n\n", then "{b}\n\n".
					while (newText.Contains("data: "))
					{
						// Once the index is set, you must parse until we find the next "data: " to cancel out any partials
						var next = newText.Substring(newText.IndexOf("data: ", StringComparison.Ordinal) + "data: ".Length);
						var partial = next.IndexOf("data: ", StringComparison.Ordinal);
						var full = partial == -1 ? next : next.Substring(0, partial); // If we never find the next, there are no partials.
						newText = next.Substring(full.Length);

						// "[DONE]" ends parsing of this chunk; later events in it are skipped
						// because textLength still moves past them.
						if (full.Contains("[DONE]")) break;

						try
						{
							var response = JsonUtility.FromJson<Response>(full);

							if (response.choices == null || response.choices.Length == 0)
							{
								Debug.Log("<b>[ChatGPT]</b> No choices received");

								failureCallback();
								yield break;
							}

							// finish_reason "length" means the token limit cut the reply; it is
							// treated as a failure, not partial text.
							if (response.choices[0].finish_reason == "length")
							{
								OpenAiErrorHandler.HandleMaxTokensReached();
								failureCallback();

								yield break;
							}

							// Streamed events carry text in delta, while QuickQuery reads message.
							var text = response.choices[0].delta.content;

							completeText += text;
							updateCallback?.Invoke(text);
						}
						catch (Exception exception)
						{
							// A malformed event ends the stream as a failure.
							Debug.Log(string.Format("<b>[ChatGPT]</b> {0}\n1: {1}\n2: {2}\n3: {3}", exception, full, next, newText));

							failureCallback();
							yield break;
						}
					}

					// Moves only to the end of the last whole event, so a cut-off event is parsed
					// in full on a later frame.
					textLength = fullText.Length;
				}

				yield return null;
			}

			// Checked again here because the in-loop error check runs only when the buffer grew.
			if (!string.IsNullOrEmpty(request.error))
			{
				failureCallback();
				OpenAiErrorHandler.HandleError(request);

				yield break;
			}

			// completeCallback gets all deltas joined; a reply with no text goes to
			// failureCallback instead.
			if (!string.IsNullOrEmpty(completeText)) completeCallback(completeText);
			else failureCallback();
		}

		/// <summary>
		/// JsonUtility always writes max_tokens, here as 0; the field is removed, or set to 2048
		/// when IsPawanKrdServer is true. The match needs the leading comma, which exists because
		/// max_tokens follows model in GlobalRequest.
		/// </summary>
		private static void SetMaxTokens(ref string requestJson)
		{
			if (Settings.IsPawanKrdServer)
			{
				requestJson = requestJson.Replace(",\"max_tokens\":0", ",\"max_tokens\":2048");

				return;
			}

			requestJson = requestJson.Replace(",\"max_tokens\":0", "");
		}

		/// <summary>
		///     Returns a new <see cref="UnityWebRequest" /> for the OpenAI API.
		/// </summary>
		/// <param name="requestJson">The request json</param>
		/// <param name="timeout">The timeout of the request</param>
		/// <param name="failureCallback">The callback to call when the request fails</param>
		/// <returns>A new <see cref="UnityWebRequest" /> for the OpenAI API.</returns>
		private static UnityWebRequest GetWebRequest(string requestJson, int timeout, Action failureCallback)
		{
			var settings = Settings.instance;

			// IsOpenAiServer and IsPawanKrdServer each pick a path suffix; any other server uses
			// openAiEndpoint as the whole URL.
			var apiUrlParameters = Settings.IsOpenAiServer ? "/v1/chat/completions" : Settings.IsPawanKrdServer ? "/pai-001-light-beta/v1/chat/completions" : "";
			var apiUrl = settings.openAiEndpoint + apiUrlParameters;

			var request = new UnityWebRequest(apiUrl, "POST")
			{
				uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(requestJson)),
				downloadHandler = new DownloadHandlerBuffer()
			};

			request.SetRequestHeader("Content-Type", "application/json");
			// UnityWebRequest.timeout is in seconds, and 0 means no limit.
			request.timeout = timeout;

			var cloudUser = CloudProjectSettings.userName;

			// Calls failureCallback and then throws; in Stream the throw leaves MoveNext inside
			// Update, and in QuickQuery it reaches the caller.
			if (string.IsNullOrEmpty(cloudUser))
			{
				failureCallback?.Invoke();
				throw new Exception("[ChatGPT] You must be signed in to Unity to use this feature.");
			}

			// IsOpenAiServer picks which stored key is used, and the signed-in Unity user name is
			// passed along with it to Cipher.Reveal.
			var apiKey = Cipher.Reveal(Settings.IsOpenAiServer ? settings.openAiApiKey : settings.openAiProxyApiKey, cloudUser);

			try
			{
				// SetRequestHeader throws on values it rejects; catching that returns null plus
				// failureCallback rather than an exception.
				request.SetRequestHeader("Authorization", "Bearer " + apiKey);
			}
			catch (Exception exception)
			{
				// A "header value" message opens a dialog with two contact buttons; any other
				// exception is only logged.
				if (exception.Message.ToLower().Contains("header value"))
				{
					var errorMessage = exception.Message +
					                   "\n\nThis error most likely means that your API key was entered under a different Unity account. If that's correct, please re-enter your API Key in the Project Settings or re-login with the previous Unity account. If the issue persists, please contact us via Discord or email.";

					OpenAiErrorHandler.DisplayDialogComplex("Web Request Error", errorMessage, "Discord", () => { Application.OpenURL("https://discord.gg/example-invite"); }, "Email",
						() => { Application.OpenURL("mailto:support@vendor.example"); });
				}
				else
					Debug.LogError($"<b>[ChatGPT]</b> {exception.Message}");

				failureCallback?.Invoke();

				return null;
			}

			return request;
		}

		[Serializable]
		internal struct Error
		{
			public string message;
			public string code;
			public string type;
			public string param;
		}

		/// <summary>
		/// Field order fixes JSON order, and SetMaxTokens depends on max_tokens coming after
		/// another field.
		/// </summary>
		[Serializable]
		internal struct GlobalRequest
		{
			public string model;
			public int max_tokens;
			public RoleContent[] messages;
			public float temperature;
			public bool stream;
		}

		[Serializable]
		internal struct Response
		{
			public ResponseChoice[] choices;
			public string id;
			public string created;
			public string model;
			public Usage usage;
			public Error error;
		}

		/// <summary>
		/// delta is filled in streamed events and message in one-shot replies.
		/// </summary>
		[Serializable]
		internal struct ResponseChoice
		{
			public int index;
			public RoleContent delta;
			public RoleContent message;
			public string finish_reason;
		}

		[Serializable]
		internal struct RoleContent
		{
			public string role;
			public string content;
		}

		[Serializable]
		internal struct Usage
		{
			public int completion_tokens;
			public int prompt_tokens;
			public int total_tokens;
		}
	}
}
