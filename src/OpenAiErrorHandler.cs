/*
 * Turns failed OpenAI requests into editor dialogs that explain the likely cause and offer buttons
 * for settings, account pages or help links. A failed web request enters through
 * HandleError(UnityWebRequest), which tries to read the JSON body. A structured error with a
 * message goes to the overload taking ChatGptService.Error, which picks a dialog by error code,
 * type or message text. Anything else goes to the string overload, which picks a dialog by the
 * HTTP status number found in the text. HandleMaxTokensReached shows one fixed dialog, and
 * DisplayDialogComplex wraps Unity's three-button native dialog, passing the buttons in a
 * platform-dependent order and mapping the answer back.
 */
using System;
using UnityEditor;
using UnityEngine;
using UnityEngine.Networking;

namespace AiToolbox.Editor
{
    internal static class OpenAiErrorHandler
    {
        /// <summary>
        /// The native dialog returns 0 for the first button passed, 1 for the second and 2 for the
        /// third. On the Windows editor the buttons go in as (button1, OK, button2), elsewhere as
        /// (button1, button2, OK), and the switch maps the index back. For example, index 2 runs
        /// action2 on Windows but does nothing elsewhere, where it is OK. OK never runs an action,
        /// and a null action is skipped.
        /// </summary>
        internal static void DisplayDialogComplex(string title, string message, string button1, Action action1,
            string button2, Action action2)
        {
            var isWindows = Application.platform == RuntimePlatform.WindowsEditor;

            var option = EditorUtility.DisplayDialogComplex(title, message, button1, isWindows ? "OK" : button2,
                isWindows ? button2 : "OK");

            switch (option)
            {
                case 0:
                    action1?.Invoke();
                    break;
                case 1:
                    if (!isWindows)
                    {
                        action2?.Invoke();
                    }

                    break;
                case 2:
                    if (isWindows)
                    {
                        action2?.Invoke();
                    }

                    break;
            }
        }

        /// <summary>
        /// Shows a fixed error dialog. Dismiss runs no action, and the other two buttons only open
        /// web pages.
        /// </summary>
        internal static void HandleMaxTokensReached()
        {
            var message = "OpenAI returned error: <b>Max tokens reached.</b>\n\n" +
                          "This often means that your OpenAI free trial is expired or inactive.\n" +
                          "In order to check for sure, please go to the <i>OpenAI Playground</i> using the button below and try submitting any prompt. If you get an error there, it means OpenAI requires you to provide billing details, which can be done in the <i>OpenAI Dashboard</i>.\n\n" +
                          "Please use the button below to see other ways to fix this issue.";

            DialogWindow.Show(DialogWindow.Severity.Error, "ChatGPT returned error", message, new[]
            {
                new DialogWindow.Button("Dismiss"),
                new DialogWindow.Button("OpenAI Playground",
                    () => { Application.OpenURL("https://platform.openai.com/playground"); }),
                new DialogWindow.Button("How to fix",
                    () =>
                    {
                        Application.OpenURL(
                            "https://docs.example/faq/#openai-api-free-trial-has-ended-or-inactive");
                    })
            });
        }

        internal static void HandleError(UnityWebRequest request)
        {
            try
            {
                // JsonUtility.FromJson throws on text that is not valid JSON. That exception, or
                // any other raised while reading the body, drops to the catch, which falls back to
                // the request's own error string.
                var response = JsonUtility.FromJson<ChatGptService.Response>(request.downloadHandler.text);
                // A parsed body whose error message is empty is passed on as raw text, so the
                // status-number checks still run on it.
                if (!string.IsNullOrEmpty(response.error.message))
                {
                    HandleError(response.error);
                }
                else
                {
                    HandleError(request.downloadHandler.text);
                }

                // The raw body is logged after the dialog is shown on both paths that do not
                // throw; the catch path logs nothing.
                Debug.Log($"<b>[AI Toolbox]</b> Debug information\n<i>{request.downloadHandler.text}</i>");
            }
            catch (Exception)
            {
                HandleError(request.error);
            }
        }

