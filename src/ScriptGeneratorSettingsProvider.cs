using System.Linq;
using UnityEditor;
using UnityEngine;

namespace AiToolbox.Editor
{
    /// <summary>
    /// Provides access to settings in the editor.
    /// </summary>
    internal sealed class ScriptGeneratorSettingsProvider : SettingsProvider
    {
        const string PackageName = "AI Toolbox with ChatGPT, DALL·E, Whisper, Gemini etc";

        const string EncryptionTooltip = "AI Toolbox encrypts your key and stores it in the 'UserSettings' directory of this project. However, purely client-side encryption cannot be completely secure.\n" +
            "When sharing your project with others, be sure to exclude the 'UserSettings' directory to prevent unauthorized use of your API key.";
        
        GuidingPrompts _guidingPrompts;
        ChatTestQuery _openaiTestQuery;
        ChatTestQuery _azureTestQuery;
        ChatTestQuery _geminiTestQuery;

        int _selectedTab = EditorPrefsService.GetSettingsChatbotTab();
        
        // Help box with rich text
        readonly GUIStyle _richTextHelpBox = new GUIStyle(EditorStyles.helpBox)
        {
            richText = true,
            wordWrap = true
        };
        
        // Label with rich text
        readonly GUIStyle _richTextLabel = new GUIStyle(EditorStyles.wordWrappedLabel)
        {
            richText = true
        };
        
        // Mini-button with rich text
        readonly GUIStyle _richButtonStyle = new GUIStyle(EditorStyles.miniButton)
        {
            richText = true
        };

        ScriptGeneratorSettingsProvider() : base("Project/AI Toolbox", SettingsScope.Project, new[]
            {
                "AiToolbox", "AI", "Toolbox",
                "ChatGPT", "GPT", "OpenAI", "ScriptGenerator",
                "Dall-E", "Dalle", "DALL·E", "prompt",
                "Gemini", "PaLM", "Bard",
                "Google Cloud", "Vertex AI", "Google", "Cloud", "SDK",
                "Chatbot",
                "Azure", "Azure SDK", "Azure Chatbot", "Azure ChatGPT", "Azure Chat GPT", "Azure Chatbot GPT", "Azure Chat GPT",
            })
        {

        }

