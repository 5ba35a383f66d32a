/*
 * Draws the editor for guiding prompts: a reorderable list of prompt texts, where each row has an
 * enable toggle and a delete button, and a popup in the list header switches between four asset
 * types. Each asset type owns two lists in Settings.instance: the prompt texts and disabled flags
 * that line up by index. Prompts and PromptsDisabled pick the two lists for the current _type. On
 * every call, OnGUI points the list at the current type's prompts, draws the rows, and offers a
 * reset button that restores the defaults built by the static Reset method. The Settings
 * constructor also uses Reset for its starting values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEditor;
using UnityEditorInternal;
using UnityEngine;

namespace AiToolbox.Editor
{
    public class GuidingPrompts
    {
        /// <summary>
        /// A copy of the default button style with rich text turned on, so the reset button can
        /// show the asset type name in bold.
        /// </summary>
        private readonly GUIStyle _richTextButtonStyle = new(GUI.skin.button) { richText = true };

        /// <summary>
        /// Created on the first OnGUI call and then kept. Its backing list is swapped whenever the
        /// selected type may have changed.
        /// </summary>
        private ReorderableList _guidingPromptsList;
        /// <summary>
        /// Set by the popup in the list header, and starts at the enum's default value.
        /// </summary>
        private AssetType _type;

        /// <summary>
        /// Returns the list stored in Settings itself, not a copy, so edits made through it change
        /// the saved settings directly. An unknown type throws.
        /// </summary>
        private List<string> Prompts => _type switch
        {
            AssetType.Components => Settings.instance.guidingPromptsComponents,
            AssetType.UiDocument => Settings.instance.guidingPromptsUiDocuments,
            AssetType.Shaders => Settings.instance.guidingPromptsShaders,
            AssetType.Textures => Settings.instance.guidingPromptsTextures,
            _ => throw new ArgumentOutOfRangeException()
        };

        /// <summary>
        /// Lines up with Prompts by index: a true entry keeps that prompt in the list but leaves it
        /// out of GetEnabledGuidingPrompts.
        /// </summary>
        private List<bool> PromptsDisabled => _type switch
        {
            AssetType.Components => Settings.instance.guidingPromptsComponentsDisabled,
            AssetType.UiDocument => Settings.instance.guidingPromptsUiDocumentsDisabled,
            AssetType.Shaders => Settings.instance.guidingPromptsShadersDisabled,
            AssetType.Textures => Settings.instance.guidingPromptsTexturesDisabled,
            _ => throw new ArgumentOutOfRangeException()
        };

        /// <summary>
        /// Builds new default lists for all four asset types through out parameters. Each call
        /// returns new list objects, so callers can store them without sharing them with anything
        /// else.
        /// </summary>
        public static void Reset(out List<string> components, out List<bool> componentsDisabled, out List<string> uiDocuments, out List<bool> uiDocumentsDisabled, out List<string> shaders, out List<bool> shadersDisabled, out List<string> textures, out List<bool> texturesDisabled)
        {
            // Each tuple holds a prompt text and whether it starts enabled. The flag is inverted
            // below because the stored lists hold disabled flags, so the first four prompts start
            // enabled and the last two start disabled.
            var defaultComponents = new List<(string, bool)>
            {
                ("The script is a MonoBehaviour.", true),
                ("Do not use any custom MonoBehaviour components.", true),
                ("If using a customizable value, expose it in the inspector.", true),
                ("Add tooltips for exposed properties, if any.", true),
                ("Include all necessary \"using\" declarations.", false),
                ("Explain code using comments.", false),
            };
            
            components = defaultComponents.Select(x => x.Item1).ToList();
            componentsDisabled = defaultComponents.Select(x => !x.Item2).ToList();
            
            uiDocuments = new List<string>
            {
                "The file is in UXML format.",
                "Do not use any C# code."
            };
            uiDocumentsDisabled = uiDocuments.Select(_ => false).ToList();
            
            shaders = new List<string>
            {
                "Add explanatory comments to the shader."
            };
            shadersDisabled = shaders.Select(_ => false).ToList();
            // Marks the only shader default as disabled by setting the last flag.
            shadersDisabled[^1] = true;
            
            textures = new List<string>
            {
                "Unity3D",
                "high resolution",
                "4K",
                "game art"
            };
            texturesDisabled = textures.Select(_ => false).ToList();
        }

        /// <summary>
        /// The list is pointed at the current type's prompts before DoLayoutList, so the drawn rows
        /// and the stored settings refer to the same list objects.
        /// </summary>
        public void OnGUI()
        {
            EditorGUI.indentLevel++;
            EditorGUILayout.BeginHorizontal();
            EditorGUILayout.LabelField(new GUIContent("Guiding Prompts", "Guiding prompts are used to provide context for the model. These prompts are used to generate each response.\n\nFor convenience, each prompt can be disabled individually. This is useful if you want to disable or enable a prompt without deleting it.\n\nWe've provided some default prompts for each asset type. Feel free to add your own prompts or remove the ones you don't need."));
            
            // A fixed 20 by 20 area next to the label holds an info icon. It repeats the label's
            // tooltip, and clicking it does nothing.
            var helpButtonRect = GUILayoutUtility.GetRect(20f, 20f, GUILayout.ExpandWidth(false));
            var helpButtonContent = EditorGUIUtility.IconContent("Info");
            helpButtonContent.tooltip = "Guiding prompts are used to provide context for the model. These prompts are used to generate each response.\n\nFor convenience, each prompt can be disabled individually. This is useful if you want to disable or enable a prompt without deleting it.\n\nWe've provided some default prompts for each asset type. Feel free to add your own prompts or remove the ones you don't need.";
            GUI.Button(helpButtonRect, helpButtonContent, EditorStyles.label);
            
            EditorGUILayout.EndHorizontal();

            // The header popup may have changed _type since the last call, so the existing list is
            // pointed at the current type's prompts.
            if (_guidingPromptsList != null)
            {
                _guidingPromptsList.list = Prompts;
            }
            
            // Dragging, the header and the add button are enabled, but the built-in remove button
            // is not. Each row draws its own trash button, which also removes the matching flag.
            _guidingPromptsList ??= new ReorderableList(Prompts, typeof(string), true, true, true, false)
            {
                drawHeaderCallback = rect => { _type = (AssetType)EditorGUI.EnumPopup(rect, "Asset type", _type); },
                drawElementCallback = (rect, index, _, _) =>
                {
                    // Skips rows whose index is past the end of the current list, for example
                    // after switching to a type with fewer prompts or after deleting a row in the
                    // same draw.
                    if (index >= Prompts.Count)
                    {
                        return;
                    }

                    // The add button grows only Prompts, so a missing flag is added as enabled.
                    // With 3 prompts and 2 flags, drawing row 2 adds the third flag.
                    if (PromptsDisabled.Count <= index)
                    {
                        PromptsDisabled.Add(false);
                    }

                    // A disabled prompt gets a read-only text area. The group closes right after
                    // the text area, so the toggle next to it can still be clicked.
                    if (PromptsDisabled[index])
                    {
                        EditorGUI.BeginDisabledGroup(true);
                    }

                    var prompt = Prompts[index];

                    // The row is one line plus 2 pixels tall, which fits inside the elementHeight
                    // of one line plus 5 set below.
                    rect.height = EditorGUIUtility.singleLineHeight + 2;
                    EditorGUILayout.BeginHorizontal();
                    // The text area leaves 45 pixels on the right. The toggle takes 20 pixels
                    // starting 40 from the right edge, and the trash button takes the last 20.
                    var textRect = new Rect(rect.x, rect.y, rect.width - 45, rect.height);
                    Prompts[index] = EditorGUI.TextArea(textRect, prompt);

                    // Rebinds the list in case the header popup changed _type earlier in this same
                    // draw.
                    if (_guidingPromptsList != null)
                    {
                        _guidingPromptsList.list = Prompts;
                    }

                    if (PromptsDisabled[index])
                    {
                        EditorGUI.EndDisabledGroup();
                    }

                    // The toggle shows "enabled" (the inverse of the flag) and stores the inverse
                    // of the result.
                    var isDisabled = PromptsDisabled[index];
                    var toggleRect = new Rect(rect.x + rect.width - 40, rect.y, 20, rect.height);
                    PromptsDisabled[index] = !EditorGUI.Toggle(toggleRect, !isDisabled);

                    var deleteRect = new Rect(rect.x + rect.width - 20, rect.y + 1, 20, rect.height);
                    var content = EditorGUIUtility.IconContent("TreeEditor.Trash");
                    // Removing a prompt also removes the flag at the same index, so the later
                    // prompts keep their own flags. The bounds check handles a flag list that is
                    // shorter than the prompts.
                    if (GUI.Button(deleteRect, content, new GUIStyle(EditorStyles.miniButton)
                        {
                            alignment = TextAnchor.MiddleCenter,
                            padding = new RectOffset(0, 0, 0, 0)
                        }))
                    {
                        Prompts.RemoveAt(index);
                        if (index < PromptsDisabled.Count) PromptsDisabled.RemoveAt(index);
                        if (_guidingPromptsList != null) _guidingPromptsList.list = Prompts;
                    }

                    EditorGUILayout.EndHorizontal();
                },
                elementHeight = EditorGUIUtility.singleLineHeight + 5
            };

            switch (_type)
            {
                case AssetType.Components:
                    Settings.instance.guidingPromptsComponents = Prompts;
                    Settings.instance.guidingPromptsComponentsDisabled = PromptsDisabled;
                    break;
                case AssetType.UiDocument:
                    Settings.instance.guidingPromptsUiDocuments = Prompts;
                    Settings.instance.guidingPromptsUiDocumentsDisabled = PromptsDisabled;
                    break;
                case AssetType.Shaders:
                    Settings.instance.guidingPromptsShaders = Prompts;
                    Settings.instance.guidingPromptsShadersDisabled = PromptsDisabled;
                    break;
                case AssetType.Textures:
                    Settings.instance.guidingPromptsTextures = Prompts;
                    Settings.instance.guidingPromptsTexturesDisabled = PromptsDisabled;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            EditorGUILayout.BeginHorizontal();
            // The 18-pixel space indents the list.
            GUILayout.Space(18);
            _guidingPromptsList.DoLayoutList();
            EditorGUILayout.EndHorizontal();

            EditorGUILayout.BeginHorizontal();
            GUILayout.Space(18);
            EditorGUILayout.BeginVertical();
            // The negative space moves the reset button 18 pixels up, closer to the list.
            GUILayout.Space(-18);

            // New default lists are built on every call. They serve both the reset button and the
            // comparison below, and a reset stores these new lists, so no two types end up sharing
            // a list.
            Reset(out var components, out var componentsDisabled, out var uiDocuments, out var uiDocumentsDisabled, out var shaders, out var shadersDisabled, out var textures, out var texturesDisabled);
            // For example, with Shaders selected the button reads "Reset Shaders preset to
            // default", with the type name shown in bold by the rich text style.
            var resetString = $"Reset <b>{_type.ToString()}</b> preset to default";
            if (GUILayout.Button(resetString, _richTextButtonStyle, GUILayout.MaxWidth(300)))
            {
                // Replaces both lists for the current type only, and points the list at the new
                // prompts so the rows show the defaults on this frame.
                switch (_type)
                {
                    case AssetType.Components:
                        Settings.instance.guidingPromptsComponents = components;
                        Settings.instance.guidingPromptsComponentsDisabled = componentsDisabled;
                        _guidingPromptsList.list = components;
                        break;
                    case AssetType.UiDocument:
                        Settings.instance.guidingPromptsUiDocuments = uiDocuments;
                        Settings.instance.guidingPromptsUiDocumentsDisabled = uiDocumentsDisabled;
                        _guidingPromptsList.list = uiDocuments;
                        break;
                    case AssetType.Shaders:
                        Settings.instance.guidingPromptsShaders = shaders;
                        Settings.instance.guidingPromptsShadersDisabled = shadersDisabled;
                        _guidingPromptsList.list = shaders;
                        break;
                    case AssetType.Textures:
                        Settings.instance.guidingPromptsTextures = textures;
                        Settings.instance.guidingPromptsTexturesDisabled = texturesDisabled;
                        _guidingPromptsList.list = textures;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // Clears keyboard focus so that a text area being edited does not keep its old
                // text after the reset.
                GUI.FocusControl(null);
            }

            EditorGUILayout.EndVertical();
            EditorGUILayout.EndHorizontal();

            List<string> defaultPrompt;
            switch (_type)
            {
                case AssetType.Components:
                    defaultPrompt = components;
                    break;
                case AssetType.UiDocument:
                    defaultPrompt = uiDocuments;
                    break;
                case AssetType.Shaders:
                    defaultPrompt = shaders;
                    break;
                case AssetType.Textures:
                    defaultPrompt = textures;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            
            // Compares only the texts, in order. Disabling a prompt does not count as a change,
            // but editing, reordering or deleting one does.
            if (!Prompts.SequenceEqual(defaultPrompt))
            {
                // The message quotes the button text, so its bold markup also shows here through
                // the richText setting.
                EditorGUILayout.LabelField($"You are using custom guiding prompts. If this is not intended, click the \"{resetString}\" button to restore the default guiding prompts.",
                    new GUIStyle(EditorStyles.helpBox)
                    {
                        richText = true,
                        fontSize = 12
                    });
            }
        }
    }
}