        /// <summary>
        /// Each branch finds its status number anywhere in the text with Contains, tested in the
        /// order 401, 400, 404, 429, 500, 504, and the first match wins. Text such as "HTTP/1.1 400
        /// Bad Request" takes the 400 branch, while text holding both "401" and "500" takes the 401
        /// branch. Text that matches none of them gets the generic dialog.
        /// </summary>
        private static void HandleError(string error)
        {
            if (error.Contains("401"))
            {
                var message =
                    "<b>Invalid API key.</b> " +
                    "Ensure the correct API key and requesting organization are being used." +
                    "\n\nThis can also happen if you are logged in to Unity with a different account than the one you used when entering the API key.";

                // Every dialog in this method starts with Dismiss, which runs no action. The other
                // buttons open a web page or the project settings page at the path given to
                // SettingsService.
                DialogWindow.Show(DialogWindow.Severity.Error, "Server returned error", message, new[]
                {
                    new DialogWindow.Button("Dismiss"),
                    new DialogWindow.Button("Open OpenAI API keys page",
                        () => { Application.OpenURL("https://platform.openai.com/account/api-keys"); }),
                    new DialogWindow.Button("Open Project Settings",
                        () => { SettingsService.OpenProjectSettings("Project/AI Toolbox"); })
                });
            }
            else if (error.Contains("400")) //Bad request
            {
                // This message embeds the raw error text in bold, as the 404, 429, 504 and
                // fallback messages do. The 401 and 500 messages use fixed text only.
                var message = $"Server returned error: <b>{error}</b>\n\n" +
                              "This may be caused by content being too long, an error on the OpenAI servers, or an invalid prompt (e.g. profanity).\n\n" +
                              "If you are editing or generating a long script with ChatGPT, make sure to use 'GPT-3.5' with the latest model version and 'Extended Context' enabled in Project Settings.\n\n" +
                              "If you are using a proxy server, may mean that the proxy server is currently not working.\n\n" +
                              "Please check our FAQ page for this error. If the error persists, you can contact us on Discord.";

                DialogWindow.Show(DialogWindow.Severity.Error, "Server returned error", message, new[]
                {
                    new DialogWindow.Button("Dismiss"),
                    new DialogWindow.Button("Message us on Discord",
                        () => { Application.OpenURL("https://discord.gg/EXAMPLE"); }),
                    new DialogWindow.Button("FAQ page",
                        () =>
                        {
                            Application.OpenURL(
                                "https://docs.example/faq/#i-am-getting-a-http11-400-bad-request-error");
                        })
                });
            }
            else if (error.Contains("404"))
            {
                var message = $"Server returned error: <b>{error}</b>\n\nThis error usually happens when you are trying to use a model that is not available. For example, if you are using the GPT-4 model, you will get this error if you have not been given GPT-4 access.\n\nPlease check the model you are using in the AI Toolbox settings.";

                DialogWindow.Show(DialogWindow.Severity.Error,
                    "Server returned error", message, new[]
                    {
                        new DialogWindow.Button("Dismiss"),
                        new DialogWindow.Button("Open Project Settings",
                            () => { SettingsService.OpenProjectSettings("Project/AI Toolbox"); })
                    });
            }
            else if (error.Contains("429"))
            {
                var message = $"OpenAI Error: <b>{error}</b>\n\nIf this happens repeatedly, " +
                              "it means that your OpenAI free trial is expired or inactive.\n\n" +
                              "In order to check for sure, please go to the OpenAI Playground using the button below and try submitting any prompt. If you get an error there, it means your account requires you to set up a paid account in OpenAI Dashboard.\n\n" +
                              "If the error persists, please contact us on Discord.";

                DialogWindow.Show(DialogWindow.Severity.Error, "Server returned error", message, new[]
                {
                    new DialogWindow.Button("Dismiss"),
                    new DialogWindow.Button("Open OpenAI Playground", () =>
                    {
                        Application.OpenURL("https://platform.openai.com/playground");
                    }),
                    new DialogWindow.Button("Open OpenAI Dashboard", () =>
                    {
                        Application.OpenURL("https://platform.openai.com/account/billing/overview");
                    }),
                    new DialogWindow.Button("Message us on Discord",
                        () => { Application.OpenURL("https://discord.gg/EXAMPLE"); })
                });
            }
            else if (error.Contains("500"))
            {
                // The 500 text is fixed and does not include the server's reply.
                var message = "OpenAI servers returned error 500: <b>\"Internal Server Error\"</b>\n\n" +
                              "Cause: Issue on OpenAI servers.\n" +
                              "Solution: Retry your request after a brief wait, contact us on Discord if the issue persists.";

                DialogWindow.Show(DialogWindow.Severity.Error,
                    "Server returned error", message, new[]
                    {
                        new DialogWindow.Button("Dismiss"),
                        new DialogWindow.Button("Open OpenAI status page",
                            () => { Application.OpenURL("https://status.openai.com/"); }),
                        new DialogWindow.Button("Message us on Discord",
                            () => { Application.OpenURL("https://discord.gg/EXAMPLE"); })
                    });
            }
            else if (error.Contains("504"))
            {
                // 504 is tested after 500, so text containing both numbers shows the 500 dialog
                // instead.
                var message = $"Server returned error: <b>{error}</b>\n\n" +
                              "If this error persists, try increasing the timeout in the AI Toolbox settings.";

                DialogWindow.Show(DialogWindow.Severity.Error,
                    "Server returned error", message, new[]
                    {
                        new DialogWindow.Button("Dismiss"),
                        new DialogWindow.Button("Open Settings",
                            () => { SettingsService.OpenProjectSettings("Project/AI Toolbox"); }),
                        new DialogWindow.Button("Message us on Discord",
                            () => { Application.OpenURL("https://discord.gg/EXAMPLE"); })
                    });
            }
            else
            {
                // Reached by any text without one of the six numbers, including empty text.
                var message = $"Server returned error: <b>{error}</b>\n" +
                              "If this error persists, please contact us on Discord.";

                DialogWindow.Show(DialogWindow.Severity.Error,
                    "Server returned error", message, new[]
                    {
                        new DialogWindow.Button("Dismiss"),
                        new DialogWindow.Button("Open OpenAI status page",
                            () => { Application.OpenURL("https://status.openai.com/"); }),
                        new DialogWindow.Button("Message us on Discord",
                            () => { Application.OpenURL("https://discord.gg/EXAMPLE"); })
                    });
            }
        }

