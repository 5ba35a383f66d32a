// Stand-in for the OpenAI / Azure OpenAI / Gemini / DALL·E web services, used when those services
// can't be reached. An ASP.NET Core minimal API on 127.0.0.1 with the paths, key checks, bodies and
// error bodies the editor's clients expect. Rules:
// - keys are checked in shape only: OpenAI "Bearer sk-…" (proxy path "pk-…"), Azure a non-empty
//   "api-key", Gemini "key=AIza…"; otherwise the service's own error status and body;
// - the chat reply is computed from the last user message (see Replies.cs): no canned answers, no
//   randomness;
// - OpenAI streams the reply as flushed "data:" events, one event per write; Azure and Gemini answer
//   with one body in one write;
// - images are computed from the prompt (see Images.cs), kept in memory and served by this service.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AiServices
{
    /// <summary>
    /// Serves chat and image endpoints on loopback. The handlers share one counter that numbers
    /// chat and image ids, and a store of generated PNGs that the image-file route reads back by
    /// id.
    /// </summary>
    public sealed class StandInServices : IDisposable
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        private readonly WebApplication _app;
        private readonly ConcurrentDictionary<string, byte[]> _images = new ConcurrentDictionary<string, byte[]>();
        private int _nextId;

        private StandInServices(int port)
        {
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
            {
                // No config file watching and no appsettings.json picked up from the current folder.
                Args = new[] { "--hostBuilder:reloadConfigOnChange=false" },
                ContentRootPath = AppContext.BaseDirectory
            });
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));

            _app = builder.Build();
            _app.MapPost("/v1/chat/completions", context => OpenAiChat(context, "sk-"));
            _app.MapPost("/pai-001-light-beta/v1/chat/completions", context => OpenAiChat(context, "pk-"));
            _app.MapPost("/openai/deployments/{deployment}/chat/completions", AzureChat);
            _app.MapPost("/v1beta/models/{modelAndMethod}", GeminiGenerate);
            _app.MapPost("/v1/images/generations", context => ImageRequest(context, false));
            _app.MapPost("/v1/images/edits", context => ImageRequest(context, true));
            _app.MapGet("/v1/images/files/{id}.png", ImageFile);

            Task.Run(() => _app.StartAsync()).GetAwaiter().GetResult();

            var addresses = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses;
            Address = addresses.First().TrimEnd('/');
        }

        /// <summary>The bound address, e.g. "http://127.0.0.1:43123", without a trailing slash.</summary>
        public string Address { get; }

        /// <summary>Starts the services on http://127.0.0.1:{port} (0 = any free port) and returns once listening.</summary>
        public static StandInServices Start(int port = 0)
        {
            return new StandInServices(port);
        }

        public void Dispose()
        {
            Task.Run(async () =>
            {
                await _app.StopAsync();
                await _app.DisposeAsync();
            }).GetAwaiter().GetResult();
        }

        private async Task OpenAiChat(HttpContext context, string keyPrefix)
        {
            if (!HasOpenAiKey(context, keyPrefix))
            {
                await WriteOpenAiKeyError(context);
                return;
            }

            var body = await ReadJson(context);
            if (body == null)
                return;

            // Any model name is accepted and echoed back, unlike the OpenAI API, which rejects
            // unknown models; the reply also has no usage block, which the real response carries.
            var model = GetString(body.Value, "model") ?? "";
            var reply = Replies.For(LastUserMessage(body.Value));
            var id = "chatcmpl-" + Interlocked.Increment(ref _nextId);
            var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            var stream = body.Value.TryGetProperty("stream", out var streamValue) && streamValue.ValueKind == JsonValueKind.True;
            if (!stream)
            {
                await WriteJson(context, 200, new
                {
                    id,
                    @object = "chat.completion",
                    created,
                    model,
                    choices = new[]
                    {
                        new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" }
                    }
                });
                return;
            }

            context.Response.StatusCode = 200;
            context.Response.ContentType = "text/event-stream";
            context.Response.Headers.CacheControl = "no-cache";
            var aborted = context.RequestAborted;
            var first = true;
            foreach (var chunk in Replies.Chunks(reply))
            {
                // Chunks are paced by a fixed 15 ms delay, not by the time the text takes to
                // generate.
                if (!first)
                    await Task.Delay(15, aborted);
                first = false;

                var json = JsonSerializer.Serialize(new
                {
                    id,
                    @object = "chat.completion.chunk",
                    created,
                    model,
                    choices = new[]
                    {
                        new { index = 0, delta = new { content = chunk }, finish_reason = (string)null }
                    }
                }, JsonOptions);

                // The client splits the stream at "data: ", so that text must not appear inside an event.
                await WriteEvent(context, json.Replace("data: ", "data\\u003A "), aborted);
            }

            await WriteEvent(context, "[DONE]", aborted);
        }

        private async Task AzureChat(HttpContext context)
        {
            // Any non-empty api-key passes, and the api-version query parameter, which the real
            // Azure service requires, is not checked.
            if (string.IsNullOrWhiteSpace(context.Request.Headers["api-key"].ToString()))
            {
                await WriteJson(context, 401, new
                {
                    statusCode = 401,
                    message = "Unauthorized. Access token is missing, invalid, audience is incorrect (https://cognitiveservices.azure.com), or have expired."
                });
                return;
            }

            var body = await ReadJson(context);
            if (body == null)
                return;

            var reply = Replies.For(LastUserMessage(body.Value));
            await WriteJson(context, 200, new
            {
                id = "chatcmpl-" + Interlocked.Increment(ref _nextId),
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model = (string)context.Request.RouteValues["deployment"],
                choices = new[]
                {
                    new { index = 0, finish_reason = "stop", message = new { role = "assistant", content = reply } }
                }
            });
        }

        private async Task GeminiGenerate(HttpContext context)
        {
            var modelAndMethod = (string)context.Request.RouteValues["modelAndMethod"] ?? "";
            // Only generateContent is served: streamGenerateContent, which Gemini offers, gets a
            // bare 404 here, and the model name is never checked.
            if (!modelAndMethod.EndsWith(":generateContent", StringComparison.Ordinal))
            {
                context.Response.StatusCode = 404;
                return;
            }

            var key = context.Request.Query["key"].ToString();
            // Any key beginning "AIza" passes, whereas Gemini checks the key itself.
            if (!key.StartsWith("AIza", StringComparison.Ordinal))
            {
                await WriteJson(context, 400, new
                {
                    error = new
                    {
                        code = 400,
                        message = "API key not valid. Please pass a valid API key.",
                        status = "INVALID_ARGUMENT",
                        details = new[]
                        {
                            new Dictionary<string, string>
                            {
                                ["@type"] = "type.googleapis.com/google.rpc.ErrorInfo",
                                ["reason"] = "API_KEY_INVALID",
                                ["domain"] = "googleapis.com"
                            }
                        }
                    }
                });
                return;
            }

            var body = await ReadJson(context);
            if (body == null)
                return;

            var contents = body.Value.TryGetProperty("contents", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().ToList()
                : new List<JsonElement>();
            var reply = Replies.For(contents.Where(c => GetString(c, "role") == "user").Select(PartsText).LastOrDefault() ?? "");

            await WriteJson(context, 200, new
            {
                candidates = new[]
                {
                    new
                    {
                        content = new { parts = new[] { new { text = reply } }, role = "model" },
                        finishReason = "STOP",
                        index = 0,
                        safetyRatings = new[] { new { category = "HARM_CATEGORY_DANGEROUS_CONTENT", probability = "NEGLIGIBLE" } }
                    }
                }
            });
        }

        private async Task ImageRequest(HttpContext context, bool edit)
        {
            if (!HasOpenAiKey(context, "sk-"))
            {
                await WriteOpenAiKeyError(context);
                return;
            }

            byte[] png;
            if (edit)
            {
                var form = await context.Request.ReadFormAsync(context.RequestAborted);
                // Any "WxH" size is taken, while DALL·E accepts only a fixed set of sizes; n and
                // response_format are ignored, so every request gets exactly one URL, where the
                // real API can return several images or base64 data.
                var (width, height) = Images.ParseSize(form["size"].ToString());
                png = Images.Edit(form["prompt"].ToString(), await ReadFile(form.Files["image"]), await ReadFile(form.Files["mask"]), width, height);
            }
            else
            {
                var body = await ReadJson(context);
                if (body == null)
                    return;

                var (width, height) = Images.ParseSize(GetString(body.Value, "size"));
                png = Images.Generate(GetString(body.Value, "prompt") ?? "", width, height);
            }

            var id = "img-" + Interlocked.Increment(ref _nextId);
            _images[id] = png;
            // The PNG stays in memory until the service is disposed and is served from this local
            // address; the real service's URLs point at its own storage and expire.
            var data = new[] { new { url = $"{Address}/v1/images/files/{id}.png" } };
            await WriteJson(context, 200, new { created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), data });
        }

        private async Task ImageFile(HttpContext context)
        {
            if (!_images.TryGetValue((string)context.Request.RouteValues["id"] ?? "", out var png))
            {
                context.Response.StatusCode = 404;
                return;
            }

            context.Response.ContentType = "image/png";
            context.Response.ContentLength = png.Length;
            await context.Response.Body.WriteAsync(png, context.RequestAborted);
        }

        private static bool HasOpenAiKey(HttpContext context, string prefix)
        {
            var key = BearerKey(context);
            // Only the shape is checked, so any prefix followed by at least one character passes,
            // unlike OpenAI, which rejects keys that are not issued to an account.
            return key.Length > prefix.Length && key.StartsWith(prefix, StringComparison.Ordinal);
        }

        private static string BearerKey(HttpContext context)
        {
            var header = context.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring("Bearer ".Length).Trim() : header.Trim();
        }

        private static Task WriteOpenAiKeyError(HttpContext context)
        {
            var key = BearerKey(context);
            var masked = key.Length > 7 ? key.Substring(0, 3) + new string('*', key.Length - 7) + key.Substring(key.Length - 4) : key;
            return WriteJson(context, 401, new
            {
                error = new
                {
                    message = $"Incorrect API key provided: {masked}. You can find your API key at https://platform.openai.com/account/api-keys.",
                    type = "invalid_request_error",
                    param = (string)null,
                    code = "invalid_api_key"
                }
            });
        }

        private static Task WriteInvalidRequest(HttpContext context, string message)
        {
            return WriteJson(context, 400, new
            {
                error = new { message, type = "invalid_request_error", param = (string)null, code = (string)null }
            });
        }

        /// <summary>Reads the body as JSON; on failure answers 400 and returns null.</summary>
        private static async Task<JsonElement?> ReadJson(HttpContext context)
        {
            try
            {
                using var document = await JsonDocument.ParseAsync(context.Request.Body, default, context.RequestAborted);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                    return document.RootElement.Clone();
            }
            catch (JsonException)
            {
            }

            await WriteInvalidRequest(context, "We could not parse the JSON body of your request.");
            return null;
        }

        private static async Task<byte[]> ReadFile(IFormFile file)
        {
            if (file == null)
                return null;

            using var memory = new MemoryStream();
            await file.CopyToAsync(memory);
            return memory.ToArray();
        }

        /// <summary>Writes the whole body in one write.</summary>
        private static async Task WriteJson(HttpContext context, int status, object value)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength = bytes.Length;
            await context.Response.Body.WriteAsync(bytes, context.RequestAborted);
        }

        /// <summary>Writes one whole server-sent event and flushes it.</summary>
        private static async Task WriteEvent(HttpContext context, string data, CancellationToken aborted)
        {
            var bytes = Encoding.UTF8.GetBytes("data: " + data + "\n\n");
            await context.Response.Body.WriteAsync(bytes, aborted);
            await context.Response.Body.FlushAsync(aborted);
        }

        private static string GetString(JsonElement element, string name)
        {
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }

        private static string PartsText(JsonElement content)
        {
            if (content.ValueKind != JsonValueKind.Object || !content.TryGetProperty("parts", out var parts) || parts.ValueKind != JsonValueKind.Array)
                return "";

            return string.Concat(parts.EnumerateArray().Select(p => GetString(p, "text")));
        }

        private static string LastUserMessage(JsonElement body)
        {
            return body.TryGetProperty("messages", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().Where(m => GetString(m, "role") == "user").Select(m => GetString(m, "content")).LastOrDefault() ?? ""
                : "";
        }
    }
}
