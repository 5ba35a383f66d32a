/*
 * Turns failed Azure requests into editor dialogs with explanatory text and buttons that open a
 * web page or the AI Toolbox project settings. HandleError(request) first reads the body as a
 * wrapper whose nested error carries a code, and otherwise reads it as a flat error with a status
 * code. Each shape is routed to its own typed overload. Anything that cannot be parsed falls back
 * to a dialog that shows the raw body, and the typed overloads end in that same string overload
 * when no specific case matches. HandleMaxTokensReached is a separate entry point with a fixed
 * message.
 */
using UnityEditor;
using UnityEngine;
using UnityEngine.Networking;

namespace AiToolbox.Editor
{
    internal static class AzureErrorHandler
    {
        /// <summary>
        /// Called directly rather than through HandleError; it shows a fixed explanation and a
        /// button that opens the Azure OpenAI Studio site.
        /// </summary>
        internal static void HandleMaxTokensReached()
        {
            var message =
                "Azure returned error: <b>Max tokens reached.</b>\n\n" +
                "This often means that your Azure free trial is expired or inactive.\n" +
                "In order to check for sure, please go to the <i>Azure OpenAI Studio</i> using the button below and try submitting any prompt. If you get an error there, it means your Azure instance is inactive.";

            DialogWindow.Show(DialogWindow.Severity.Error, "Azure returned error", message, new[]
            {
                new DialogWindow.Button("Dismiss"),
                new DialogWindow.Button("Azure OpenAI Studio", () => { Application.OpenURL("https://oai.azure.com/"); })
            });
        }

        /// <summary>
        /// A non-empty nested error message selects the code-based overload; otherwise the same
        /// body is parsed again as a flat error so its status code can pick the dialog.
        /// </summary>
        internal static void HandleError(UnityWebRequest request)
        {
            // The typed overloads run inside this try, so an exception anywhere in parsing or
            // routing also lands in the raw-text fallback; a null nested error or a null
            // statusCode are examples.
            try
            {
                var response =
                    JsonUtility.FromJson<AzureService.Response>(
                        request.downloadHandler.text);

                if (!string.IsNullOrEmpty(response.error.message))
                    HandleError(response.error);
                else
                    HandleError(
                        JsonUtility.FromJson<AzureService.AzureError>(request.downloadHandler
                            .text));
            }
            catch (System.Exception)
            {
                // A body that fits neither JSON shape is shown verbatim in the generic dialog.
                HandleError(request.downloadHandler.text);
            }

            // Logged after the dialog is chosen, so the raw server reply stays available in the
            // console whichever path was taken.
            Debug.Log("<b>[AI Toolbox]</b> Debug information\n" +
                      $"<i>{request.downloadHandler.text}</i>");
        }

        private static void HandleError(AzureService.Error error)
        {
            // Only the "context_length_exceeded" code gets a dedicated dialog; a null code or any
            // other code falls through to the generic message.
            if (error.code != null && error.code.Equals("context_length_exceeded"))
            {
                var message = $"Azure returned error: <b>\"{error.message}\"</b>\n";

                message +=
                    $"If you are working with long scripts, make sure the OpenAI instance has '16k' in the model name.\n" +
                    $"If the error persists, you can contact us on Discord.";

                DialogWindow.Show(DialogWindow.Severity.Error, "Azure returned error", message, new[]
                {
                    new DialogWindow.Button("Dismiss"),
                    new DialogWindow.Button("Project Settings", () =>
                    {
                        // Opens the editor's Project Settings window at the AI Toolbox page.
                        SettingsService.OpenProjectSettings("Project/AI Toolbox");
                    }),
                    new DialogWindow.Button("Message us on Discord",
                        () => { Application.OpenURL("https://discord.gg/example"); })
                });

                return;
            }

            HandleError(error.message);
        }

