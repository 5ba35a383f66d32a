/*
 * Shows code that a chatbot streams into an editor window, then lets the user accept, reject,
 * revise or fix it. StreamFrom wires a service's partial-text, completion and failure callbacks to
 * AddDelta or SetCode, OnScriptGenerationCompleted and Close. Completion cleans the code, derives
 * the item name and asset path, and either auto-accepts or shows the decision buttons. Accept
 * writes the file through AssetService. After the resulting assembly reload, OnAfterAssemblyReload
 * attaches the new component, opens the script or reopens the prompt window. Reject either
 * restores the file's earlier contents or cancels the stream and closes.
 */
using System;
using System.Linq;
using DiffMatchPatch;
using UnityEditor;
using UnityEngine;
using static UnityEditor.EditorGUILayout;

namespace AiToolbox.Editor
{
   /// <summary>
   /// Editor window that shows one generation. Initialize must be called on each instance before
   /// streaming, because OnGUI reads _codeStyle and the target fields.
   /// </summary>
   internal sealed class StreamingResultsWindow : EditorWindow
    {
        /// <summary>
        /// Initial size in pixels. Initialize centres a window of this size on the main editor
        /// window.
        /// </summary>
        const int WindowWidth  = 600;
        const int WindowHeight = 400;

        string _code;
        /// <summary>
        /// Text of the targeted script or shader when the window was set up. OnGUI diffs against
        /// it, and Reject writes it back or deletes the file when it was empty.
        /// </summary>
        string _codeBeforeEdit;
        string _itemName;
        string _path;
        string _footer;

        Action _cancelCallback;
        
        /// <summary>
        /// _isGenerationComplete switches OnGUI from the streaming view to the result view.
        /// _completedWithNoCode is set when FixCode rejects the output. _highlightDurationExceeded
        /// turns syntax colouring off for the rest of this window's life.
        /// </summary>
        bool _isGenerationComplete;
        bool _completedWithNoCode;
        bool _highlightDurationExceeded;

        GUIStyle _codeStyle;
        Vector2  _scrollPosition;

        bool _openFileWhenDone;

        /// <summary>
        /// Time of the last received text. OnGUI compares it against the current time to show the
        /// "taking a while" note after one second of silence.
        /// </summary>
        float _latestDeltaReceivedTime;
        bool  _acceptHasBeenClicked;

        bool   _generatedCodeIsBroken;
        string _compilationError;

        /// <summary>
        /// _reopenPromptWindowOnAssemblyReload defers the prompt window until after a reload.
        /// _revertIfNoCode makes Reject restore the file even when the code compiled.
        /// </summary>
        bool _reopenPromptWindowOnAssemblyReload;
        bool _revertIfNoCode;

        AssetType        _type;
        GameObject       _targetGameObject;
        DefaultAsset     _targetFolder;
        AssetImporter    _targetFile;

        /// <summary>
        /// Created the first time a generated shader compiles in the preview. While it is null,
        /// OnGUI keeps trying to build it.
        /// </summary>
        MaterialEditor _shaderPreviewMaterialEditor;

        Chatbot _chatbot;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the edit setting applies when a target file exists
        /// and the new-script setting applies when it does not.
        /// </summary>
        bool AutoAccept => Settings.instance.autoAcceptEdits    && _targetFile != null ||
                           Settings.instance.autoAcceptNewScripts && _targetFile == null;

        /// <summary>
        /// The shader preview appears only after completion and only when the user still has to
        /// decide. With auto-accept on, the window has no preview phase.
        /// </summary>
        bool ShowingShaderPreview => _isGenerationComplete && _type == AssetType.Shaders && !AutoAccept;

        static string ErrorTextColor => EditorGUIUtility.isProSkin ? "#ff4444" : "#ff0000";

        string ChatbotName => _chatbot.Name();

        /// <summary>
        /// True only when the target importer belongs to a C# script or a shader. Any other asset,
        /// such as a prefab, counts as a target but not as code to diff or revert.
        /// </summary>
        bool TargetIsExistingCodeFile => _targetFile != null && (_targetFile is MonoImporter || _targetFile is ShaderImporter);

        void OnEnable()
        {
            // The subscription lives only while the window is enabled. A closed window therefore
            // gets no reload callback, which is why Accept keeps component windows open.
            AssemblyReloadEvents.afterAssemblyReload += OnAfterAssemblyReload;
        }

        void OnDisable()
        {
            AssemblyReloadEvents.afterAssemblyReload -= OnAfterAssemblyReload;
        }
        
