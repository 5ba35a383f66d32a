using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEditor;
using UnityEngine;
using UnityEngine.Networking;

namespace AiToolbox.Editor
{
	public static class AzureService
	{
		private static IEnumerator _enumerator;

		public static Action StreamQuery(string prompt, float temperature, int timeout, Action<string> updateCallback, Action<string> completeCallback, Action failureCallback)
		{
			// Cancelling clears the shared static enumerator. After a later StreamQuery call it
			// stops that newer stream, not the one this handle was returned for.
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

			// A new stream always replaces the running one. The earlier enumerator is dropped
			// without calling any of its callbacks.
			_enumerator = Stream(new List<CoreMessage>
			{
				new CoreMessage
				{
					author = "user",
					content = prompt
				}
			}, temperature, timeout, updateCallback, completeCallback, failureCallback);

			EditorApplication.update += Update;

			return cancel;
		}

		public static Action StreamQuery(List<CoreMessage> messages, float temperature, int timeout, Action<string> updateCallback, Action<string> completeCallback, Action failureCallback)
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

			_enumerator = Stream(messages, temperature, timeout, updateCallback, completeCallback, failureCallback);

			EditorApplication.update += Update;

			return cancel;
		}

		public static void QuickQuery(string prompt, float temperature, int timeout, Action<string> completeCallback, Action failureCallback)
		{
			var requestJson = JsonUtility.ToJson(new Request
			{
				temperature = temperature,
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
			// A positive timeout aborts the request 0.1 seconds before the request's own timeout
			// would fire, and zero or less falls back to 30 seconds. A timeout of 10 gives 9.9.
			var timeoutInternal = timeout > 0 ? timeout - 0.1f : 30f;
			var startTime = Time.realtimeSinceStartup;

			EditorApplication.CallbackFunction checkTimeout = null;
			checkTimeout = () =>
			{
				if (Time.realtimeSinceStartup - startTime > timeoutInternal)
				{
					request.Abort();
					EditorApplication.update -= checkTimeout;
				}
			};
			EditorApplication.update += checkTimeout;

			// An aborted request completes with an error set, so a timeout reaches failureCallback
			// through this handler.
			operation.completed += _ =>
			{
				EditorApplication.update -= checkTimeout;

				if (!string.IsNullOrEmpty(request.error))
				{
					failureCallback?.Invoke();

					return;
				}

				var response = JsonUtility.FromJson<Response>(request.downloadHandler.text);

				// JsonUtility leaves choices null when the body has no "choices" array.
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
		/// Each editor frame advances the stream by one step. A finished enumerator unsubscribes
		/// itself and clears the field so that Cancel becomes a no-op.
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
		///     Sends a request to the Azure OpenAI API and returns the response as a Unity coroutine.
		/// </summary>
		/// <param name="messages">The request messages</param>
		/// <param name="temperature">The temperature of the model</param>
		/// <param name="timeout">The timeout of the request</param>
		/// <param name="updateCallback">The callback to call when new text is received</param>
		/// <param name="completeCallback">The callback to call when the request is complete</param>
		/// <param name="failureCallback">The callback to call when the request fails</param>
		private static IEnumerator Stream(List<CoreMessage> messages, float temperature, int timeout, Action<string> updateCallback, Action<string> completeCallback, Action failureCallback)
		{
			var requestMessages = new RoleContent[messages.Count];
			for (var i = 0; i < messages.Count; i++) requestMessages[i] = new RoleContent {role = messages[i].author, content = messages[i].content};

			var requestJson = JsonUtility.ToJson(new Request
			{
				temperature = temperature,
				messages = requestMessages
			});

			SetMaxTokens(ref requestJson);

			using var request = GetWebRequest(requestJson, timeout, failureCallback);

			if (request == null) yield break;

			var operation = request.SendWebRequest();

			var textLength = 0;
			var completeText = "";

			var extraPass = false;

			// While the request is not done, or extra pass is not done
			while (!operation.isDone || !extraPass)
			{
				// The loop runs one more pass after isDone turns true, so text that arrived in the
				// same frame the request finished is still parsed before leaving.
				extraPass = operation.isDone;

				// Azure returns one whole JSON body, so the buffer is parsed once the request is
				// done and textLength records how much has been handled.
				if (operation.isDone && request.downloadHandler.text.Length > textLength)
				{
					if (!string.IsNullOrEmpty(request.error))
					{
						AzureErrorHandler.HandleError(request);
						failureCallback();

						yield break;
					}

					try
					{
						var response = JsonUtility.FromJson<Response>(request.downloadHandler.text);

						if (response.choices == null || response.choices.Length == 0)
						{
							Debug.Log($"<b>[{Chatbot.Azure.Name()}]</b> No choices received");

							failureCallback();
							yield break;
						}

						// A "length" finish reason means the reply hit the token limit. It is
						// reported as a failure and partial text is not completed.
						if (response.choices[0].finish_reason == "length")
						{
							AzureErrorHandler.HandleMaxTokensReached();
							failureCallback();

							yield break;
						}

						var text = response.choices[0].message.content;

						completeText += text;
						textLength = request.downloadHandler.text.Length;
						updateCallback?.Invoke(text);
					}
					catch (Exception exception)
					{
						Debug.Log($"<b>[{Chatbot.Azure.Name()}]</b> {exception.Message}\n{request.downloadHandler.text}");

						failureCallback();
						yield break;
					}
				}

				yield return null;
			}

			if (!string.IsNullOrEmpty(request.error))
			{
				failureCallback();
				AzureErrorHandler.HandleError(request);

				yield break;
			}

			// An empty reply is a failure.
			if (!string.IsNullOrEmpty(completeText)) completeCallback(completeText);
			else failureCallback();
		}

		private static void SetMaxTokens(ref string requestJson)
		{
			// JsonUtility always writes max_tokens, and an unset value serializes as 0. Removing
			// ",\"max_tokens\":0" leaves the limit to the service. This relies on max_tokens
			// coming after another field in the JSON.
			requestJson = requestJson.Replace(",\"max_tokens\":0", "");
		}

		/// <summary>
		///     Returns a new <see cref="UnityWebRequest" /> for the Azure OpenAI API.
		/// </summary>
		/// <param name="requestJson">The request json</param>
		/// <param name="timeout">The timeout of the request</param>
		/// <param name="failureCallback">The callback to call when the request fails</param>
		/// <returns>A new <see cref="UnityWebRequest" /> for the Azure OpenAI API.</returns>
		private static UnityWebRequest GetWebRequest(string requestJson, int timeout, Action failureCallback)
		{
			var settings = Settings.instance;

			var apiUrl = settings.azureEndpoint + $"/openai/deployments/{settings.azureDeploymentName}/chat/completions" + "?api-version=2023-07-01-preview";

			var request = new UnityWebRequest(apiUrl, "POST")
			{
				uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(requestJson)),
				downloadHandler = new DownloadHandlerBuffer()
			};

			request.SetRequestHeader("Content-Type", "application/json");
			request.timeout = timeout;

			var cloudUser = CloudProjectSettings.userName;

			// This calls failureCallback and throws. A stream coroutine sees it as an exception from
			// MoveNext.
			if (string.IsNullOrEmpty(cloudUser))
			{
				failureCallback?.Invoke();
				throw new Exception($"[{Chatbot.Azure.Name()}] You must be signed in to Unity to use this feature.");
			}

			// The stored key is bound to the Unity account name, so signing in under another
			// account yields a header value that SetRequestHeader rejects.
			var apiKey = Cipher.Reveal(settings.azureApiKey, cloudUser);

			try
			{
				request.SetRequestHeader("api-key", apiKey);
			}
			catch (Exception exception)
			{
				// A rejected header value is treated as a key saved under a different Unity
				// account. Other exceptions are only logged.
				if (exception.Message.ToLower().Contains("header value"))
				{
					var errorMessage = exception.Message +
					                   "\n\nThis error most likely means that your API key was entered under a different Unity account. If that's correct, please re-enter your API Key in the Project Settings or re-login with the previous Unity account. If the issue persists, please contact us via Discord or email.";

					DialogWindow.Show(DialogWindow.Severity.Error, "Web Request Error", errorMessage, new[]
					{
						new DialogWindow.Button("Discord", () => { Application.OpenURL("https://discord.gg/example-invite"); }),
						new DialogWindow.Button("Email", () => { Application.OpenURL("mailto:support@vendor.example"); })
					});
				}
				else
					Debug.LogError($"<b>[{Chatbot.Azure.Name()}]</b> {exception.Message}");

				failureCallback?.Invoke();

				return null;
			}

			return request;
		}

		[Serializable]
		internal struct AzureError
		{
			public string statusCode;
			public string message;
		}

		[Serializable]
		internal struct Error
		{
			public string message;
			public string code;
			public string type;
			public string param;
		}

		[Serializable]
		internal struct Request
		{
			public RoleContent[] messages;
			public float temperature;
			public int max_tokens;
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

		[Serializable]
		internal struct ResponseChoice
		{
			public int index;
			public RoleContent message;
			public RoleContent delta;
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
