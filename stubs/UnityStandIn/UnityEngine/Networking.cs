// Stands in for Unity's UnityWebRequest over HttpClient. The body's text grows frame by frame as it
// streams; completion (isDone, error, completed) is seen on the editor loop's thread, with Unity's
// error strings. The setting STANDIN_AI_SERVICES (an address such as http://127.0.0.1:5000) sends
// the fixed AI service hosts that src/ names to the stand-in services instead.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Networking;
using UnityStandIn;

namespace UnityEngine
{
    public class AsyncOperation
    {
        private Action<AsyncOperation> _completed;

        public bool isDone { get; internal set; }

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone)
                    value(this);
                else
                    _completed += value;
            }
            remove => _completed -= value;
        }

        internal void Complete()
        {
            isDone = true;
            _completed?.Invoke(this);
        }
    }

    public sealed class WWWForm
    {
        internal readonly MultipartFormDataContent Content = new MultipartFormDataContent();

        public void AddField(string fieldName, string value)
        {
            Content.Add(new StringContent(value), fieldName);
        }

        public void AddField(string fieldName, int i)
        {
            AddField(fieldName, i.ToString());
        }

        public void AddBinaryData(string fieldName, byte[] contents)
        {
            var part = new ByteArrayContent(contents);
            part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            Content.Add(part, fieldName, "file.dat");
        }
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UploadHandler
    {
        public byte[] data { get; protected set; }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public class DownloadHandler
    {
        private readonly MemoryStream _received = new MemoryStream();

        public byte[] data => _received.ToArray();
        public string text { get; private set; } = "";

        internal void Append(byte[] bytes)
        {
            _received.Write(bytes);
            text = Encoding.UTF8.GetString(_received.GetBuffer(), 0, (int)_received.Length);
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        public static Texture2D GetContent(UnityWebRequest www)
        {
            return Texture2D.DecodePng(www.downloadHandler.data);
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerTexture() };
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            /// <summary>
            /// Unity's Result also has DataProcessingError, which this stub never gives; a failure
            /// with no status of 400 or more comes out as ConnectionError.
            /// </summary>
            Success,
            ConnectionError,
            ProtocolError
        }

        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private static readonly string[] ServiceHosts = { "api.openai.com", "api.pawan.krd", "generativelanguage.googleapis.com" };

        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private readonly Queue<byte[]> _arrived = new Queue<byte[]>();
        private UnityWebRequestAsyncOperation _operation;
        private string _finishedError;
        private bool _finished;
        private bool _aborted;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; }
        public string method { get; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public bool isDone => _operation != null && _operation.isDone;
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public Result result => !isDone ? Result.InProgress
            : error == null ? Result.Success
            : responseCode >= 400 ? Result.ProtocolError
            : Result.ConnectionError;

        public static UnityWebRequest Post(string uri, WWWForm form)
        {
            var request = new UnityWebRequest(uri, "POST")
            {
                uploadHandler = new UploadHandlerRaw(form.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult()),
                downloadHandler = new DownloadHandlerBuffer()
            };
            request._headers["Content-Type"] = form.Content.Headers.ContentType.ToString();
            return request;
        }

        public void SetRequestHeader(string name, string value)
        {
            if (value.Any(c => c > '~' || (c < ' ' && c != '\t')))
                throw new ArgumentException($"Cannot set Request Header {name} - header value contains invalid characters");
            _headers[name] = value;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Sending the same request twice is not checked in this stub; Unity throws
            // InvalidOperationException on the second send.
            _operation = new UnityWebRequestAsyncOperation();
            // In this stub, a request without a download handler gets a buffer, so downloadHandler
            // is never null after sending; Unity leaves it null and keeps no body.
            downloadHandler ??= new DownloadHandlerBuffer();
            if (timeout > 0)
                _cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            lock (EditorState.Requests)
                EditorState.Requests.Add(this);
            Task.Run(Send);
            return _operation;
        }

        public void Abort()
        {
            _aborted = true;
            _cancel.Cancel();
        }

        public void Dispose()
        {
            if (_operation != null && !_operation.isDone)
                Abort();
        }

        private async Task Send()
        {
            string finishedError = null;
            var errorBody = new MemoryStream();
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), Redirect(url));
                if (uploadHandler != null)
                    message.Content = new ByteArrayContent(uploadHandler.data);
                foreach (var (name, value) in _headers)
                {
                    if (!message.Headers.TryAddWithoutValidation(name, value))
                        message.Content?.Headers.TryAddWithoutValidation(name, value);
                }

                using var response = await Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, _cancel.Token);
                responseCode = (long)response.StatusCode;
                var failed = !response.IsSuccessStatusCode;
                await using var body = await response.Content.ReadAsStreamAsync(_cancel.Token);
                var buffer = new byte[16384];
                int read;
                while ((read = await body.ReadAsync(buffer, _cancel.Token)) > 0)
                {
                    // An error answer is seen whole, together with its error, as Unity shows it.
                    if (failed)
                        errorBody.Write(buffer, 0, read);
                    else
                        lock (_arrived)
                            _arrived.Enqueue(buffer[..read]);
                }

                if (failed)
                    finishedError = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
            }
            catch (OperationCanceledException)
            {
                finishedError = _aborted ? "Request aborted" : "Request timeout";
            }
            catch (HttpRequestException)
            {
                finishedError = "Cannot connect to destination host";
            }
            catch (IOException)
            {
                finishedError = "Receiving data failed";
            }

            lock (_arrived)
            {
                _arrived.Enqueue(errorBody.ToArray());
                _finishedError = finishedError;
                _finished = true;
            }
        }

        /// <summary>
        /// One editor frame: the body received since the last frame is appended, and a finished
        /// request completes. Returns true once it has completed.
        /// </summary>
        internal bool Update()
        {
            bool finished;
            lock (_arrived)
            {
                while (_arrived.Count > 0)
                    downloadHandler.Append(_arrived.Dequeue());
                finished = _finished;
            }

            if (!finished)
                return false;
            error = _finishedError;
            _operation.Complete();
            return true;
        }

        private static Uri Redirect(string address)
        {
            var uri = new Uri(address);
            var services = Environment.GetEnvironmentVariable("STANDIN_AI_SERVICES");
            var isService = ServiceHosts.Contains(uri.Host) || uri.Host.EndsWith(".openai.azure.com");
            return isService && !string.IsNullOrEmpty(services) ? new Uri(services.TrimEnd('/') + uri.PathAndQuery) : uri;
        }
    }
}