        private static void HandleError(AzureService.AzureError error)
        {
            // Status codes are matched by substring and checked in this order, so the first match
            // decides the dialog. For example, "401 Unauthorized" shows the unauthorized dialog
            // and returns before the 400 check runs.
            if (error.statusCode.Contains("401"))
            {
                var message = $"<b>{error.message}</b>\n\n" +
                              "This may also happen if you are logged in to Unity with a different account than the one used when entering the API key.";

                DialogWindow.Show(DialogWindow.Severity.Error, "Azure unauthorized access error", message, new[]
                {
                    new DialogWindow.Button("Dismiss"),
                    new DialogWindow.Button("Open Azure dashboard",
                        () => { Application.OpenURL("https://portal.azure.com/"); }),
                    new DialogWindow.Button("Open Project Settings",
                        () => { SettingsService.OpenProjectSettings("Project/AI Toolbox"); })
                });

                return;
            }

            // A 400 response gets a dialog listing possible causes, with buttons for the FAQ page
            // and a Discord invite.
            if (error.statusCode.Contains("400"))
            {
                var message = $"Azure returned error: <b>{error.message}</b>\n\n" +
                              "This may be caused by content being too long, an error on the Azure servers, or" +
                              " an invalid prompt (e.g. profanity).\n\nPlease check our FAQ page for this error. If the error persists, you can contact us on Discord.";

                DialogWindow.Show(DialogWindow.Severity.Error, "Azure returned error " + error.statusCode, message,
                    new[]
                    {
                        new DialogWindow.Button("Dismiss"),
                        new DialogWindow.Button("Message us on Discord",
                            () => { Application.OpenURL("https://discord.gg/example"); }),
                        new DialogWindow.Button("FAQ page",
                            () => { Application.OpenURL("https://docs.example/faq/#i-am-getting-a-http11-400-bad-request-error"); })
                    });
                
                return;
            }

            // A 404 points the user at the configured model, which is why this dialog offers the
            // Project Settings button.
            if (error.statusCode.Contains("404"))
            {
                var message = $"Azure returned error: <b>{error.message}</b>\n\nThis error usually happens when you" +
                              " are trying to use a model that is not available. For example, if you are using the GPT-4 model, you will get this error if" +
                              " you have not been given GPT-4 access.\n\nPlease check the model you are using in the AI Toolbox settings.";

                DialogWindow.Show(DialogWindow.Severity.Error, "Azure returned error " + error.statusCode, message,
                    new[]
                    {
                        new DialogWindow.Button("Dismiss"),
                        new DialogWindow.Button("Open Project Settings",
                            () => { SettingsService.OpenProjectSettings("Project/AI Toolbox"); })
                    });
                
                return;
            }

            // For a 500 response, the server's own message is appended in italics below the fixed
            // explanation.
            if (error.statusCode.Contains("500"))
            {
                var message = $"Azure servers returned error 500: <b>\"Internal Server Error\"</b>\n\n" +
                              "Cause: Issue on Azure servers.\nSolution: Retry your request after a brief wait, contact us on Discord if the issue persists.\n\n" +
                              $"<i>{error.message}</i>";

                DialogWindow.Show(DialogWindow.Severity.Error, "Azure returned error " + error.statusCode, message,
                    new[]
                    {
                        new DialogWindow.Button("Dismiss"),
                        new DialogWindow.Button("Open Azure dashboard",
                            () => { Application.OpenURL("https://portal.azure.com/"); }),
                        new DialogWindow.Button("Message us on Discord",
                            () => { Application.OpenURL("https://discord.gg/example"); })
                    });

                return;
            }

            // A 504 suggests raising the timeout, hence the settings button.
            if (error.statusCode.Contains("504"))
            {
                var message = $"Azure returned error: <b>{error.message}</b>\n\nIf this error persists, try increasing" +
                              " the timeout in the AI Toolbox settings.";

                DialogWindow.Show(DialogWindow.Severity.Error, "Azure returned error " + error.statusCode, message,
                    new[]
                    {
                        new DialogWindow.Button("Dismiss"),
                        new DialogWindow.Button("Open Settings",
                            () => { SettingsService.OpenProjectSettings("Project/AI Toolbox"); }),
                        new DialogWindow.Button("Message us on Discord",
                            () => { Application.OpenURL("https://discord.gg/example"); })
                    });

                return;
            }

            // Any status not matched above gets the generic dialog with the error's message.
            HandleError(error.message);
        }

        /// <summary>
        /// Final fallback shared by every path; it receives either an error message or the raw
        /// response body and shows it in bold.
        /// </summary>
        private static void HandleError(string error)
        {
            var message = $"Azure returned error:\n" +
                          $"<b>{error}</b>\n\nIf this error persists, please " +
                          $"contact us on Discord.";

            DialogWindow.Show(DialogWindow.Severity.Error, "Azure returned error", message,
                new[]
                {
                    new DialogWindow.Button("Dismiss"),
                    new DialogWindow.Button("Open Azure dashboard",
                        () => { Application.OpenURL("https://portal.azure.com/"); }),
                    new DialogWindow.Button("Message us on Discord",
                        () => { Application.OpenURL("https://discord.gg/example"); })
                });
        }
    }
}