        public override void OnGUI(string search)
        {
            if (!UnityVersionCheck()) return;
            
            // Get a reference to the settings object
            Settings settings = Settings.instance;
            
            // Check if the user is signed in to Unity
            var unityUserName = CloudProjectSettings.userName;
            if (string.IsNullOrEmpty(unityUserName))
            {
                EditorGUILayout.HelpBox("You must be signed in to Unity to use this feature.", MessageType.Error);
                return;
            }
            
            // Expose all settings
            var apiKey = string.IsNullOrEmpty(settings.openAiApiKey) ? "" : Cipher.Reveal(settings.openAiApiKey, unityUserName);
            var proxyApiKey = string.IsNullOrEmpty(settings.openAiProxyApiKey) ? "" : Cipher.Reveal(settings.openAiProxyApiKey, unityUserName);
            var apiEndpoint = settings.openAiEndpoint;
            var chatgptModel = settings.chatGptModel;
            var gpt35ModelVersion = settings.chatGpt35ModelVersion;
            var gpt4ModelVersion = settings.chatGpt4ModelVersion;
            var gpt4TurboModelVersion = settings.chatGpt4TurboModelVersion;
            var useModelVariant16KContext = settings.useModelVariant16KTokens;

            var azureApiKey = string.IsNullOrEmpty(settings.azureApiKey) ? "" : Cipher.Reveal(settings.azureApiKey, unityUserName);
            var azureRegion = settings.azureRegion;
            var azureEndpoint = settings.azureEndpoint;
            var azureDeploymentName = settings.azureDeploymentName;

            var geminiApiKey = string.IsNullOrEmpty(settings.geminiApiKey) ? "" : Cipher.Reveal(settings.geminiApiKey, unityUserName);
            var geminiModel = settings.geminiModel;
            
            var temperature = settings.temperature;
            var useTimeout = settings.useTimeout;
            var timeout = settings.timeout;
            var path = settings.path;
            var showInspectorButton = settings.showInspectorButton;
            var autoAcceptNewScripts = settings.autoAcceptNewScripts;
            var autoAcceptEdits = settings.autoAcceptEdits;
            var showWarningWhenOverwriting = settings.showWarningWhenOverwriting;
            var showWarningWhenDeleting = settings.showWarningWhenDeleting;

            // Calculate the width of the settings panel
            float panelWidth = GetPanelWidth();
            float generalFieldWidth = panelWidth - EditorGUIUtility.labelWidth - 16;
            var generalFieldWidthOption = GUILayout.Width(generalFieldWidth);
            var halfGeneralFieldWidthOption = GUILayout.Width(generalFieldWidth / 2 - 1);
            
            // Chatbot backends
            EditorGUILayout.LabelField("Here you can configure each AI backend / chatbot. The currently used chatbot is always set in the <b>Settings</b> section of the <b>Generate</b> and <b>Chat</b> windows.",
                _richTextHelpBox);
            
            // Save indent level
            var defaultIndentLevel = EditorGUI.indentLevel;
            
            EditorGUI.BeginChangeCheck();

            // Create the toolbar with three tabs
            string[] toolbarTitles = { Chatbot.ChatGpt.Name(), Chatbot.Azure.Name(),  Chatbot.Gemini.Name() };
            _selectedTab = GUILayout.Toolbar(_selectedTab, toolbarTitles, new GUIStyle("LargeButton"));
            EditorGUILayout.Space(-5);

            EditorGUILayout.BeginVertical(EditorStyles.helpBox);
            // Display content based on the selected tab
            switch (_selectedTab)
            {
                // ChatGPT tab
                case 0:
                    // Show endpoint field, and two buttons to quickly set official and proxy endpoints
                    EditorGUILayout.BeginHorizontal();
                    EditorGUILayout.LabelField(new GUIContent("Endpoint", "The base URL for the OpenAI API. This can be changed to use a proxy server for all requests."), GUILayout.Width(EditorGUIUtility.labelWidth - 1));
                    apiEndpoint = EditorGUILayout.TextField(apiEndpoint);
                    if (GUILayout.Button(new GUIContent("Reset", "Use the direct URL for the OpenAI API. This is the default and recommended option."), EditorStyles.miniButton))
                        apiEndpoint = "https://api.openai.com";
                    if (GUILayout.Button(new GUIContent("Use Proxy Server", "Use the PawanKrd URL for the OpenAI API."), EditorStyles.miniButton))
                        apiEndpoint = "https://api.pawan.krd";
                    EditorGUILayout.EndHorizontal();

                    if (Settings.IsPawanKrdServer)
                    {
                        EditorGUILayout.HelpBox("A proxy server is used for all requests. The proxy server is slower, it may be unavailable at times and is not guaranteed to be stable.\n" +
                            "To check the status of the proxy server, use the button below and look for \"Chat Completion API (OpenAI Models)\".", MessageType.Warning, false);
                        
                        EditorGUILayout.BeginHorizontal();
                        GUILayout.Space(EditorGUIUtility.labelWidth);
                        if (GUILayout.Button("Proxy Server Status", EditorStyles.miniButton))
                            Application.OpenURL("https://status.pawan.krd/status/api");
                        EditorGUILayout.EndHorizontal();
                    }

                    EditorGUILayout.BeginHorizontal();
                    // Show the API key field
                    if (Settings.IsOpenAiServer) apiKey = EditorGUILayout.TextField("API Key", apiKey);
                    else proxyApiKey = EditorGUILayout.TextField("API Key (proxy server)", proxyApiKey);
                    // Info icon with tooltip text on how encryption is handled
                    Rect iconRect = GUILayoutUtility.GetRect(20, 20, GUILayout.ExpandWidth(false));
                    GUIContent iconContent = EditorGUIUtility.IconContent("Info");
                    iconContent.tooltip = EncryptionTooltip;
                    GUI.Button(iconRect, iconContent, EditorStyles.label);
                    EditorGUILayout.EndHorizontal();

                    // Check if the API key is valid. If not, show a message.
                    if ((Settings.IsOpenAiServer && !string.IsNullOrEmpty(apiKey)) || (Settings.IsPawanKrdServer && !string.IsNullOrEmpty(proxyApiKey)))
                    {
                        // Select 'sk-' for openai and 'pk-' for pawankrd
                        var startswith = Settings.IsOpenAiServer ? "sk-" : "pk-";
                        if (!apiKey.StartsWith(startswith) && !proxyApiKey.StartsWith(startswith))
                        {
                            EditorGUILayout.HelpBox("The API key must start with '" + startswith + "'. Please make sure you are using the correct key for the server. Note that the API key is different for the official and proxy servers.", MessageType.Error, false);
                        }
                    }
            
                    if (Settings.IsPawanKrdServer)
                    {
                        if (!Settings.PawanKeyOk)
                        {
                            EditorGUILayout.BeginHorizontal();
                            // Display a box below the API key field with a button to join the Discord server
                            EditorGUILayout.Space(15);
                            EditorGUILayout.BeginVertical(EditorStyles.helpBox);
                            EditorGUILayout.LabelField("To use this proxy of the OpenAI API, you can use the following steps:\n" +
                                                       "  1. Join the Discord server using the button below.\n" +
                                                       "  2. Get your API key from the #Bot channel by sending /key command.\n" +
                                                       "  3. Copy the key and paste it in the API Key field above.", EditorStyles.wordWrappedLabel);
                    
                            EditorGUILayout.BeginHorizontal();
                            GUILayout.Space(20);
                            if (GUILayout.Button("Join Discord Server", EditorStyles.miniButton))
                            {
                                Application.OpenURL("https://discord.pawan.krd/");
                            }
                            GUILayout.FlexibleSpace();
                            EditorGUILayout.EndHorizontal();
                    
                            EditorGUILayout.EndVertical();
                            EditorGUILayout.EndHorizontal();
                        }
                    }
                    else
                    {
                        if (Settings.IsOpenAiServer && !Settings.OpenAiKeyOk)
                        {
                            // Display a HelpBox below the API key field with a button to open the OpenAI website
                            EditorGUILayout.HelpBox("Get an API key from the OpenAI website:\n" +
                                                    "  1. Sign up or log in to your OpenAI account using the button on the right.\n" +
                                                    "  2. Navigate to the 'View API Keys' section in your account dashboard.\n" +
                                                    "  3. Click 'Create new secret key' and copy the generated key.", MessageType.Info, false);
                            EditorGUILayout.BeginHorizontal();
                            GUILayout.FlexibleSpace();
                            if (GUILayout.Button("Open OpenAI Website", EditorStyles.miniButton))
                                Application.OpenURL("https://platform.openai.com/account/api-keys");
                            EditorGUILayout.EndHorizontal();
                        }
                    }

                    // Show the chat gpt model dropdown
                    EditorGUILayout.BeginHorizontal();
                    chatgptModel = (Settings.ChatGptModel)EditorGUILayout.EnumPopup("Model", chatgptModel, GUILayout.MaxWidth(340));
                    // A button to open the OpenAI models documentation page
                    if (GUILayout.Button("OpenAI Documentation", EditorStyles.miniButton))
                        Application.OpenURL("https://platform.openai.com/docs/models");
                    EditorGUILayout.EndHorizontal();
                    
                    // Add a dropdown of model versions
                    EditorGUI.indentLevel++;
                    var modelVersionLabel = new GUIContent("Model version", "The version of the model to use. This list is constantly updated with new versions as they are released.");
                    switch (chatgptModel)
                    {
                        case Settings.ChatGptModel.Gpt35Turbo:
                            gpt35ModelVersion = (Settings.ChatGptModelVersion)EditorGUILayout.EnumPopup(modelVersionLabel, gpt35ModelVersion);
                            break;
                        case Settings.ChatGptModel.Gpt4:
                            gpt4ModelVersion = (Settings.ChatGpt4ModelVersion)EditorGUILayout.EnumPopup(modelVersionLabel, gpt4ModelVersion);
                            break;
                        case Settings.ChatGptModel.Gpt4Turbo:
                            gpt4TurboModelVersion = (Settings.ChatGptModelVersion)EditorGUILayout.EnumPopup(modelVersionLabel, gpt4TurboModelVersion);
                            break;
                    }
                    EditorGUI.indentLevel--;
            
                    // Toggle for the extended context variant of gpt-3.5-turbo, which costs twice as much
                    if (chatgptModel == Settings.ChatGptModel.Gpt35Turbo)
                    {
                        EditorGUI.indentLevel++;
                        useModelVariant16KContext = EditorGUILayout.Toggle(new GUIContent("Extended context", "Uses a variant of gpt-3.5-turbo that can work with much longer code. It allows 4 times more context, handling up to 20 pages of text/code in a single request.\n" +
                                                                                             "However, it costs twice as much: $0.003 per 1K input tokens and $0.004 per 1K output tokens."),
                            useModelVariant16KContext);
                        EditorGUI.indentLevel--;
                    }

                    // Add a line separator
                    GUILayout.Box("", GUILayout.ExpandWidth(true), GUILayout.Height(2));

                    // Button to test the connection
                    EditorGUILayout.BeginHorizontal();
                    EditorGUILayout.LabelField("", GUILayout.Width(EditorGUIUtility.labelWidth - 2));
                    GUI.enabled = !string.IsNullOrEmpty(Settings.IsPawanKrdServer ? proxyApiKey : apiKey) && !string.IsNullOrEmpty(apiEndpoint);
                        if (_openaiTestQuery.inProgress)
                        {
                            if (GUILayout.Button("Cancel Test", _richButtonStyle))
                            {
                                _openaiTestQuery.cancel?.Invoke();
                            }
                        }
                        else if (GUILayout.Button($"Test Connection", _richButtonStyle))
                        {
                            _openaiTestQuery.Reset();
                            _openaiTestQuery.cancel = ChatGptService.StreamQuery($"Say in few words that you have been successfully configured to work with AI Toolbox.", .0f, 60, chatgptModel,
                                s => _openaiTestQuery.Progress(s),
                                s => _openaiTestQuery.Succeed(s),
                                () => _openaiTestQuery.Fail());
                        }
                    GUI.enabled = true;
                    EditorGUILayout.EndHorizontal();

                    // Box with text if test is in progress 
                    if (_openaiTestQuery.inProgress)
                    {
                        EditorGUILayout.BeginHorizontal();
                        EditorGUILayout.LabelField("", GUILayout.Width(EditorGUIUtility.labelWidth - 2));
                        EditorGUILayout.BeginVertical(EditorStyles.helpBox, generalFieldWidthOption);
                        string boldText = "<b>Testing connection</b>";
                        int dots = (int)((EditorApplication.timeSinceStartup - _openaiTestQuery.startTime) * 2) % 4; // 4 states: "", ".", "..", "..."
                        string animatedText = boldText + new string('.', dots);
                        EditorGUILayout.LabelField(animatedText, _richTextLabel);
                        EditorGUILayout.EndVertical();
                        EditorGUILayout.EndHorizontal();
                        Repaint();
                    }

                    if (_openaiTestQuery.completed)
                    {
                        // Show same box with last response
                        EditorGUILayout.BeginHorizontal();
                        EditorGUILayout.LabelField("", GUILayout.Width(EditorGUIUtility.labelWidth - 2));
                        EditorGUILayout.BeginVertical(EditorStyles.helpBox, generalFieldWidthOption);
                        var hexColor = _openaiTestQuery.succeeded ? "7AA874" : "ed1c24";
                        EditorGUILayout.LabelField($"<color=#{hexColor}>{_openaiTestQuery.response}</color>", _richTextLabel);
                        EditorGUILayout.EndVertical();
                        EditorGUILayout.EndHorizontal();
                    }
            
                    // Add the OpenAI website link
                    EditorGUILayout.BeginHorizontal();
                    EditorGUILayout.LabelField("", GUILayout.Width(EditorGUIUtility.labelWidth - 2));
                    if (GUILayout.Button("OpenAI <b>API Keys</b>", _richButtonStyle))
                        Application.OpenURL("https://platform.openai.com/account/api-keys");
                    if (GUILayout.Button("OpenAI <b>Billing</b>", _richButtonStyle))
                        Application.OpenURL("https://platform.openai.com/account/billing/overview");
                    if (GUILayout.Button("OpenAI <b>Status Page</b>", _richButtonStyle))
                        Application.OpenURL("https://status.openai.com/");
                    EditorGUILayout.EndHorizontal();
                    break;

                // Azure tab
                case 1:
                    // Input field with a validator. Should be an alphanumeric string.
                    EditorGUILayout.BeginHorizontal();
                    azureApiKey = EditorGUILayout.TextField("API Key", azureApiKey);
                    
                    // Info icon with tooltip text on how encryption is handled
                    Rect infoMessageRect = GUILayoutUtility.GetRect(20, 20, GUILayout.ExpandWidth(false));
                    GUIContent infoMessageContent = EditorGUIUtility.IconContent("Info");
                    infoMessageContent.tooltip = EncryptionTooltip;
                    GUI.Button(infoMessageRect, infoMessageContent, EditorStyles.label);
                    EditorGUILayout.EndHorizontal();
                    if (!string.IsNullOrEmpty(azureApiKey) && !azureApiKey.All(char.IsLetterOrDigit))
                    {
                        EditorGUILayout.HelpBox("The API key must be a 36-character alphanumeric string.\n" +
                                                "It should look like this: 1234567ab7654321xy23cb951c123456'.",
                            MessageType.Error, false);
                    }

                    // Display a HelpBox below the API key field with buttons to open the Azure website
                    if (!Settings.AzureKeyOk)
                    {
                        EditorGUILayout.HelpBox("To use the Azure ChatGPT API, you can use the following steps:\n" +
                                                "  1. Sign up or log in to your Azure account using the button below.\n" +
                                                "  2. Navigate to your AI services resource.\n" +
                                                "  3. Go to the 'Keys and Endpoint' page.",
                            MessageType.Info, false);
                        EditorGUILayout.BeginHorizontal();
                        GUILayout.FlexibleSpace();
                        if (GUILayout.Button("Open Azure Dashboard", EditorStyles.miniButton))
                            Application.OpenURL("https://portal.azure.com/");
                        if (GUILayout.Button("Azure Setup Instructions", EditorStyles.miniButton))
                            Application.OpenURL("https://ai-toolbox.cytazo.com/azure-set-up/");
                        EditorGUILayout.EndHorizontal();
                    }

                    // Field for location/region. Common examples could be 'eastus', 'westus', 'westeurope', 'japaneast', etc.
                    azureRegion = EditorGUILayout.TextField(new GUIContent("Location/Region", "The region where the Azure ChatGPT service is hosted."), azureRegion);

                    // Field to edit the endpoint
                    azureEndpoint = EditorGUILayout.TextField(new GUIContent("Endpoint", "The endpoint of the Azure ChatGPT service."), azureEndpoint);

                    // Field for the deployment name
                    azureDeploymentName = EditorGUILayout.TextField(new GUIContent("Deployment Name", "The name of the Azure ChatGPT deployment. This can be found/created in the Azure OpenAI Studio (see button below)."), azureDeploymentName);

                    // Add a line separator
                    GUILayout.Box("", GUILayout.ExpandWidth(true), GUILayout.Height(2));

                    // Button to test the connection
                    EditorGUILayout.BeginHorizontal();
                    EditorGUILayout.LabelField("", GUILayout.Width(EditorGUIUtility.labelWidth - 2));
                    GUI.enabled = !string.IsNullOrEmpty(azureApiKey) && !string.IsNullOrEmpty(azureRegion) && !string.IsNullOrEmpty(azureEndpoint) &&
                                  !string.IsNullOrEmpty(azureDeploymentName);
                        if (_azureTestQuery.inProgress)
                        {
                            if (GUILayout.Button("Cancel Test", _richButtonStyle))
                            {
                                _azureTestQuery.cancel?.Invoke();
                            }
                        }
                        else if (GUILayout.Button($"Test Connection", _richButtonStyle))
                        {
                            _azureTestQuery.Reset();
                            _azureTestQuery.cancel = AzureService.StreamQuery($"Say in few words that you have been successfully configured to work with AI Toolbox.", .0f, 60,
                                s => _azureTestQuery.Progress(s),
                                s => _azureTestQuery.Succeed(s),
                                () => _azureTestQuery.Fail());
                        }
                    GUI.enabled = true;
                    EditorGUILayout.EndHorizontal();

                    // Box with text if test is in progress 
                    if (_azureTestQuery.inProgress)
                    {
                        EditorGUILayout.BeginHorizontal();
                        EditorGUILayout.LabelField("", GUILayout.Width(EditorGUIUtility.labelWidth - 2));
                        EditorGUILayout.BeginVertical(EditorStyles.helpBox, generalFieldWidthOption);
                        string boldText = "<b>Testing connection</b>";
                        int dots = (int)((EditorApplication.timeSinceStartup - _azureTestQuery.startTime) * 2) % 4; // 4 states: "", ".", "..", "..."
                        string animatedText = boldText + new string('.', dots);
                        EditorGUILayout.LabelField(animatedText, _richTextLabel);
                        EditorGUILayout.EndVertical();
                        EditorGUILayout.EndHorizontal();
                        Repaint();
                    }

                    if (_azureTestQuery.completed)
                    {
                        // Show same box with last response
                        EditorGUILayout.BeginHorizontal();
                        EditorGUILayout.LabelField("", GUILayout.Width(EditorGUIUtility.labelWidth - 2));
                        EditorGUILayout.BeginVertical(EditorStyles.helpBox, generalFieldWidthOption);
                        var hexColor = _azureTestQuery.succeeded ? "7AA874" : "ed1c24";
                        EditorGUILayout.LabelField($"<color=#{hexColor}>{_azureTestQuery.response}</color>", _richTextLabel);
                        EditorGUILayout.EndVertical();
                        EditorGUILayout.EndHorizontal();
                    }
            
                    // Add the Azure ChatGPT website link
                    EditorGUILayout.BeginHorizontal();
                    EditorGUILayout.LabelField("", GUILayout.Width(EditorGUIUtility.labelWidth - 2));
                    if (GUILayout.Button("Azure <b>Dashboard</b>", _richButtonStyle, halfGeneralFieldWidthOption))
                        Application.OpenURL("https://portal.azure.com/");
                    if (GUILayout.Button("Azure <b>Documentation</b>", _richButtonStyle, halfGeneralFieldWidthOption))
                        Application.OpenURL("https://learn.microsoft.com/en-us/azure/ai-services/openai/chatgpt-quickstart");
                    EditorGUILayout.EndHorizontal();
                    
                    // Button to open setup instructions
                    EditorGUILayout.BeginHorizontal();
                    EditorGUILayout.LabelField("", GUILayout.Width(EditorGUIUtility.labelWidth - 2));
                    if (GUILayout.Button("Azure <b>Setup Instructions</b>", _richButtonStyle, halfGeneralFieldWidthOption))
                        Application.OpenURL("https://ai-toolbox.cytazo.com/azure-set-up/");
                    if (GUILayout.Button("Azure <b>OpenAI Studio</b>", _richButtonStyle, halfGeneralFieldWidthOption))
                        Application.OpenURL("https://oai.azure.com/");
                    EditorGUILayout.EndHorizontal();
                    break;
                
                // Gemini tab
                case 2:
                    // Config guide
                    // Only show the guide if the API key is not set
                    if (string.IsNullOrEmpty(geminiApiKey))
                    {
                        EditorGUILayout.Space();
                        EditorGUILayout.BeginHorizontal();
                        EditorGUILayout.LabelField("", GUILayout.Width(EditorGUIUtility.labelWidth - 2));
                        EditorGUILayout.BeginVertical(EditorStyles.helpBox, GUILayout.Width(panelWidth - EditorGUIUtility.labelWidth - 15));
                        EditorGUILayout.BeginHorizontal();
                        EditorGUILayout.LabelField($"<b>{Chatbot.Gemini.Name()}</b> requires a configured <b>Google AI Studio</b> and/or <b>Google Cloud</b> project.",
                            new GUIStyle(_richTextLabel) { fontSize = 11 });
                        if (GUILayout.Button($"Open <b>Set Up Guide</b>", _richButtonStyle))
                            Application.OpenURL("https://ai-toolbox.cytazo.com/gemini-set-up/");
                        GUILayout.FlexibleSpace();
                        EditorGUILayout.EndHorizontal();
                        EditorGUILayout.EndVertical();
                        EditorGUILayout.EndHorizontal();
                        EditorGUILayout.Space();
                    }
                    
                    EditorGUILayout.BeginHorizontal();
                    EditorGUILayout.LabelField(new GUIContent("API Key", "The API key for the Google AI Studio / Google Cloud project. This can be generated in the Google AI Studio or Google Cloud Console"),
                        GUILayout.Width(EditorGUIUtility.labelWidth - 2));
                    geminiApiKey = EditorGUILayout.TextField(geminiApiKey);
                    EditorGUILayout.EndHorizontal();
                    
                    // Check if the API key is valid. If not, show a message.
                    if (!string.IsNullOrEmpty(geminiApiKey))
                    {
                        var startswith = "AIza";
                        if (!geminiApiKey.StartsWith(startswith))
                        {
                            EditorGUILayout.HelpBox($"The API key must start with '{startswith}'. Please make sure you are using the correct key for the Google Cloud project.", MessageType.Error, false);
                            EditorGUILayout.BeginHorizontal();
                            EditorGUILayout.LabelField("", GUILayout.Width(EditorGUIUtility.labelWidth - 2));
                            if (GUILayout.Button($"Open <b>Set Up Guide</b>", _richButtonStyle))
                                Application.OpenURL("https://ai-toolbox.cytazo.com/gemini-set-up/");
                            GUILayout.FlexibleSpace();
                            EditorGUILayout.EndHorizontal();
                            EditorGUILayout.Space();
                        }
                    }
                    
                    EditorGUILayout.BeginHorizontal();
                    EditorGUILayout.LabelField(new GUIContent("Model", "The model to use for the Gemini API"), GUILayout.Width(EditorGUIUtility.labelWidth - 2));
                    geminiModel = (GeminiModel)EditorGUILayout.EnumPopup(geminiModel);
                    EditorGUILayout.EndHorizontal();

                    // Add a line separator
                    GUILayout.Box("", GUILayout.ExpandWidth(true), GUILayout.Height(2));
                    
                    // Button to test the connection
                    EditorGUILayout.BeginHorizontal();
                    EditorGUILayout.LabelField("", GUILayout.Width(EditorGUIUtility.labelWidth - 2));
                        if (_geminiTestQuery.inProgress)
                        {
                            if (GUILayout.Button("Cancel Test", EditorStyles.miniButton))
                            {
                                _geminiTestQuery.cancel?.Invoke();
                            }
                        }
                        else if (GUILayout.Button($"Test Connection", _richButtonStyle))
                        {
                            _geminiTestQuery.Reset();
                            _geminiTestQuery.cancel = Gemini.SendRequest($"Say in few words that you have been successfully configured to work with AI Toolbox.", .0f, 60,
                                geminiModel,
                                s => _geminiTestQuery.Progress(s),
                                s => _geminiTestQuery.Succeed(s),
                                () => _geminiTestQuery.Fail());
                        }
                    EditorGUILayout.EndHorizontal();

                    // Box with text if test is in progress 
                    if (_geminiTestQuery.inProgress)
                    {
                        EditorGUILayout.BeginHorizontal();
                        EditorGUILayout.LabelField("", GUILayout.Width(EditorGUIUtility.labelWidth - 2));
                        EditorGUILayout.BeginVertical(EditorStyles.helpBox, generalFieldWidthOption);
                        string boldText = "<b>Testing connection</b>";
                        int dots = (int)((EditorApplication.timeSinceStartup - _geminiTestQuery.startTime) * 2) % 4; // 4 states: "", ".", "..", "..."
                        string animatedText = boldText + new string('.', dots);
                        EditorGUILayout.LabelField(animatedText, _richTextLabel);
                        EditorGUILayout.EndVertical();
                        EditorGUILayout.EndHorizontal();

                        EditorGUILayout.Space();
                        Repaint();
                    }

                    if (_geminiTestQuery.completed)
                    {
                        // Show same box with last response
                        EditorGUILayout.BeginHorizontal();
                        EditorGUILayout.LabelField("", GUILayout.Width(EditorGUIUtility.labelWidth - 2));
                        EditorGUILayout.BeginVertical(EditorStyles.helpBox, generalFieldWidthOption);
                        var hexColor = _geminiTestQuery.succeeded ? "7AA874" : "ed1c24";
                        EditorGUILayout.LabelField($"<color=#{hexColor}>{_geminiTestQuery.response}</color>", _richTextLabel);
                        EditorGUILayout.EndVertical();
                        EditorGUILayout.EndHorizontal();

                        EditorGUILayout.Space();
                    }
                    
                    // Add a link to Google AI Studio and Google Cloud Console
                    EditorGUILayout.BeginHorizontal();
                    EditorGUILayout.LabelField("", GUILayout.Width(EditorGUIUtility.labelWidth - 2));
                    if (GUILayout.Button("Google <b>AI Studio</b>", _richButtonStyle))
                        Application.OpenURL("https://aistudio.google.com/");
                    if (GUILayout.Button("Google Cloud <b>Console</b>", _richButtonStyle))
                        Application.OpenURL("https://console.cloud.google.com/");
                    EditorGUILayout.EndHorizontal();
                    break;
            }
            EditorGUILayout.EndVertical();
            EditorGUI.indentLevel = defaultIndentLevel;
            
            // Generation settings
            EditorGUILayout.Space();
            EditorGUILayout.LabelField("Generation Settings", EditorStyles.boldLabel);
            EditorGUI.indentLevel = defaultIndentLevel + 1;
            // Slider for chatgpt temperature with a label and a help icon
            EditorGUILayout.BeginHorizontal();
            temperature = EditorGUILayout.Slider(new GUIContent("Default temperature", "Temperature controls randomness: Lower values result in less random results. As the temperature approaches zero, the model becomes deterministic and repetitive. Higher values result in more random results."), temperature, 0f, 1f);
            // Info icon with tooltip text
            Rect temperatureInfoRect = GUILayoutUtility.GetRect(20, 20, GUILayout.ExpandWidth(false));
            GUIContent temperatureInfoContent = EditorGUIUtility.IconContent("Info");
            temperatureInfoContent.tooltip = "Temperature controls randomness: Lower values result in less random results. As the temperature approaches zero, the model becomes deterministic and repetitive. Higher values result in more random results.";
            GUI.Button(temperatureInfoRect, temperatureInfoContent, EditorStyles.label);
            EditorGUILayout.EndHorizontal();
            
            // Reset indent level
            EditorGUI.indentLevel = defaultIndentLevel;

            // Default guiding prompts
            if (_guidingPrompts == null) _guidingPrompts = new GuidingPrompts();
            _guidingPrompts.OnGUI();
            EditorGUILayout.Space(10);
            
            // Output and timeout settings
            EditorGUI.indentLevel = defaultIndentLevel;
            EditorGUILayout.LabelField("General", EditorStyles.boldLabel);
            EditorGUI.indentLevel = defaultIndentLevel + 1;
            
            // Toggle for add model timeout
            useTimeout = EditorGUILayout.Toggle(new GUIContent("Timeout", "If enabled, the generation will be stopped after the specified duration, preventing indefinite generation."), useTimeout);
            // Show a field only if timeout is enabled which allows to change the duration in seconds. Indent the field and don't allow to set a negative or zero value.
            if (useTimeout)
            {
                EditorGUI.indentLevel++;
                timeout = EditorGUILayout.IntField("Duration (sec)", timeout);
                if (timeout < 1) timeout = 1;
                EditorGUI.indentLevel--;
            }
            
            // Fields for path
            path = EditorGUILayout.TextField(new GUIContent("Output Path", "The path where the generated script will be saved. The path must start with 'Assets/'."), path);
            if (path.EndsWith("/"))
                path = path.Substring(0, path.Length - 1);
            if (!path.StartsWith("Assets/") && path != "Assets")
                path = "Assets/" + path;
            
            // Toggles for the inspector button, auto-accepting and warnings, with tooltips
            showInspectorButton = EditorGUILayout.Toggle(new GUIContent("Inspector button", "If enabled, 'Generate Component' button is shown in the inspector below the 'Add Component' button."), showInspectorButton);
            autoAcceptNewScripts = EditorGUILayout.Toggle(new GUIContent("Auto-accept new files", "If enabled, new scripts will be automatically accepted without prompting."), autoAcceptNewScripts);
            autoAcceptEdits = EditorGUILayout.Toggle(new GUIContent("Auto-accept edits", "If enabled, edits to existing scripts will be automatically accepted without prompting."), autoAcceptEdits);
            showWarningWhenOverwriting = EditorGUILayout.Toggle(new GUIContent("Overwrite warning", "If enabled, a warning will be shown when overwriting an existing file."), showWarningWhenOverwriting);
            showWarningWhenDeleting = EditorGUILayout.Toggle(new GUIContent("Deletion warning", "If enabled, a warning will be shown when deleting an existing file."), showWarningWhenDeleting);
            
            // Reset indent level
            EditorGUI.indentLevel = defaultIndentLevel;
            
            // If any setting changed, save the changes
            if (EditorGUI.EndChangeCheck())
            {
                Undo.RecordObject(settings, "Changed settings");
                settings.openAiApiKey = string.IsNullOrEmpty(apiKey) ? "" : Cipher.Hide(apiKey, unityUserName);
                settings.openAiProxyApiKey = string.IsNullOrEmpty(proxyApiKey) ? "" : Cipher.Hide(proxyApiKey, unityUserName);
                settings.openAiEndpoint = apiEndpoint;
                settings.chatGptModel = chatgptModel;
                settings.chatGpt35ModelVersion = gpt35ModelVersion;
                settings.chatGpt4ModelVersion = gpt4ModelVersion;
                settings.chatGpt4TurboModelVersion = gpt4TurboModelVersion;
                settings.useModelVariant16KTokens = useModelVariant16KContext;

                settings.azureApiKey = string.IsNullOrEmpty(azureApiKey) ? "" : Cipher.Hide(azureApiKey, unityUserName);
                settings.azureRegion = azureRegion;
                settings.azureEndpoint = azureEndpoint;
                settings.azureDeploymentName = azureDeploymentName;

                settings.geminiApiKey = string.IsNullOrEmpty(geminiApiKey) ? "" : Cipher.Hide(geminiApiKey, unityUserName);
                settings.geminiModel = geminiModel;
                
                settings.temperature = temperature;
                settings.useTimeout = useTimeout;
                settings.timeout = timeout;
                settings.path = path;
                settings.showInspectorButton = showInspectorButton;
                settings.autoAcceptNewScripts = autoAcceptNewScripts;
                settings.autoAcceptEdits = autoAcceptEdits;
                settings.showWarningWhenOverwriting = showWarningWhenOverwriting;
                settings.showWarningWhenDeleting = showWarningWhenDeleting;
                settings.Save();

                EditorPrefsService.SetSettingsChatbotTab(_selectedTab);
            }
            
            // Prompt History
            EditorGUILayout.Space(10);
            EditorGUILayout.BeginHorizontal();
            EditorGUILayout.LabelField(new GUIContent("Prompt History", "View the history of prompts you've used to generate assets."), EditorStyles.boldLabel);
            Rect historyInfoRect = GUILayoutUtility.GetRect(20, 20, GUILayout.ExpandWidth(false));
            GUIContent historyInfoContent = EditorGUIUtility.IconContent("Info");
            historyInfoContent.tooltip = "View the history of prompts you've used to generate assets.";
            GUI.Button(historyInfoRect, historyInfoContent, EditorStyles.label);
            EditorGUILayout.EndHorizontal();
            
            // Button to show prompt history
            if (GUILayout.Button(new GUIContent("View History", "View the history of prompts you've used to generate assets.")))
                PromptHistoryWindow.ShowWindow();

            // Useful links
            EditorGUILayout.Space(10);
            EditorGUILayout.LabelField("Useful Links", EditorStyles.boldLabel);
            EditorGUILayout.BeginHorizontal();
            
            // Add buttons for the How to write prompts page, discord page and asset store page
            float buttonWidth = panelWidth / 3 - 3;
            if (GUILayout.Button("How to write prompts", EditorStyles.miniButton, GUILayout.Width(buttonWidth)))
                Application.OpenURL("https://ai-toolbox.cytazo.com/how-to-write-prompts/");
            if (GUILayout.Button("Discord", EditorStyles.miniButton, GUILayout.Width(buttonWidth)))
                Application.OpenURL("https://discord.gg/example");
            if (GUILayout.Button("Asset Store Page", EditorStyles.miniButton, GUILayout.Width(buttonWidth)))
                Application.OpenURL("https://u3d.as/example");
            EditorGUILayout.EndHorizontal();
        }

