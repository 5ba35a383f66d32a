/*
 * Sends one image request at a time to an image endpoint from the editor, without play mode, by
 * stepping an iterator from EditorApplication.update. Request cancels any earlier run, stores a
 * new Stream iterator in the shared static field and hooks Update, which advances it one step per
 * editor tick until it ends. Stream sends the request that GetWebRequest builds and waits for it.
 * It then fetches the first returned image URL as a texture and hands it to completeCallback,
 * while failures call failureCallback and go to OpenAiErrorHandler. The returned abort action
 * disposes whatever iterator is current, ending its pending web requests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEditor;

namespace AiToolbox.Editor {
    internal static class DalleService {
        // Hack to allow a coroutine to be executed in an editor script
        private static IEnumerator _enumerator;
        
        /// <summary>
        /// Passes a null image and mask, so GetWebRequest takes the generation path with a JSON
        /// body.
        /// </summary>
        public static Action Request(string prompt, int n, Vector2Int size, int timeout, Action<Texture2D> completeCallback, Action failureCallback, Action responseCallback) {
            return Request(prompt, n, size, null, null, timeout, completeCallback, failureCallback, responseCallback);
        }

        public static Action Request(string prompt, int n, Vector2Int size, Texture2D image, Texture2D mask, int timeout, Action<Texture2D> completeCallback, Action failureCallback, Action responseCallback) {
            // Abort unhooks the update handler and disposes the enumerator, with its web request,
            // so it acts on whichever request is current when it is invoked, not necessarily the
            // one it was returned for.
            Action abort = delegate {
                if (_enumerator != null) {
                    EditorApplication.update -= Update;
                    (_enumerator as IDisposable)?.Dispose();
                    _enumerator = null;
                }
            };
            
            // Only one request runs at a time: disposing the previous iterator ends its using
            // scopes, so its web request is disposed and its callbacks never fire.
            if (_enumerator != null) {
                EditorApplication.update -= Update;
                (_enumerator as IDisposable)?.Dispose();
                _enumerator = null;
            }
            
            var imageRequest = new ImageRequest {
                prompt = prompt,
                n = n,
                size = $"{size.x}x{size.y}"
            };
            // Creating the iterator runs none of Stream yet; the request is built and sent on the
            // first Update tick, so exceptions from GetWebRequest surface there rather than from
            // this call.
            _enumerator = Stream(imageRequest, image, mask, timeout, completeCallback, failureCallback, responseCallback);
            EditorApplication.update += Update;
            return abort;
        }
        
        private static void Update() {
            // MoveNext returning false means Stream has finished, so the handler unhooks itself
            // and clears the field for the next Request.
            if (_enumerator != null && !_enumerator.MoveNext()) {
                EditorApplication.update -= Update;
                _enumerator = null;
            }
        }
        
        private static IEnumerator Stream(
            ImageRequest imageRequest,
            Texture2D image,
            Texture2D mask,
            int timeout,
            Action<Texture2D> completeCallback,
            Action failureCallback, Action responseCallback)
        {
            // The using declaration disposes the request when the iterator finishes or is disposed
            // by abort or by a newer Request.
            using var request = GetWebRequest(imageRequest, image, mask, timeout, failureCallback);
            // Null means GetWebRequest already called failureCallback, so the iterator just ends.
            if (request == null) {
                yield break;
            }
            
            var asyncOperation = request.SendWebRequest();
            // Yielding null gives up the rest of the editor tick; Update resumes here on the next
            // one.
            while (!asyncOperation.isDone) {
                yield return null;
            }
            
            if (!string.IsNullOrEmpty(request.error)) {
                DevLog.Log($"{request.responseCode} {request.error}");
                failureCallback();
                OpenAiErrorHandler.HandleError(request);
            }
            else {
                // responseCallback fires as soon as the API call succeeds, before the image itself
                // is downloaded.
                responseCallback();
                if (request.downloadHandler.data != null) {
                    var response = JsonUtility.FromJson<CreateImageResponse>(request.downloadHandler.text);
                    DevLog.Log("Full response: " + request.downloadHandler.text.Replace('\n', ' '));
                    
                    // Only the first entry of data is downloaded, even when n asked for more
                    // images.
                    using var imageWebRequest = UnityWebRequestTexture.GetTexture(response.data[0].url);

                    DevLog.Log("Downloading image from " + response.data[0].url);
                    var imageAsyncOperation = imageWebRequest.SendWebRequest();
                    while (!imageAsyncOperation.isDone) {
                        yield return null;
                    }
                    
                    // The download is judged by result, not error, so any non-success outcome
                    // calls failureCallback before the error is reported.
                    if (imageWebRequest.result != UnityWebRequest.Result.Success) {
                        failureCallback();
                        OpenAiErrorHandler.HandleError(imageWebRequest);
                    }
                    else {
                        var content = DownloadHandlerTexture.GetContent(imageWebRequest);
                        DevLog.Log("Downloaded image from " + response.data[0].url);
                        DevLog.Log($"Image is null: {content == null}");

                        completeCallback(content);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the request; calls failureCallback and throws when no Unity account is signed in,
        /// and returns null after calling failureCallback when the auth header is rejected.
        /// </summary>
        private static UnityWebRequest GetWebRequest(ImageRequest imageRequest, Texture2D image, Texture2D mask, int timeout, Action failureCallback) {
            // The form carries the fields for the edit path; the generation path does not send it
            // and posts imageRequest as JSON instead.
            var form = new WWWForm();
            form.AddField("prompt", imageRequest.prompt);
            if (image != null) {
                DevLog.Log($"Adding image to request: {image}");
                var imageData = image.EncodeToPNG();
                form.AddBinaryData("image", imageData);
            }

            if (mask != null) {
                DevLog.Log($"Adding mask to request: {mask}");
                var maskData = mask.EncodeToPNG();
                form.AddBinaryData("mask", maskData);
            }

            form.AddField("n", imageRequest.n);
            form.AddField("size", imageRequest.size);
            form.AddField("response_format", "url");

            // Whether this is an edit depends on image alone: a mask without an image is added to
            // the form, but the form is not sent.
            var isEdit = image != null;

            var url = Settings.instance.openAiEndpoint + (isEdit ? "/v1/images/edits" : "/v1/images/generations");
            var webRequest = isEdit ? UnityWebRequest.Post(url, form) : new UnityWebRequest(url, "POST");
            webRequest.downloadHandler = new DownloadHandlerBuffer();

            if (!isEdit) {
                webRequest.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(imageRequest)));
                webRequest.SetRequestHeader("Content-Type", "application/json");
            }

            // UnityWebRequest.timeout is in seconds, and 0 leaves the request without a timeout.
            webRequest.timeout = timeout;
            
            var userName =
                UnityEditor.CloudProjectSettings.userName;
            // Without a signed-in account, failureCallback is called and an exception is thrown;
            // the request built above is not returned.
            if (string.IsNullOrEmpty(userName))
            {
                failureCallback?.Invoke();
                throw new Exception("<b>[DALL·E]</b> You must be signed in to Unity to use this feature.");
            }

            // The stored key is passed through Cipher.Reveal together with the account name, so
            // the header depends on which account is signed in.
            var apiKey = Cipher.Reveal(Settings.instance.openAiApiKey, userName);
            try
            {
                webRequest.SetRequestHeader("Authorization", "Bearer " + apiKey);
            }
            catch (Exception exception)
            {
                // A rejected header value is reported in a dialog whose message points to a key
                // entered under another Unity account; other failures only go to the console.
                if (exception.Message.ToLower().Contains("header value"))
                {
                    var errorMessage = exception.Message + 
                                       "\n\nThis error most likely means that your API key was entered under a different Unity account." +
                                       " If that's correct, please re-enter your API Key in the Project Settings or re-login with the previous Unity account." +
                                       " If the issue persists, please contact us via Discord or email.";
                    OpenAiErrorHandler.DisplayDialogComplex("Web Request Error", errorMessage, "Discord",
                        () =>
                        {
                            Application.OpenURL("https://chat.vendor.example/invite");
                        },
                        "Email",
                        () =>
                        {
                            Application.OpenURL("mailto:support@vendor.example");
                        }
                    );
                }
                else
                {
                    Debug.LogError($"<b>[DALL·E]</b> {exception.Message}");
                }

                failureCallback?.Invoke();
                // Returning null after failureCallback lets Stream end without calling it again.
                return null;
            }

            DevLog.Log("Created request to " + url);
            
            return webRequest;
        }
    }
}