        /// <summary>
        /// Chooses one of three dialogs. The message always starts with the server's message in
        /// quotes followed by a newline, and each branch appends its own advice. Code and type are
        /// null-checked before comparing, so an error missing those fields falls through to the
        /// later tests.
        /// </summary>
        private static void HandleError(ChatGptService.Error error)
        {
            var message = $"OpenAI returned error: <b>\"{error.message}\"</b>\n";
            // Equals needs an exact, case-sensitive match on the code.
            if (error.code != null && error.code.Equals("context_length_exceeded"))
            {
                message +=
                    "If you are editing or generating a long script, make sure to use <i>'GPT-3.5'</i> with the latest model version and <i>'Extended Context'</i> enabled in Project Settings." +
                    "\n\n" +
                    "If you are using proxy server, it may mean that the proxy server is currently not working." +
                    "\n\n" +
                    "If the error persists, you can contact us on Discord.";

                DialogWindow.Show(DialogWindow.Severity.Error, "OpenAI returned error", message, new[]
                {
                    new DialogWindow.Button("Dismiss"),
                    new DialogWindow.Button("Project Settings",
                        () => { SettingsService.OpenProjectSettings("Project/AI Toolbox"); }),
                    new DialogWindow.Button("Message us on Discord",
                        () => { Application.OpenURL("https://discord.gg/EXAMPLE"); })
                });
            }
            else if ((error.type != null && error.type.Equals("insufficient_quota")) ||
                     (error.message != null && error.message.ToLower().Contains("exceeded your current quota")))
            {
                // The quota case matches on type "insufficient_quota" or, failing that, on the
                // lowercased message containing "exceeded your current quota". A quota error
                // without a type therefore still lands here.
                message +=
                    "Most likely, your OpenAI free trial is expired or inactive.\n\n" +
                    "In order to check for sure, please go to the <i>OpenAI Playground</i> using the button below and try submitting any prompt. If you get an error there, it means your OpenAI requires you to provide billing details in <i>OpenAI Dashboard</i>.\n\n" +
                    "Please use the <i>\"FAQ page\"</i> button below to see other ways to fix this issue.";

                DialogWindow.Show(DialogWindow.Severity.Error, "OpenAI returned error", message, new[]
                {
                    new DialogWindow.Button("Dismiss"),
                    new DialogWindow.Button("OpenAI Playground",
                        () => { Application.OpenURL("https://platform.openai.com/playground"); }),
                    new DialogWindow.Button("OpenAI Dashboard",
                        () => { Application.OpenURL("https://platform.openai.com/account/billing/overview"); }),
                    new DialogWindow.Button("FAQ page",
                        () =>
                        {
                            Application.OpenURL(
                                "https://docs.example/faq/#openai-api-free-trial-has-ended-or-inactive");
                        })
                });
            }
            else
            {
                // The message already ends with a newline, so this adds a blank line before the
                // closing sentence. Only this dialog passes the extra 120f argument to
                // DialogWindow.Show.
                message += "\nIf the error persists, please contact us on Discord.";
                DialogWindow.Show(DialogWindow.Severity.Error, "OpenAI returned error", message, new[]
                {
                    new DialogWindow.Button("Dismiss"),
                    new DialogWindow.Button("Project Settings",
                        () => { SettingsService.OpenProjectSettings("Project/AI Toolbox"); }),
                    new DialogWindow.Button("FAQ page",
                        () => { Application.OpenURL("https://docs.example/faq/"); }),
                    new DialogWindow.Button("Message us on Discord",
                        () => { Application.OpenURL("https://discord.gg/EXAMPLE"); })
                }, 120f);
            }
        }
    }
}