        void OnAfterAssemblyReload()
        {
            // Close is called first, yet the fields stay readable for the rest of this call, so
            // the follow-up steps still see the generation's state.
            Close();
            
            // A target file other than a script or shader together with a GameObject means the
            // component goes onto the prefab asset at that file's path.
            if (_targetGameObject)
            {
                if (_targetFile && !TargetIsExistingCodeFile)
                {
                    AddScriptToPrefab();
                }
                else
                {
                    AddScriptToGameObject();
                }
            }

            if (_openFileWhenDone)
            {
                // The flag is set by the Open File paths in OnGUI. It is acted on here because the
                // new script asset is only loadable after the reload.
                OpenGeneratedScript();
            }
            
            if (_reopenPromptWindowOnAssemblyReload)
            {
                // The flag is cleared before the prompt window is opened, so it does not carry
                // over to a later reload.
                _reopenPromptWindowOnAssemblyReload = false;
                PromptWindow.ShowWindow(_type, _targetGameObject, _targetFolder, _targetFile, "Edit Prompt");
            }
        }

        /// <summary>
        /// Resets every piece of per-generation state, so a window reused through GetWindow starts
        /// clean. The "Ask to Fix It" path calls StreamFrom first and passes its returned cancel
        /// action in here.
        /// </summary>
        public void Initialize(Action cancelCallback, Chatbot chatbot, AssetType type, GameObject targetGameObject, DefaultAsset targetFolder, AssetImporter targetFile)
        {
            _cancelCallback    = cancelCallback;
            _chatbot           = chatbot;
            _type              = type;
            _isGenerationComplete     = false;
            _completedWithNoCode      = false;
            _highlightDurationExceeded = false;
            
            _code = "";
            _itemName = "";
            _path = "";
            _footer = "";

            _targetGameObject = targetGameObject;
            _targetFolder     = targetFolder;
            _targetFile       = targetFile;
            // The old text is read from disk only for scripts and shaders. Other targets get an
            // empty baseline, so no diff is drawn for them.
            _codeBeforeEdit   = TargetIsExistingCodeFile ? System.IO.File.ReadAllText(targetFile.assetPath) : "";
            
            _openFileWhenDone = false;
            
            // Starting the clock here keeps the slow-server note hidden for the first second,
            // before any text has arrived.
            _latestDeltaReceivedTime = Time.realtimeSinceStartup;
            _acceptHasBeenClicked    = false;
            
            _generatedCodeIsBroken = false;
            _compilationError      = "";

            _reopenPromptWindowOnAssemblyReload = false;
            _revertIfNoCode                     = false;

            titleContent = new GUIContent("AI Toolbox: Generate " + type);
            

            Vector2 windowSize = new Vector2(WindowWidth, WindowHeight);
            Rect mainWindowPos = EditorGUIUtility.GetMainWindowPosition();
            // Example: with a main window centred at (960, 540), the window's top-left corner
            // lands at (660, 340).
            position = new Rect(mainWindowPos.center - windowSize / 2, windowSize);

            // Rich text lets the diff and syntax colours render as tags, and no word wrap keeps
            // long code lines on one row. OnScriptGenerationCompleted turns wrapping on for the
            // no-code message.
            _codeStyle = new GUIStyle(EditorStyles.textArea)
            {
                wordWrap = false,
                richText = true,
                fontSize = 11,
            };

            // Reflection reads the private static monospace font of the built-in Console window.
            // If the type, the field or its value is missing, the style keeps the default
            // text-area font.
            var consoleWindowType = typeof(EditorWindow).Assembly.GetType("UnityEditor.ConsoleWindow");
            var monospaceFontField = consoleWindowType?.GetField("m_MonospaceFont", 
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            
            if (monospaceFontField?.GetValue(null) is Font consoleMonoFont)
            {
                _codeStyle.font = consoleMonoFont;
            }

            Repaint();
        }

        /// <summary>
        /// Used only on a window created by "Ask to Fix It". It carries over the original text and
        /// path so that Reject can restore the file the broken attempt overwrote. Setting
        /// _revertIfNoCode makes that restore happen even if the fixed code compiles.
        /// </summary>
        void SetRevertState(string path, string codeBeforeEdit, AssetImporter targetScript)
        {
            _path = path;
            _codeBeforeEdit = codeBeforeEdit;
            _targetFile = targetScript;
            _revertIfNoCode = true;
        }

        /// <summary>
        /// Saves _code to _path. The error callback turns the window into the broken-code state,
        /// with a footer built from the compiler message. For components, the window stays open so
        /// that the reload callback can attach the script.
        /// </summary>
        void Accept()
        {
            _acceptHasBeenClicked = true;
            _footer = "Saving...";
            AssetService.Create(_code, _path, error =>
            {
                _generatedCodeIsBroken = true;
                _compilationError      = error;
                _targetFile            = AssetImporter.GetAtPath(_path);

                // The message is split at its last colon. Example: "Assets/A.cs(3,5): error
                // CS1002: ; expected" yields the bold part "Assets/A.cs(3,5): error CS1002:" and
                // the body "; expected". With no colon, the whole text becomes the body.
                int lastColonIndex = error.LastIndexOf(':');

                string errorPart = lastColonIndex == -1 ? "" : error.Substring(0, lastColonIndex) + ":";
                string errorMessagePart = lastColonIndex == -1 ? error : error.Substring(lastColonIndex + 1).TrimStart();

                string htmlColor = ErrorTextColor;

                _footer = $"<color={htmlColor}>{ChatbotName} generated code that fails to compile.</color>\n" +
                          $"<b><color={htmlColor}>Error: </color>{errorPart}</b>" +
                          $"\n{errorMessagePart}";
                
                Repaint();
            }, false);
            // Shader and UI document windows close at once. A component window must survive to
            // receive afterAssemblyReload.
            if (_type != AssetType.Components)
            {
                Close();
            }
        }

        /// <summary>
        /// For a script or shader whose broken or to-be-reverted version was already written,
        /// restores the earlier file and returns without closing the window or cancelling anything.
        /// In every other case it cancels the stream and closes.
        /// </summary>
        void Reject()
        {
            if (TargetIsExistingCodeFile)
            {
                if (_generatedCodeIsBroken || _revertIfNoCode)
                {
                    _generatedCodeIsBroken = false;
                    
                    // the asset was empty before, delete it
                    if (string.IsNullOrEmpty(_codeBeforeEdit))
                    {
                        // An empty baseline means the file did not exist before this generation,
                        // so removing it is the rollback.
                        AssetService.Delete(_path);
                        return;
                    }
                    
                    AssetService.Create(_codeBeforeEdit, _path, error =>
                    {
                        // The restore reports its own failure to the console. On success it
                        // refreshes the asset database so the old text is reimported.
                        if (error != null) Debug.LogError(error);
                        else AssetDatabase.Refresh();
                    }, false);
                    return;
                }
            }

            // Close alone would also trigger OnDestroy's cancel while generating. Invoking it here
            // also covers windows closed after completion.
            _cancelCallback?.Invoke();
            
            Close();
        }

        void OnDestroy()
        {
            // Closing the window mid-stream stops the request. A finished generation needs no
            // cancel.
            if (!_isGenerationComplete)
            {
                _cancelCallback?.Invoke();
            }
        }

        void OnGUI()
        {
            Space();
            
            string formattedCode = _code;
            bool isDeletionOnly          = false;
            // The hex suffix "33" is an alpha channel, so old code appears as faint white on the
            // dark skin and faint black on the light skin.
            string oldCodeColor         = (EditorGUIUtility.isProSkin ? "#ffffff" : "#000000") + "33";
            
            if (TargetIsExistingCodeFile && !_completedWithNoCode)
            {
                // The first value is how many leading characters of the new code match the old
                // code when whitespace is ignored. The second also counts the whitespace that
                // follows the match, which gives the cut point into the old text.
                var (commonStartLength, commonStartLengthIncludingSuffixWhitespace) = 
                    CodeAnalysis.GetCommonStartLengthIgnoringWhitespace(_code, _codeBeforeEdit);

                // if generation is complete, we need to calculate the diff between the original code and the generated code
                if (_isGenerationComplete)
                {
                    // avoid running diff if generation fails -- there is nothing to diff, and it can take tens of seconds
                    if (commonStartLength >= 10 || _code.Length < 10)
                    {
                        // The diff runs on the full texts and is then semantically cleaned, so
                        // changes group into readable chunks instead of single characters.
                        var diff = new diff_match_patch();
                        var diffs = diff.diff_main(_codeBeforeEdit, _code);
                        diff.diff_cleanupSemantic(diffs);

                        formattedCode = diffs.Aggregate("", (current, d) =>
                        {
                            // Deleted chunks default to a semi-transparent red. A deletion that is
                            // the very end of the old file is only dimmed, like the trailing old
                            // code during streaming, and is not bolded.
                            var deletedCodeColor = "#ef403daa";
                            switch (d.operation)
                            {
                                case Operation.EQUAL:
                                    return current + d.text;
                                
                                case Operation.INSERT:
                                    // Inserted text is bold green. Equal text keeps no markup, so
                                    // it still gets plain text-area colouring.
                                    return current + "<color=#38b550><b>" + d.text + "</b></color>";
                                
                                case Operation.DELETE:
                                    if (_codeBeforeEdit.EndsWith(d.text))
                                    {
                                        deletedCodeColor = oldCodeColor;
                                    }
                                    else
                                    {
                                        d.text = "<b>" + d.text + "</b>";
                                    }
                                    
                                    return current + "<color=" + deletedCodeColor + ">" + d.text + "</color>";
                                
                                default:
                                    // Diff operations other than these three are not expected.
                                    // Returning null would turn the accumulated text into null for
                                    // the later chunks.
                                    return null;
                            }
                        });
                    }
                }
                else if (commonStartLength == _code.Length && !string.IsNullOrEmpty(_code))
                {
                    // While streaming, if everything received so far matches the start of the old
                    // file, the rest of the old file is appended dimmed. The user then sees which
                    // original code has not been reproduced yet.
                    isDeletionOnly = true;
                    string deletedCode = _codeBeforeEdit.Substring(commonStartLengthIncludingSuffixWhitespace).TrimEnd();
                    formattedCode += $"<color={oldCodeColor}>{deletedCode}</color>";
                }
            }

            string everythingBeforeDeletion;
            string onlyTheDeletion;

            if (!_completedWithNoCode)
            {
                // Syntax colouring applies to new files and to any view still streaming. A
                // finished edit of an existing file shows only the diff colours.
                if (!TargetIsExistingCodeFile || !_isGenerationComplete)
                {
                    if (isDeletionOnly)
                    {
                        // The dimmed tail is split off by its opening colour tag, so the
                        // highlighter only sees real code and does not recolour the faded original
                        // text.
                        int deletionStartIndex = formattedCode.IndexOf("<color=" + oldCodeColor + ">", StringComparison.Ordinal);
                        everythingBeforeDeletion = formattedCode.Substring(0, deletionStartIndex);
                        onlyTheDeletion = formattedCode.Substring(deletionStartIndex);
                    }
                    else
                    {
                        everythingBeforeDeletion = formattedCode;
                        onlyTheDeletion = string.Empty;
                    }
                    
                    if (!_highlightDurationExceeded)
                    {
                        float highlightStartTime = Time.realtimeSinceStartup;
                        
                        formattedCode = SyntaxHighlight.Colorize(everythingBeforeDeletion);
                        formattedCode = SyntaxHighlight.BoldKeywords(formattedCode);
                        
                        float highlightDuration = Time.realtimeSinceStartup - highlightStartTime;
                        // One pass longer than 0.1 s disables colouring on later repaints, since
                        // OnGUI runs on every received delta and slow highlighting would stall the
                        // editor.
                        _highlightDurationExceeded = highlightDuration > 0.1f;
                    }
                    
                    formattedCode += onlyTheDeletion;
                }
            }

            if (!_isGenerationComplete)
            {
                // scroll to the bottom while generating code
                var codeToBeMeasured = isDeletionOnly ? _code : formattedCode;
                // Scrolling to the content height minus 200 pixels keeps the newest lines in view.
                // In deletion-only mode, only the received code is measured, so the dimmed tail
                // does not pull the view past the new text.
                float height = _codeStyle.CalcHeight(new GUIContent(codeToBeMeasured), position.width - 10) - 200;
                
                _scrollPosition = new Vector2(0, height);
            }

            // allow the code to have horizontal scroll if it gets too long
            _scrollPosition = BeginScrollView(_scrollPosition, false, false, GUIStyle.none, GUIStyle.none, GUIStyle.none, GUILayout.Width(position.width));

            // The returned text is never stored in _code. Clearing editingTextField drops keyboard
            // focus whenever a change is attempted after completion, and always while streaming.
            var result = TextArea(formattedCode, _codeStyle, GUILayout.ExpandHeight(true), GUILayout.Width(position.width-6));
            
            if (_isGenerationComplete)
            {
                if (result != formattedCode)
                {
                    EditorGUIUtility.editingTextField = false;
                }
            }
            else
            {
                EditorGUIUtility.editingTextField = false;
            }
            EndScrollView();

            var messageBelowCode = $"{ChatbotName} is generating code...";
            if (Time.realtimeSinceStartup - _latestDeltaReceivedTime > 1)
            {
                messageBelowCode += " <i>This is taking a while. This could be because the servers are busy.</i>";
            }
            
            // A broken result shows the compiler output in the code font at size 11. Other footers
            // use the normal word-wrapped label font at size 12.
            var messageStyle = new GUIStyle(EditorStyles.wordWrappedLabel)
            {
                richText = true,
                font     = _generatedCodeIsBroken ? _codeStyle.font : EditorStyles.wordWrappedLabel.font,
                fontSize = _generatedCodeIsBroken ? 11 : 12,
            };
            LabelField(_isGenerationComplete ? _footer : messageBelowCode, messageStyle);

            if (ShowingShaderPreview)
            {
                // show a material using the new shader if it can be compiled
                if (_shaderPreviewMaterialEditor == null && !_generatedCodeIsBroken)
                {
                    // Builds an in-memory shader from the generated text once. If it yields a
                    // shader, a material editor is made for a new material, and the window grows
                    // by 150 pixels to fit the preview.
                    var shader = ShaderUtil.CreateShaderAsset(_code);

                    // compilation can fail
                    if (!_generatedCodeIsBroken && shader)
                    {
                        _shaderPreviewMaterialEditor = (MaterialEditor)UnityEditor.Editor.CreateEditor(new Material(shader));
                        
                        position = new Rect(position.x, position.y, position.width, position.height + 150);
                    }
                }

                if (_shaderPreviewMaterialEditor != null)
                {
                    var shader = ((Material)_shaderPreviewMaterialEditor.target).shader;

                    // Checked on every repaint. A shader with errors rewrites the footer and marks
                    // the result broken, which replaces the decision buttons with the fix and
                    // revert options.
                    if (ShaderUtil.ShaderHasError(shader))
                    {
                        string errors = string.Empty;
                        var shaderMessages = ShaderUtil.GetShaderMessages(shader);
                        
                        // Messages display weirdly, so replace new lines with our own
                        string whitespace = "    ";
                        // Each message is indented with four spaces for the footer. The stored
                        // error swaps those spaces for newlines. Example: messages "A" and "B"
                        // become "    A\n    B" in the footer and "A\n\nB" in _compilationError.
                        errors = shaderMessages.Aggregate(errors, (current, message) => current + whitespace + message.message + "\n");
                        errors = errors.TrimEnd('\n');  // remove the last \n

                        _footer = $"<color={ErrorTextColor}><b>{ChatbotName} generated shader that produces error{(shaderMessages.Length > 1 ? "s" : "")}:</b></color>\n" + errors;
                        
                        _generatedCodeIsBroken = true;
                        _compilationError      = errors.Replace(whitespace, "\n").TrimStart('\n');
                    }

                    var lineColor = EditorGUIUtility.isProSkin ? new Color(0.4f, 0.4f, 0.4f) : new Color(0.8f, 0.8f, 0.8f);

                    const float borderThickness = 1;

                    var upperPreviewBorder = EditorGUILayout.GetControlRect(false, borderThickness);
                    // Each border is widened by one pixel on the left and two on the right, so it
                    // spans the edges of the properties block.
                    upperPreviewBorder.x -= 1;
                    upperPreviewBorder.width += 3;
                    EditorGUI.DrawRect(upperPreviewBorder, lineColor);

                    // shader properties
                    _shaderPreviewMaterialEditor.PropertiesGUI();

                    // preview shader
                    if (!_generatedCodeIsBroken)
                    {
                        var previewRect = EditorGUILayout.GetControlRect(GUILayout.Width(position.width - 10), GUILayout.Height(150));
                        previewRect.x += 2;   // prevent drawing beyond the window's right border
                        // A window too thin to leave any positive area skips the preview draw, but
                        // the borders are still laid out.
                        if (previewRect.width > 0 && previewRect.height > 0)   // ignore if window is too thin
                        {
                            _shaderPreviewMaterialEditor.DrawPreview(previewRect);
                        }

                        // GUI below the shader preview is not able to draw a horizontal line without overlapping the preview
                        // so, we just draw our lines first
                        var lowerPreviewBorder = EditorGUILayout.GetControlRect(false, borderThickness);
                        lowerPreviewBorder.x -= 1;
                        lowerPreviewBorder.width += 3;
                        EditorGUI.DrawRect(lowerPreviewBorder, lineColor);
                        // add vertical lines
                        float height = lowerPreviewBorder.y - upperPreviewBorder.y;
                        // The side lines run from the upper border to the lower one. The right
                        // line sits one pixel inside the widened border's right edge.
                        EditorGUI.DrawRect(new Rect(upperPreviewBorder.x, upperPreviewBorder.y, borderThickness, height), lineColor);
                        EditorGUI.DrawRect(new Rect(upperPreviewBorder.x + upperPreviewBorder.width - 1, upperPreviewBorder.y, borderThickness, height), lineColor);
                    }

                    Space();
                }
            }

            const int padding = 5;
            float parentWidth = position.width;
            
            if (_isGenerationComplete && _completedWithNoCode)
            {
                BeginHorizontal();
                if (_targetFile)
                {
                    // The path is re-read from the target asset on each repaint in the no-code
                    // state, so Reject and the prompt window work on the file as it currently
                    // sits.
                    _path = AssetDatabase.GetAssetPath(_targetFile);
                }

                if (GUILayout.Button("Edit Prompt"))
                {
                    // When a revert is pending, Reject rewrites the file and causes a reload. The
                    // prompt window is then opened from OnAfterAssemblyReload rather than right
                    // away.
                    if (_targetFile && _revertIfNoCode)
                    {
                        _reopenPromptWindowOnAssemblyReload = true;
                    }
                    else
                    {
                        PromptWindow.ShowWindow(_type, _targetGameObject, _targetFolder, _targetFile, "Edit Prompt");
                    }
                    Reject();
                }

                if (GUILayout.Button("Cancel"))
                {
                    Reject();
                }
                
                EndHorizontal();
            }

            // Escape is read here but acted on further down, after the broken-code buttons have
            // had a chance to handle the same event.
            bool esc = Event.current.keyCode == KeyCode.Escape;
            
            // allow the user to edit the prompt for broken code
            if (_generatedCodeIsBroken)
            {
                BeginHorizontal();
                
                // allow the user to try again with default chatbot settings
                if (GUILayout.Button(
                        new GUIContent($"Ask {ChatbotName} to Fix It",
                            $"{ChatbotName} will try to fix the error in the generated code."),
                        EditorStyles.miniButtonLeft))
                {
                    // The follow-up runs in a new window. This one closes first, and the
                    // replacement gets the same targets plus the revert state.
                    Close();

                    var window = GetWindow<StreamingResultsWindow>(true);

                    // for some odd reason, the error message for missing usings look different
                    string fixInstruction =
                        _compilationError.ToLower().Contains("are you missing a using directive or an assembly reference")
                            ? "Fix references to the missing types or replace them with default Unity components. "
                            : "Change the script to fix the error. ";
                    
                    string requestPrompt = "I'm trying to fix Unity code. I'm getting this error: \n\"" + _compilationError +
                                           "\"\n" + fixInstruction +
                                           "I do not need any explanation, only the code body." +
                                           "The current broken code is below.\n" + _code;
                    
                    DevLog.Log(requestPrompt);

                    // Temperature 0 is passed for the fix request, together with the timeout from
                    // the settings.
                    Action cancelCallback = window.StreamFrom(_chatbot, requestPrompt, 0, Settings.instance.timeout);

                    window.Initialize(cancelCallback, _chatbot, _type, _targetGameObject, _targetFolder, _targetFile);
                    
                    // Set up for revert and re-edit
                    var target = AssetImporter.GetAtPath(_path);
                    window.SetRevertState(_path, _codeBeforeEdit, target);
                    window.Show();
                }

                var rollbackContent =
                    new GUIContent("Revert and Edit Prompt", "Roll back the changes and edit the prompt. [Backspace]\nTo revert the changes without editing the prompt, hit [Esc].");
                bool backspace = Event.current.keyCode == KeyCode.Backspace;
                
                // Backspace acts like this button, and it also asks for the prompt window to
                // reopen after the revert's reload.
                if (GUILayout.Button(rollbackContent, EditorStyles.miniButtonMid) || backspace)
                {
                    _reopenPromptWindowOnAssemblyReload = true;
                    Reject();
                }

                var openFile = new GUIContent("Accept and Edit File", "Open the generated script in the editor to edit it manually. [Ctrl/Cmd + Enter]");
                bool ctrlEnter = (Event.current.control || Event.current.command) && Event.current.keyCode == KeyCode.Return;

                // Opens the already-saved broken script in the external editor and closes this
                // window without reverting.
                if (GUILayout.Button(openFile, EditorStyles.miniButtonRight) || ctrlEnter)
                {
                    OpenGeneratedScript();
                    Close();
                }

                EndHorizontal();

                var acceptContent = new GUIContent("Accept", "Accept the generated code even though it is broken. You can edit the generated script in the editor later. [Enter]");
                if (GUILayout.Button(acceptContent))
                {
                    // The broken code is already on disk, so accepting only closes the window.
                    Close();
                }
            }

            // if esc is pressed, close the window
            // we want to do this late so that the edit prompt button can ask custom questions
            if (esc)
            {
                Reject();
            }
            
            // since the cancel button shows up on top of the response textbox when the text is long...
            var cancelContent = new GUIContent("Cancel", "Cancel script generation. [Esc]");
            if (!_isGenerationComplete && GUILayout.Button(cancelContent))
            {
                Reject();
            }

            // buttons that appear at the bottom when the generation is done
            if (_isGenerationComplete && !_generatedCodeIsBroken && !_completedWithNoCode && !AutoAccept && !_acceptHasBeenClicked)
            {
                BeginHorizontal();

                Space(padding);

                // Each of the four buttons gets a fifth of the window width minus 18 pixels. At
                // 600 pixels wide, each is 102 pixels.
                var multipleButtons = GUILayout.Width(parentWidth / 5 - padding * 3 - 3);
                
                var showFollowUpPromptContent = new GUIContent("Edit Prompt", "Do not save the generated script and edit the prompt. [Backspace]");
                bool backspace = Event.current.keyCode == KeyCode.Backspace;
                
                if (GUILayout.Button(showFollowUpPromptContent, EditorStyles.miniButtonLeft, multipleButtons) || backspace)
                {
                    // The prompt window opens before Reject, because Reject may close this window.
                    PromptWindow.ShowWindow(_type, _targetGameObject, _targetFolder, _targetFile, "Edit Prompt");
                    Reject();
                }
                
                var rejectContent = new GUIContent("Reject", "Do not save the generated script. [Esc]");
                if (GUILayout.Button(rejectContent, EditorStyles.miniButtonRight, multipleButtons))
                {
                    Reject();
                }
                
                Space(padding);
                
                var followup = new GUIContent("Follow-up", $"Iterate with {ChatbotName} on the generated code.");
                if (GUILayout.Button(followup, EditorStyles.miniButtonLeft, multipleButtons))
                {
                    // Opens a follow-up prompt that receives the generated code as context. This
                    // window stays open.
                    PromptWindow.ShowWindow(_type, _targetGameObject, _targetFolder, _targetFile, "Follow Up").SetFollowUpContext(_code);
                }
                
                var openFile = new GUIContent("Open File", "Save the generated script and open it in the editor. [Ctrl/Cmd + Enter]");
                if (GUILayout.Button(openFile, EditorStyles.miniButtonMid, multipleButtons))
                {
                    Accept();
                    _openFileWhenDone = true;
                }
                // Ctrl/Cmd+Enter sets the open flag. The same event has keyCode Return, so the
                // Accept check just below also saves the file, and the script opens after the
                // reload.
                _openFileWhenDone |= (Event.current.control || Event.current.command) && Event.current.keyCode == KeyCode.Return;
                
                var acceptStyle = new GUIStyle(EditorStyles.miniButtonRight)
                {
                    fontStyle = FontStyle.Bold
                };
                // Plain Enter accepts, like the button.
                if (GUILayout.Button(new GUIContent("Accept", "Save the generated script. [Enter]"), acceptStyle, multipleButtons) || Event.current.keyCode == KeyCode.Return)
                {
                    Accept();
                }
                
                Space(padding);

                EndHorizontal();
                
                Space();
            }
            
            Space();
        }

        /// <summary>
        /// Streams the chatbot's answer to the prompt into this window; returns the callback that
        /// cancels it.
        /// </summary>
        public Action StreamFrom(Chatbot chatbot, string prompt, float temperature, int timeout)
        {
            return chatbot switch
            {
                Chatbot.ChatGpt => ChatGptService.StreamQuery(prompt,
                    temperature,
                    timeout,
                    Settings.instance.chatGptModel,
                    delta => AddDelta(delta),
                    _ => OnScriptGenerationCompleted(),
                    () => Close()),
                
                Chatbot.Azure => AzureService.StreamQuery(prompt,
                    temperature,
                    timeout,
                    delta => AddDelta(delta),
                    text =>
                    {
                        SetCode(text);
                        OnScriptGenerationCompleted();
                    },
                    () => Close()),
                
                Chatbot.Gemini => Gemini.SendRequest(prompt,
                    temperature,
                    timeout,
                    Settings.instance.geminiModel,
                    text => SetCode(text),
                    text =>
                    {
                        SetCode(text);
                        OnScriptGenerationCompleted();
                    },
                    () => Close()),
                
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        /// <summary>
        /// Appends a streamed chunk and strips markdown fences from the whole accumulated text each
        /// time. A fence that arrives split across chunks is therefore removed once it is complete.
        /// </summary>
        public void AddDelta(string delta)
        {
            _code += delta;
            _code = CodeAnalysis.TrimMarkdownCodeMarkers(_code);
            _latestDeltaReceivedTime = Time.realtimeSinceStartup;
            Repaint();
        }
        
        /// <summary>
        /// Replaces the code outright, for services that deliver the full text so far or at the
        /// end. It applies the same fence trimming and timestamp as AddDelta.
        /// </summary>
        public void SetCode(string code)
        {
            _code = code;
            _code = CodeAnalysis.TrimMarkdownCodeMarkers(_code);
            _latestDeltaReceivedTime = Time.realtimeSinceStartup;
            Repaint();
        }

        /// <summary>
        /// Called once per generation. It finalises the code, fills in the name, path and footer,
        /// and hands off to Accept when auto-accept applies.
        /// </summary>
        public void OnScriptGenerationCompleted()
        {
            _isGenerationComplete = true;
            
            // scroll to the bottom
            _scrollPosition = new Vector2(0, float.PositiveInfinity);

            // FixCode may rewrite _code in place. A false result switches to the no-code state,
            // which shows only Edit Prompt and Cancel.
            bool codeIsFixed = CodeAnalysis.FixCode(ref _code, _type);
            if (!codeIsFixed)
            {
                _completedWithNoCode = true;
                
                _codeStyle.wordWrap = true;
                _footer = $"<b>{ChatbotName} did not generate valid code.</b> Please try again with a different prompt or temperature.";
                
                Repaint();
                return;
            }
            
            (_itemName, _path) = CodeAnalysis.ExtractDetails(_code, _type, TargetIsExistingCodeFile ? _targetFile : null, _targetFolder);
            // Only components, UI documents and shaders are supported here. Any other type throws
            // before the footer is set.
            var itemType = _type switch
            {
                AssetType.Components => "component",
                AssetType.UiDocument  => "UI document",
                AssetType.Shaders    => "shader",
                _                    => throw new ArgumentOutOfRangeException()
            };
            _footer = !TargetIsExistingCodeFile ? $"Creating {itemType} <b>{_itemName}</b> at <b>{_path}</b>." : $"Replacing {itemType} at <b>{_path}</b> with <b>{_itemName}</b>.";
            
            if (AutoAccept)
            {
                Accept();
            }
            
            Repaint();
        }

        void AddScriptToGameObject()
        {
            // The new script is looked up by name among all loaded MonoScript objects, and the
            // first match wins. _itemName must therefore equal the asset's name.
            var script = Resources.FindObjectsOfTypeAll<MonoScript>().FirstOrDefault(s => s.name == _itemName);
            if (script != null)
            {
                // arguably, adding the script to the gameobject should not be the job of this class, but it's simpler this way
                var component = _targetGameObject.AddComponent(script.GetClass());
                if (component != null)
                {
                    Undo.RegisterCreatedObjectUndo(component, "AI Toolbox");
                }
                else
                {
                    Debug.LogError($"<b>[AI Toolbox]</b> Script <b>{_itemName}</b> can't be added to <b>{_targetGameObject.name}</b> GameObject. Please check any errors in the Console.");
                }
            }
            else
            {
                Debug.LogError($"<b>[AI Toolbox]</b> Script <b>{_itemName}</b> can't be added to <b>{_targetGameObject.name}</b> GameObject. Please check any errors in the Console.");
            }
        }

        void AddScriptToPrefab()
        {
            var script = Resources.FindObjectsOfTypeAll<MonoScript>().FirstOrDefault(s => s.name == _itemName);
            if (script != null)
            {
                // The component is added to the asset loaded from the target file's path. If no
                // GameObject is at that path, prefab is null.
                var prefab    = AssetDatabase.LoadAssetAtPath<GameObject>(AssetDatabase.GetAssetPath(_targetFile));
                // The component goes straight onto the prefab asset loaded from disk, not onto a
                // scene instance.
                var component = prefab.AddComponent(script.GetClass());
                
                if (component != null)
                {
                    Undo.RegisterCreatedObjectUndo(component, "AI Toolbox");
                }
                else
                {
                    Debug.LogError($"<b>[AI Toolbox]</b> Script <b>{_itemName}</b> can't be added to <b>{_targetGameObject.name}</b> GameObject. Please check any errors in the Console.");
                }
            }
            else
            {
                Debug.LogError($"<b>[AI Toolbox]</b> Script <b>{_itemName}</b> can't be added to <b>{_targetGameObject.name}</b> GameObject. Please check any errors in the Console.");
            }
        }

        void OpenGeneratedScript()
        {
            // Loads the file at the saved path as a script. A path that holds no MonoScript, such
            // as a shader, logs the error instead.
            var script = AssetDatabase.LoadAssetAtPath<MonoScript>(_path);
            
            if (script != null)
            {
                AssetDatabase.OpenAsset(script);
            }
            else
            {
                Debug.LogError($"<b>[AI Toolbox]</b> Script <b>{_itemName}</b> can't be opened. Please check any errors in the Console.");
            }
        }
    }
}