        float GetPanelWidth()
        {
            // Calculate the width of the settings panel
            float panelWidth = 0f;
            EditorWindow[] docked = Resources.FindObjectsOfTypeAll<EditorWindow>();
            foreach (EditorWindow window in docked)
            {
                if (window.GetType().Name == "ProjectSettingsWindow")
                {
                    panelWidth = window.rootVisualElement.ElementAt(1).ElementAt(1).layout.width - 20;
                }
            }
            return panelWidth;
        }

        bool UnityVersionCheck()
        {
            bool check = true;
            string realVersion = "N/A";
            
#if UNITY_2022_1_OR_NEWER
            check &= Application.unityVersion.Contains("2022");
            realVersion = "Unity 2022 or prior";
#elif UNITY_2021_2_OR_NEWER
            check &= Application.unityVersion.Contains("2021.2") || Application.unityVersion.Contains("2021.3");
            realVersion = "Unity 2021.2 or 2021.3";
#elif UNITY_2020_OR_NEWER
            check &= Application.unityVersion.Contains("2020");
            realVersion = "Unity 2020";
#elif UNITY_2019_OR_NEWER
            check &= Application.unityVersion.Contains("2019");
            realVersion = "Unity 2019";
#endif

            if (!check)
            {
                // Show error message with version number at the start of the settings window
                EditorGUILayout.BeginVertical(EditorStyles.helpBox, GUILayout.Height(40));
                EditorGUILayout.BeginHorizontal();
                EditorGUILayout.Space(8);
                EditorGUILayout.BeginVertical();
                GUILayout.FlexibleSpace();
                GUILayoutOption[] forBoth = { GUILayout.ExpandHeight(false), GUILayout.ExpandWidth(false) };
                Rect rect = GUILayoutUtility.GetRect(64, 64, 64, 64, forBoth);
                rect.x += 5;
                rect.y += 5;
                rect.width -= 10;
                rect.height -= 10;
                var iconTexture = EditorGUIUtility.IconContent("console.warnicon@2x").image;
                iconTexture.filterMode = FilterMode.Bilinear;
                GUI.DrawTexture(rect, iconTexture);
                GUILayout.FlexibleSpace();
                EditorGUILayout.EndVertical();
                
                EditorGUILayout.BeginVertical();
                EditorGUILayout.LabelField($"This version of <b>AI Toolbox</b> was downloaded in <b>{realVersion}</b>, but you are using <b>{Application.unityVersion}</b>.\n" +
                    "Please re-download and re-import <b>AI Toolbox with ChatGPT, DALL·E, Whisper, Gemini etc</b> using the <b>Package Manager</b>.", _richTextLabel);

                if (GUILayout.Button($"Open <b>Package Manager</b>", _richButtonStyle, GUILayout.Width(180)))
                {
                    var openFilterMethodInfo =
                        typeof(UnityEditor.PackageManager.UI.Window).GetMethod("OpenFilter", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                    if (openFilterMethodInfo != null)
                        openFilterMethodInfo.Invoke(null, new object[] {"AssetStore/" + PackageName});
                    else
                        UnityEditor.PackageManager.UI.Window.Open(PackageName);
                }

                EditorGUILayout.Space(5);
                EditorGUILayout.EndVertical();
                EditorGUILayout.EndHorizontal();
                EditorGUILayout.EndVertical();
                EditorGUILayout.Space(10);

                // Useful links
                EditorGUILayout.LabelField("Useful Links", EditorStyles.boldLabel);
                EditorGUILayout.BeginHorizontal();

                // Add buttons for the asset store page, discord page and FAQ page
                float buttonWidth = GetPanelWidth() / 3 - 3;
                if (GUILayout.Button("Asset Store Page", EditorStyles.miniButton, GUILayout.Width(buttonWidth)))
                    Application.OpenURL("https://u3d.as/example");
                if (GUILayout.Button("Discord", EditorStyles.miniButton, GUILayout.Width(buttonWidth)))
                    Application.OpenURL("https://discord.gg/example");
                if (GUILayout.Button("FAQ", EditorStyles.miniButton, GUILayout.Width(buttonWidth)))
                    Application.OpenURL("https://ai-toolbox.cytazo.com/faq/");
                EditorGUILayout.EndHorizontal();
            }
            
            return check;
        }

        [SettingsProvider]
        public static SettingsProvider CreateCustomSettingsProvider()
        {
            return new ScriptGeneratorSettingsProvider();
        }
    }
}
