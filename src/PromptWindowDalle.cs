/*
 * An editor window that takes a text prompt, asks DALL·E for an image, saves it as a PNG asset and
 * shows it as a preview with buttons to keep, discard or regenerate it. ShowWindow opens it,
 * loading saved preferences through Initialize and sizing it through UpdateWindowRect. OnGUI draws
 * the prompt, resolution, tileable and advanced controls and calls HandleSubmit on a button or
 * Ctrl/Cmd+Enter. HandleSubmit stores the settings and runs RunGenerator, whose nested callbacks
 * get a file name from ChatGPT, write the file and, when tileable, send a second inpainting
 * request. The fields _isGenerating, _footerText, _cancelCallback, _preview and _lastImagePath
 * carry state between the GUI and those callbacks, and the window resizes itself as sections
 * appear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using UnityEditor;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AiToolbox.Editor
{
    internal sealed class PromptWindowDalle : EditorWindow
    {
        /// <summary>
        /// Pixel height added to or removed from the window when the advanced foldout opens or
        /// closes; the prompt-fit check in OnGUI also adds one line height on top of it.
        /// </summary>
        private const float AdvancedOptionsHeight = 86;
        private const float TileableOptionsHeight = 20;
        /// <summary>
        /// Side length of the preview rect, the base for the window width in UpdateWindowRect, and
        /// the height the window grows by when the first image arrives.
        /// </summary>
        private const int PreviewSize = 400;
        /// <summary>
        /// Each texture returned by the first request is added here and stays referenced by the
        /// window; nothing in this class removes entries.
        /// </summary>
        private readonly List<Texture2D> _textureReferences = new List<Texture2D>();
        private bool _advancedOptionsExpanded;
        private bool _saveToHistory;
        /// <summary>
        /// Zero when the project settings disable timeouts; passed unchanged to every request.
        /// </summary>
        private int _timeout;
        private Vector2 _scrollPosition;
        /// <summary>
        /// Returned by the latest DalleService.Request and replaced when the tiling request starts,
        /// so Cancel and Escape stop whichever stage is running; null before the first submit.
        /// </summary>
        private Action _cancelCallback;
        private bool _isGenerating;
        private string _prompt = "";
        private Texture2D _preview;
        /// <summary>
        /// Asset path of the most recently saved PNG. Null or empty means nothing has been saved
        /// yet, which decides whether the window grows to fit the preview.
        /// </summary>
        private string _lastImagePath;
        private Vector2Int _resolution = new Vector2Int(512, 512);
        private int _resolutionIndex;
        /// <summary>
        /// Set by "Discard and Regenerate", or by cancelling during tiling, so the next saved image
        /// deletes the previous file; "Save and Regenerate" clears it.
        /// </summary>
        private bool _deletePreviousImage;
        private bool _tileable;
        /// <summary>
        /// Seam width as a fraction of the image side, limited to 0–0.25 by the slider.
        /// </summary>
        private float _seamSize;
        private string _footerText;
        /// <summary>
        /// Mean of sampled pixels of the generated image; its inverse tints the seam overlay.
        /// </summary>
        private Color _averageColor;
        [CanBeNull]
        private DefaultAsset _targetFolder;

        /// <summary>
        /// GetWindow reuses an open window of this type, so calling this again re-runs Initialize
        /// on it, resets its size and recentres it.
        /// </summary>
        public static PromptWindowDalle ShowWindow(DefaultAsset targetFolder, string title)
        {
            var window = GetWindow<PromptWindowDalle>(true, title);
            window.Initialize(targetFolder);
            window.UpdateWindowRect();
            window.Show();
            return window;
        }

        /// <summary>
        /// Restores the last submitted prompt, resolution, tileable flag and seam size. The
        /// resolution index and the resolution are stored separately, and OnGUI recomputes the
        /// resolution from the index every frame.
        /// </summary>
        private void Initialize([CanBeNull] DefaultAsset targetFolder)
        {
            _targetFolder = targetFolder;
            _saveToHistory = EditorPrefsService.GetSaveToHistory();
            _timeout = Settings.instance.useTimeout ? Settings.instance.timeout : 0;

            _prompt = EditorPrefsService.GetPromptDalle();
            _resolutionIndex = EditorPrefsService.GetImageResolutionIndex();
            _resolution = EditorPrefsService.GetImageResolution();
            _tileable = EditorPrefsService.GetTileable();
            _seamSize = EditorPrefsService.GetSeamSize();

            _isGenerating = false;
        }

        /// <summary>
        /// Only checks that a key is set, not that it is valid.
        /// </summary>
        private bool IsApiKeyOk => !string.IsNullOrEmpty(Settings.instance.openAiApiKey);

        private void OnGUI()
        {
            // Enable gui at the start of the frame
            GUI.enabled = true;

            if (!IsApiKeyOk)
            {
                EditorGUILayout.HelpBox("API Key hasn't been set. Please check the project settings.", MessageType.Error);
                if (GUILayout.Button("Open Project Settings"))
                {
                    SettingsService.OpenProjectSettings("Project/AI Toolbox");
                    Close();
                }

                // Returning here skips all other controls until a key is configured.
                return;
            }

            if (_preview != null)
            {
                var r = GUILayoutUtility.GetRect(PreviewSize, PreviewSize);
                // Insets the preview by 5 pixels on every side, so a 400 pixel rect draws the
                // texture in 390.
                r = new Rect(r.x + 5, r.y + 5, r.width - 10, r.height - 10);
                GUI.DrawTexture(r, _preview, ScaleMode.ScaleToFit);

                if (_tileable)
                {
                    // Seam margin is seam size times the preview's width, e.g. 0.1 * 390 = 39.
                    // It outlines the inner area of the preview that is kept outside the seams.
                    int margin = Mathf.RoundToInt(_seamSize * r.width);
                    var center = new Rect(r.x + margin, r.y + margin, r.width - margin * 2, r.height - margin * 2);
                    // Inverting the average colour at 25% alpha keeps the overlay visible against
                    // the image, e.g. a mostly dark image gets a light tint.
                    var color = new Color(1 - _averageColor.r, 1 - _averageColor.g, 1 - _averageColor.b, 0.25f);
                    GUI.DrawTexture(center, Texture2D.whiteTexture,
                        ScaleMode.StretchToFill, true, 0, color, 1, 1);
                }
            }

            // Disables every following control while a request is running; the footer turns GUI
            // back on for its Cancel button.
            GUI.enabled = !_isGenerating;

            _scrollPosition = EditorGUILayout.BeginScrollView(_scrollPosition);
            _prompt = EditorGUILayout.TextArea(_prompt, new GUIStyle(EditorStyles.textArea) { wordWrap = true },
                GUILayout.ExpandHeight(true));
            var promptHeight = EditorStyles.textArea.CalcHeight(new GUIContent(_prompt), position.width);
            var advancedOptionsHeight = _advancedOptionsExpanded
                ? (AdvancedOptionsHeight + EditorGUIUtility.singleLineHeight)
                : 0;
            var tileableHeight = _tileable ? TileableOptionsHeight : 0;
            // Grows the window when the wrapped prompt plus 60 pixels of fixed controls and any
            // open sections no longer fit. Example: prompt 100, window 120, both sections closed
            // gives 100 - 120 + 60 = 40, so the window gets 40 taller and moves up 20, growing
            // evenly about its centre.
            var heightDelta = promptHeight - position.height + 60 + advancedOptionsHeight + tileableHeight;
            if (heightDelta > 0)
            {
                position = new Rect(position.x, position.y - heightDelta * 0.5f, position.width,
                    position.height + heightDelta);
            }

            EditorGUILayout.EndScrollView();

            _prompt = PromptWindowControls.HistoryButtons(_prompt, !_isGenerating);

            // Remove free vertical space after the prompt and history buttons
            EditorGUILayout.Space(-22);


            EditorGUILayout.BeginVertical(EditorStyles.helpBox, GUILayout.Width(position.width - 60));

            // Resolution index
            var resolutionTooltip =
                "The size in pixels of the generated image.\nThese are all of the currently supported resolutions by DALL·E.";
            var resolutionContent = new GUIContent("Resolution", resolutionTooltip);
            // Index 0–2 maps to the sizes listed; any other stored index leaves the previous
            // resolution in place.
            _resolutionIndex = EditorGUILayout.Popup(resolutionContent, _resolutionIndex, new[]
                    { "256x256", "512x512", "1024x1024" }
            );

            _resolution = _resolutionIndex switch
            {
                0 => new Vector2Int(256, 256),
                1 => new Vector2Int(512, 512),
                2 => new Vector2Int(1024, 1024),
                _ => _resolution
            };

            // Tileable
            var tileableTooltip =
                "If enabled, the generated image will be seamless, meaning that it can be tiled horizontally and vertically without any visible seams.";
            var tileableContent = new GUIContent("Tileable", tileableTooltip);
            var tileable = EditorGUILayout.Toggle(tileableContent, _tileable);

            // Resize window when toggling tileable
            if (!_tileable && tileable)
            {
                // Resizes only on the frame the toggle changes, by comparing the new value with
                // the stored one, so the window grows or shrinks by 20 pixels once per change.
                position = new Rect(position.x, position.y, position.width,
                    position.height + TileableOptionsHeight);
            }
            else if (_tileable && !tileable)
            {
                position = new Rect(position.x, position.y, position.width,
                    position.height - TileableOptionsHeight);
            }

            _tileable = tileable;

            if (_tileable)
            {
                EditorGUI.indentLevel++;

                // Seam Size
                tileableTooltip =
                    "The portion of the image that will be used to generate the seams. The higher the seam size, the more the image will be distorted.";
                tileableContent = new GUIContent("Seam Size", tileableTooltip);
                _seamSize = EditorGUILayout.Slider(tileableContent, _seamSize, 0.0f, 0.25f);

                EditorGUI.indentLevel--;
            }

            // Collapsible advanced options
            var advancedOptionsContent = new GUIContent("Advanced Options", "Override the default script generation settings.");
            var advancedOptions = EditorGUILayout.Foldout(_advancedOptionsExpanded, advancedOptionsContent);
            if (advancedOptions)
            {
                EditorGUILayout.BeginVertical(EditorStyles.helpBox);

                PromptWindowControls.AdvancedOptions(ref _timeout, ref _saveToHistory, "ChatGPT");
            }

            if (!_advancedOptionsExpanded && advancedOptions)
            {
                // Same one-time resize as the tileable toggle, using the advanced options height.
                position = new Rect(position.x, position.y, position.width,
                    position.height + AdvancedOptionsHeight);
            }
            else if (_advancedOptionsExpanded && !advancedOptions)
            {
                position = new Rect(position.x, position.y, position.width,
                    position.height - AdvancedOptionsHeight);
            }

            _advancedOptionsExpanded = advancedOptions;

            EditorGUILayout.EndVertical();


            // Puts the generate button and the result buttons on one row only once a preview
            // exists; the row is closed after the Done button.
            if (_preview != null)
                EditorGUILayout.BeginHorizontal();

            var generateContent = new GUIContent(_preview == null ? "Generate" : "Save and Regenerate",
                "Starts the image generation process. [Ctrl+Enter / Cmd+Enter]");
            // Either Control or Command with Return triggers it, matching Windows and macOS
            // shortcuts.
            var isHotKeyDown = Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Return &&
                               (Event.current.modifiers & (EventModifiers.Control | EventModifiers.Command)) != 0;
            if (GUILayout.Button(generateContent) || isHotKeyDown)
            {
                // Keeps the current image; the new one is saved next to it under its own name.
                _deletePreviousImage = false;
                HandleSubmit();
            }


            // Render the result buttons if there is a preview
            if (_preview != null)
            {
                if (GUILayout.Button("Discard and Regenerate"))
                {
                    // Marks the current image so saveImage deletes it before writing the
                    // replacement.
                    _deletePreviousImage = true;
                    HandleSubmit();
                }

                if (GUILayout.Button("Discard"))
                {
                    // Deletes the last saved asset and closes the window without generating again.
                    var tex = AssetDatabase.LoadAssetAtPath<Texture2D>(_lastImagePath);
                    AssetDatabase.DeleteAsset(AssetDatabase.GetAssetPath(tex));
                    _isGenerating = false;
                    Close();
                }

                if (GUILayout.Button("Done", EditorStyles.miniButton))
                {
                    // Selects the saved texture in the Project view before closing.
                    Selection.activeObject = AssetDatabase.LoadAssetAtPath<Texture2D>(_lastImagePath);
                    _isGenerating = false;
                    Close();
                }

                EditorGUILayout.EndHorizontal();
            }

            if (_isGenerating)
            {
                GUI.enabled = true;

                EditorGUILayout.BeginHorizontal();

                var footerText = _footerText;
                // Cycles 0–3 trailing dots, changing twice per second; e.g. at 5.7 seconds,
                // (int)11.4 = 11 and 11 % 4 = 3 dots. Repaint below keeps the animation moving
                // without input.
                var dots = (int)(EditorApplication.timeSinceStartup * 2f) % 4;
                for (var i = 0; i < dots; i++) footerText += ".";

                EditorGUILayout.LabelField(footerText, EditorStyles.boldLabel);
                Repaint();

                if (GUILayout.Button("Cancel", EditorStyles.miniButton))
                {
                    _isGenerating = false;
                    _cancelCallback?.Invoke();

                    // During tiling the untiled image is already on disk, so the next saved image
                    // replaces it instead of leaving it behind.
                    if (footerText.ToLower().Contains("tiling"))
                        _deletePreviousImage = true;
                }

                EditorGUILayout.EndHorizontal();
            }

            // Escape cancels any running request and closes the window.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            {
                _isGenerating = false;
                _cancelCallback?.Invoke();
                Close();
            }
        }

        /// <summary>
        /// Settings are saved before the request so the next opened window restores them. Only
        /// exceptions thrown while starting the request are caught here; failures reported later go
        /// through AbortQuery.
        /// </summary>
        private void HandleSubmit()
        {
            EditorPrefsService.SetPromptDalle(_prompt);
            EditorPrefsService.SetImageResolution(_resolution);
            EditorPrefsService.SetImageResolutionIndex(_resolutionIndex);
            EditorPrefsService.SetTileable(_tileable);
            EditorPrefsService.SetSeamSize(_seamSize);

            _isGenerating = true;
            _footerText = "Generating, please wait";

            try
            {
                RunGenerator();
            }
            catch (Exception e)
            {
                _isGenerating = false;
                Debug.Log($"<color=red><b>DALL·E</b> Error:</color> {e.Message}");
            }
        }

        private void RunGenerator()
        {
            // The composed prompt is sent only in the first request; the tiling request below uses
            // the raw prompt.
            var fullPrompt = PromptBuilder.Compose(AssetType.Textures, _prompt);

            DevLog.Log($"Core prompt: {_prompt}\n Full prompt: {fullPrompt}");

            // Requests one image. The callbacks handle success, failure (AbortQuery) and the
            // download stage, which only updates the footer text.
            _cancelCallback = DalleService.Request(fullPrompt, 1, _resolution, _timeout, (Texture2D texture) =>
            {
                // Save image to folder
                var folder = _targetFolder != null ? AssetDatabase.GetAssetPath(_targetFolder) : Settings.instance.path;
                // Uses the folder the window was opened for, otherwise the path from the project
                // settings.
                AssetService.CreateFolder(folder);

                _textureReferences
                    .Add(texture); // I kept crashing so decided to store the texture in this script for now.

                // Fallback name from the prompt: "A red brick wall!" becomes "a_red_brick_wall_"
                // and then "a_red_brick_wall" after trimming, with runs of underscores collapsed
                // and at most 40 characters kept.
                var getFilenameFromPrompt = new Func<string>(() => {
                    var result = _prompt.ToLower();
                    result = Regex.Replace(result, "[^a-zA-Z0-9]", "_"); // Replace illegal characters with underscores
                    result = result.Trim('_').Trim('"');
                    result = Regex.Replace(result, "_+", "_"); // Replace multiple underscores with single underscore
                    result = result.Substring(0, Math.Min(result.Length, 40)); // Trim to 40 characters

                    return result;
                });
                // Writes the image under the given name, then shows the preview and, if tileable,
                // starts the seam request.
                var saveImage = new Action<string>(fileName =>
                {
                    // Removes quotes around the name and replaces characters not allowed in file
                    // names, plus both slashes, with underscores.
                    fileName = fileName.Trim('"').Trim();
                    var invalidFileNameChars = Path.GetInvalidFileNameChars();
                    fileName = new string(fileName
                        .Select(c => invalidFileNameChars.Contains(c) || c == '/' || c == '\\' ? '_' : c)
                        .ToArray());
                    var path = folder + "/" + fileName + ".png";
                    DevLog.Log($"Saving image to folder, name, extension: {path}");

                    // Deleting first means a regenerated image can reuse the name the old file
                    // had.
                    if (_deletePreviousImage && !string.IsNullOrEmpty(_lastImagePath))
                        AssetDatabase.DeleteAsset(_lastImagePath);

                    // If an image with the same name already exists, append a number to the name
                    if (AssetDatabase.LoadAssetAtPath<Texture2D>(path) != null)
                    {
                        // Adds the first free number: if "wall.png" exists, tries "wall (1).png",
                        // then "wall (2).png", and so on.
                        var i = 1;
                        while (AssetDatabase.LoadAssetAtPath<Texture2D>(path) != null)
                        {
                            path = $"{folder}/{fileName} ({i}).png";
                            i++;
                        }
                    }

                    var bytes = texture.EncodeToPNG();
                    try
                    {
                        File.WriteAllBytes(path, bytes);
                    }
                    catch (Exception e)
                    {
                        // Retry with regenerated file name
                        path = folder + "/" + getFilenameFromPrompt.Invoke() + ".png";
                        // The second attempt uses the prompt-derived name. If it also fails, the
                        // dialog shows the first error's message and AbortQuery closes the window.
                        DevLog.Log($"Invalid name, retrying with: {path}");
                        try
                        {
                            File.WriteAllBytes(path, bytes);
                        }
                        catch (Exception)
                        {
                            // Retry failed, show error
                            EditorUtility.DisplayDialog("DALL·E",
                                $"Couldn't save image to {path}.\n\n{e.Message}", "OK");
                            AbortQuery();
                            return;
                        }
                    }

                    // Restore position if there are no images currently, otherwise it means that we are regenerating, so we can keep the resized position.
                    if (_preview == null && string.IsNullOrEmpty(_lastImagePath))
                        position = new Rect(position.x, position.y - PreviewSize * 0.5f, position.width,
                            position.height + PreviewSize);


                    // Refresh imports the file written directly to disk so it can be loaded as an
                    // asset for the preview.
                    _lastImagePath = path;
                    AssetDatabase.Refresh();
                    _preview = AssetDatabase.LoadAssetAtPath<Texture2D>(path);
                    DevLog.Log($"Image saved to: {path}. Preview: {_preview}");

                    // Sample some pixels for the average color
                    _averageColor = Color.black;
                    Color[] pixels = texture.GetPixels();
                    // Samples about 1500 pixels at a fixed step and divides by 1500. For 512x512,
                    // 262144 / 1500 gives step 174 and 1507 samples, so the result is close to the
                    // true mean.
                    var stride = Mathf.Max(1, pixels.Length / 1500);
                    for (var i = 0; i < pixels.Length; i += stride)
                        _averageColor += pixels[i];

                    _averageColor /= 1500;

                    // Inpaint if tileable
                    if (_tileable)
                    {
                        // PrepareForInpainting returns a rearranged texture and a mask; the second
                        // request fills the masked area, the result is rearranged back and
                        // overwrites the same file. _isGenerating stays true until that callback
                        // runs.
                        _footerText = "Tiling the image, please wait";
                        var (rearrangedTexture, mask) =
                            ImageTiling.PrepareForInpainting(texture, _seamSize);
                        _cancelCallback =
                            DalleService.Request(_prompt, 1, _resolution, rearrangedTexture, mask, _timeout,
                                (Texture2D result) =>
                                {
                                    _isGenerating = false;
                                    ImageTiling.Rearrange(result);
                                    // The preview becomes the in-memory result texture instead of
                                    // the reloaded asset.
                                    _preview = result;
                                    var bytes = result.EncodeToPNG();
                                    File.WriteAllBytes(path, bytes);
                                    AssetDatabase.Refresh();
                                }, AbortQuery, () => _footerText = "Downloading image, please wait");
                    }
                    else
                    {
                        _isGenerating = false;
                    }
                });

                // Asks ChatGPT for a file name; an empty answer or a failed query falls back to
                // the prompt-derived name.
                _footerText = "Generating file name, please wait";
                const string message =
                    "Create a filename for an image. Do not include the file extension. The image description is the following: \"{0}\". ";
                ChatGptService.QuickQuery(string.Format(message, _prompt), 0, _timeout,
                    Settings.instance.chatGptModel,
                    resultName => { saveImage.Invoke(string.IsNullOrEmpty(resultName) ? getFilenameFromPrompt.Invoke() : resultName); },
                    () => { saveImage.Invoke(getFilenameFromPrompt.Invoke()); });
            }, AbortQuery, () => _footerText = "Downloading image, please wait");

            // The history entry is added as soon as the request starts, before any result arrives.
            if (_saveToHistory)
                PromptHistory.AddChatGpt(_prompt, AssetType.Textures, float.NaN, null, _targetFolder);
        }

        /// <summary>
        /// Failure callback for both image requests and for a failed save; it always closes the
        /// window.
        /// </summary>
        private void AbortQuery()
        {
            DevLog.Log("<b>[DALL·E]</b> Image generation failed.");
            _isGenerating = false;
            Close();
        }

        /// <summary>
        /// Sets a 400x160 window centred on the main editor window; with updatePosition false it
        /// keeps the current corner and only resets the size.
        /// </summary>
        private void UpdateWindowRect(bool updatePosition = true)
        {
            var newSize = new Vector2(PreviewSize, PreviewSize * 0.4f);
            var newPosition = position.position;

            if (updatePosition)
                newPosition = EditorGUIUtility.GetMainWindowPosition().center - newSize / 2;

            position = new Rect(newPosition, newSize);
        }

        private void OnEnable()
        {
            // Closes the window after a script reload; OnDisable removes the handler so it is not
            // left registered.
            AssemblyReloadEvents.afterAssemblyReload += Close;
        }

        private void OnDisable()
        {
            AssemblyReloadEvents.afterAssemblyReload -= Close;
        }
    }
}
