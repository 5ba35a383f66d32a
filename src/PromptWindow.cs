using System;
using UnityEditor;
using UnityEngine;

namespace AiToolbox.Editor
{
    /// <summary>
    /// Asks for a prompt and streams the generated script, shader or UI document into a
    /// StreamingResultsWindow.
    /// </summary>
    internal sealed class PromptWindow : EditorWindow
    {
        private static readonly Vector2 WindowSize = new Vector2(500, 300);

        private bool _advancedOptionsExpanded;
        private bool _saveToHistory;
        private Chatbot _chatbot;
        private float _temperature;
        private int _timeout;
        private Vector2 _scrollPosition;
        private string _prompt = "";
        // Null unless the window continues from generated code (Follow-up).
        private string _followUpCode;
        private AssetType _type;
        private GameObject _targetGameObject;
        private DefaultAsset _targetFolder;
        private AssetImporter _targetFile;

        public static PromptWindow ShowWindow(AssetType type, GameObject targetGameObject, DefaultAsset targetFolder, AssetImporter targetFile, string title)
        {
            var window = GetWindow<PromptWindow>(true, title);
            window.Initialize(type, targetGameObject, targetFolder, targetFile);
            window.position = new Rect(EditorGUIUtility.GetMainWindowPosition().center - WindowSize / 2, WindowSize);
            window.Show();
            return window;
        }

        private void Initialize(AssetType type, GameObject targetGameObject, DefaultAsset targetFolder, AssetImporter targetFile)
        {
            _type = type;
            _targetGameObject = targetGameObject;
            _targetFolder = targetFolder;
            _targetFile = targetFile;
            _followUpCode = null;

            _saveToHistory = EditorPrefsService.GetSaveToHistory();
            _chatbot = EditorPrefsService.GetChatbot();
            _temperature = Settings.instance.temperature;
            // A timeout of 0 means no limit in this window.
            _timeout = Settings.instance.useTimeout ? Settings.instance.timeout : 0;

            _prompt = EditorPrefsService.GetPrompt(targetGameObject, targetFile);
        }

        public void SetFollowUpContext(string code)
        {
            _followUpCode = code;
            _prompt = EditorPrefsService.GetFollowUpPrompt();
        }

        internal static bool IsApiKeyOk(Chatbot chatbot) => chatbot switch
        {
            Chatbot.ChatGpt => Settings.OpenAiKeyOk || Settings.PawanKeyOk || Settings.IsCustomServer,
            Chatbot.Azure => Settings.AzureKeyOk,
            Chatbot.Gemini => Settings.GeminiKeyOk,
            _ => throw new ArgumentOutOfRangeException()
        };

        private void OnGUI()
        {
            // Enable gui at the start of the frame
            GUI.enabled = true;

            // Unlike the image window this does not return: the chatbot is chosen in the advanced
            // options below, so they must stay reachable.
            var apiKeyOk = IsApiKeyOk(_chatbot);
            if (!apiKeyOk)
            {
                EditorGUILayout.HelpBox($"{_chatbot.Name()} API Key hasn't been set. Please check the project settings.", MessageType.Error);
                if (GUILayout.Button("Open Project Settings"))
                {
                    SettingsService.OpenProjectSettings("Project/AI Toolbox");
                    Close();
                    return;
                }
            }

            if (_followUpCode != null)
                EditorGUILayout.LabelField("Follow-up: describe what to change in the generated code.");

            _scrollPosition = EditorGUILayout.BeginScrollView(_scrollPosition);
            _prompt = EditorGUILayout.TextArea(_prompt, new GUIStyle(EditorStyles.textArea) { wordWrap = true },
                GUILayout.ExpandHeight(true));
            EditorGUILayout.EndScrollView();

            _prompt = PromptWindowControls.HistoryButtons(_prompt, true);

            // Collapsible advanced options
            var advancedOptionsContent = new GUIContent("Advanced Options", "Override the default script generation settings.");
            _advancedOptionsExpanded = EditorGUILayout.Foldout(_advancedOptionsExpanded, advancedOptionsContent);
            if (_advancedOptionsExpanded)
            {
                EditorGUILayout.BeginVertical(EditorStyles.helpBox);

                // Chatbot, remembered for the next generation
                var chatbotContent = new GUIContent("Chatbot", "The chatbot that generates the code. Each chatbot is configured in the project settings.");
                var chatbot = (Chatbot)EditorGUILayout.Popup(chatbotContent, (int)_chatbot,
                    new[] { Chatbot.ChatGpt.Name(), Chatbot.Azure.Name(), Chatbot.Gemini.Name() });
                if (chatbot != _chatbot)
                {
                    _chatbot = chatbot;
                    EditorPrefsService.SetChatbot(_chatbot);
                }

                // Temperature
                var temperatureTooltip =
                    "Higher values make the output more random, lower values more focused and deterministic.\nCurrent default temperature (set in the project settings): " +
                    Settings.instance.temperature;
                _temperature = EditorGUILayout.Slider(new GUIContent("Temperature", temperatureTooltip), _temperature, 0f, 1f);

                PromptWindowControls.AdvancedOptions(ref _timeout, ref _saveToHistory, _chatbot.Name());
            }

            GUI.enabled = apiKeyOk;
            var generateContent = new GUIContent("Generate", "Starts the generation. [Ctrl+Enter / Cmd+Enter]");
            // Ctrl or Cmd with Return triggers the same path as the Generate button.
            var isHotKeyDown = apiKeyOk && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Return &&
                               (Event.current.modifiers & (EventModifiers.Control | EventModifiers.Command)) != 0;
            if (GUILayout.Button(generateContent) || isHotKeyDown)
                HandleSubmit();

            GUI.enabled = true;

            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
                Close();
        }

        private void HandleSubmit()
        {
            // The prompt is stored before the request, so Initialize restores it the next time
            // the window opens.
            if (_followUpCode != null)
                EditorPrefsService.SetFollowUpPrompt(_prompt);
            else
                EditorPrefsService.SetPrompt(_prompt, _targetGameObject, _targetFile);

            if (_saveToHistory)
                PromptHistory.AddChatGpt(_prompt, _type, _temperature, _targetGameObject, _targetFolder, _targetFile);

            // Only a script or shader target is code to change; a prefab target only receives the
            // new component.
            var code = _followUpCode ??
                       (_targetFile is MonoImporter || _targetFile is ShaderImporter ? AssetService.Load(_targetFile) : null);
            var fullPrompt = PromptBuilder.Compose(_type, _prompt, code);

            DevLog.Log($"Core prompt: {_prompt}\n Full prompt: {fullPrompt}");

            var window = GetWindow<StreamingResultsWindow>(true);

            // Only errors thrown while starting the request land here. The one that throws (the
            // user is not signed in) has already closed the results window through the failure
            // callback.
            try
            {
                var cancelCallback = window.StreamFrom(_chatbot, fullPrompt, _temperature, _timeout);

                // The same targets are passed in follow-up mode, so the result is a new file
                // unless a target file was given.
                window.Initialize(cancelCallback, _chatbot, _type, _targetGameObject, _targetFolder, _targetFile);
                window.Show();
                Close();
            }
            catch (Exception e)
            {
                Debug.Log($"<color=red><b>{_chatbot.Name()}</b> Error:</color> {e.Message}");
            }
        }

        private void OnEnable()
        {
            // The window closes after a script reload, so it is not left with callbacks from
            // before the reload.
            AssemblyReloadEvents.afterAssemblyReload += Close;
        }

        private void OnDisable()
        {
            AssemblyReloadEvents.afterAssemblyReload -= Close;
        }
    }
}
