/*
 * Shows an editor utility window with a severity icon, a scrollable rich-text message and a row of
 * buttons. Show gets or reuses the DialogWindow, Initialize stores the content and centres the
 * window on the main editor window, and OnGUI draws it on every GUI event. Clicking a button runs
 * its optional action and then closes the window. Pressing Escape, or disabling the window as
 * happens on a domain reload, also closes it.
 */
using System;
using UnityEditor;
using UnityEngine;

namespace AiToolbox.Editor
{
  internal class DialogWindow : EditorWindow
  {
    /// <summary>
    /// Side length in pixels of the square rect reserved for the icon. OnGUI then insets it so the
    /// drawn icon is 10 pixels smaller.
    /// </summary>
    private const float IconSize = 74;

    private Severity _severity;
    private string _message;
    private Button[] _buttons;

    private GUIStyle _messageStyle;
    private Vector2 _scrollPosition;
    /// <summary>
    /// Set by OnDisable, so the next OnGUI closes the window instead of showing a dialog whose
    /// buttons may have lost their actions.
    /// </summary>
    private bool _domainReloaded;

    internal readonly struct Button
    {
      public readonly GUIContent content;
      public readonly Action action;

      public Button(GUIContent content, Action action = null)
      {
        this.content = content;
        this.action = action;
      }

      public Button(string text, Action action = null)
      {
        content = new GUIContent(text);
        this.action = action;
      }

      public Button(string text, string tooltip, Action action = null)
      {
        content = new GUIContent(text, tooltip);
        this.action = action;
      }

      public Button(string text, Texture image, string tooltip, Action action = null)
      {
        content = new GUIContent(text, image, tooltip);
        this.action = action;
      }
    }

    internal static void Show(Severity severity, string title, string message, Button[] buttons, float height = 0f)
    {
      // With utility set to true, GetWindow returns an already open DialogWindow if there is one.
      // A second Show therefore replaces the first dialog's content.
      var window = GetWindow<DialogWindow>(true, title);
      window.Initialize(severity, message, height, buttons);
      window.Show();
    }

    private void Initialize(Severity severity, string message, float height, Button[] buttons)
    {
      _severity = severity;
      _message = message;
      _buttons = buttons;
      _scrollPosition = Vector2.zero;

      var mainWindowPosition = EditorGUIUtility.GetMainWindowPosition();

      minSize = new Vector2(424f, 114f);
      // Width is capped at 600 or at the main window width less 50 pixels per side. For example, a
      // 1000-wide main window gives 600 and a 640-wide one gives 540.
      maxSize = new Vector2(Mathf.Min(600f, mainWindowPosition.width - 2f * 50f), mainWindowPosition.height - 2f * 50f);

      _messageStyle = new GUIStyle(EditorStyles.label) {richText = true, wordWrap = true};
      // Centres horizontally by the current width but vertically by minSize height. A height of
      // zero or less keeps the current height.
      position = new Rect(mainWindowPosition.center.x - position.width / 2f,
        mainWindowPosition.center.y - minSize.y / 2f, position.width, height > 0 ? height : position.height);
    }

    private void OnDisable()
    {
      _domainReloaded = true;
    }

    private void OnGUI()
    {
      EditorGUILayout.BeginHorizontal(EditorStyles.helpBox);
      {
        EditorGUILayout.BeginVertical();
        {
          GUILayout.FlexibleSpace();

          // Icon big enough to fit 3 lines of text in the body.
          var options = new[] {GUILayout.ExpandHeight(false), GUILayout.ExpandWidth(false)};
          var iconRect = GUILayoutUtility.GetRect(IconSize, IconSize, IconSize, IconSize, options);
          // The 5-pixel inset on each side draws the icon at 64x64 inside the 74x74 slot.
          iconRect.x += 5;
          iconRect.y += 5;
          iconRect.width -= 10;
          iconRect.height -= 10;

          var iconName = _severity switch
          {
            Severity.Info => "console.infoicon@2x",
            Severity.Warning => "console.warnicon@2x",
            Severity.Error => "console.erroricon@2x",
            _ => throw new ArgumentOutOfRangeException()
          };

          GUI.DrawTexture(iconRect, EditorGUIUtility.IconContent(iconName).image);

          GUILayout.FlexibleSpace();
        }

        EditorGUILayout.EndVertical();

        _scrollPosition = EditorGUILayout.BeginScrollView(_scrollPosition);
        {
          GUILayout.Label(_message, _messageStyle);
        }
        EditorGUILayout.EndScrollView();
      }
      EditorGUILayout.EndHorizontal();

      EditorGUILayout.BeginHorizontal();
      {
        GUILayout.FlexibleSpace();

        if (_buttons != null)
        {
          // Buttons are placed from last to first, so buttons[0], drawn bold, ends up rightmost
          // after the flexible space.
          for (var i = _buttons.Length - 1; i >= 0; i--)
          {
            var button = _buttons[i];
            var isFirst = i == 0;
            var style = new GUIStyle(GUI.skin.button) {fontStyle = isFirst ? FontStyle.Bold : FontStyle.Normal};
            if (GUILayout.Button(button.content, style))
            {
              button.action?.Invoke();
              // The window closes for every button, even one without an action.
              Close();
            }
          }
        }
      }
      EditorGUILayout.EndHorizontal();

      // Escape closes the window without running any button action.
      if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
      {
        Close();
      }

      if (_domainReloaded)
      {
        Close();
      }
    }

    internal enum Severity
    {
      Info,
      Warning,
      Error,
    }
  }
}
