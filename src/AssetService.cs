/*
 * Wraps editor asset operations: building nested folders under the project's Assets folder,
 * reading an imported asset's file text, and writing or deleting assets. When the asset already
 * exists, a write or delete can go through a warning dialog whose buttons run the same action as
 * the no-dialog path. In that case the work happens later, when a button is pressed, not before
 * the method returns. Create reports failures only through its onError callback, including error
 * messages Unity logs during the write. The "Always" buttons also switch the matching warning
 * setting off.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEditor;
using UnityEngine;
using Object = UnityEngine.Object;

// ReSharper disable Unity.NoNullPropagation

namespace AiToolbox.Editor
{
    internal static class AssetService
    {
        /// <summary>
        /// Expects a path that starts with "Assets/", because the prefix is cut off by its length
        /// and never checked. For "Assets/A/B" the parts are A and B, so Assets/A is created first
        /// and then Assets/A/B inside it, and any level that already exists is skipped.
        /// </summary>
        public static void CreateFolder(string path)
        {
            if (!AssetDatabase.IsValidFolder(path))
            {
                // Create a folder at the specified path if it does not exist.
                var folders = path.Substring("Assets/".Length).Split('/');
                var currentPath = "Assets";

                // Create the folders one by one
                foreach (var folder in folders)
                {
                    currentPath += "/" + folder;
                    if (!AssetDatabase.IsValidFolder(currentPath))
                    {
                        // The parent is everything before the last slash of the path built so far.
                        // It already exists because each earlier part was either created or found
                        // first.
                        AssetDatabase.CreateFolder(currentPath.Substring(0, currentPath.LastIndexOf('/')), folder);
                    }
                }
            }
        }

        public static string Load(AssetImporter scriptAsset)
        {
            // Reads the whole file from disk at the importer's project-relative asset path.
            return File.ReadAllText(AssetDatabase.GetAssetPath(scriptAsset));
        }

        public static void Create(string content, string path, Action<string> onError, bool forceOverwrite = false)
        {
            // Forwards only Error-type log messages to onError, so warnings and plain logs are
            // ignored.
            Application.LogCallback onLogMessageReceived = (condition, _, logType) =>
            {
                if (logType != LogType.Error)
                {
                    return;
                }
                
                onError(condition);
            };
            
            Action createOrOverwrite = () =>
            {
                Application.logMessageReceived += onLogMessageReceived;
                // For a script the forwarder stays subscribed until the next assembly reload, so
                // every error logged before then also reaches onError.
                AssemblyReloadEvents.afterAssemblyReload += () =>
                {
                    Application.logMessageReceived -= onLogMessageReceived;
                };

                // The script writer is reached through reflection with non-public static binding.
                // If the lookup finds nothing, no file is written and only the error callback
                // runs.
                var method = typeof(ProjectWindowUtil).GetMethod("CreateScriptAssetWithContent",
                    BindingFlags.NonPublic | BindingFlags.Static);
                if (method != null)
                {
                    method.Invoke(null, new object[] { path, content });
                }
                else
                {
                    onError($"Exporting file to <b>{path}</b> failed.");
                }

                // Only a written script brings an assembly reload, so for anything else the
                // forwarder is removed once the write is done.
                if (method == null || !path.EndsWith(".cs"))
                {
                    Application.logMessageReceived -= onLogMessageReceived;
                }
            };

            // The dialog appears only when overwriting is not forced, the warning setting is on,
            // and an asset already loads at the path. Otherwise the write happens at once. Cancel
            // reports back through onError.
            if (!forceOverwrite && Settings.instance.showWarningWhenOverwriting && AssetDatabase.LoadAssetAtPath<Object>(path) != null)
            {
                DialogWindow.Button[] buttons =
                {
                    new("Cancel", "Cancel overwriting.", () => { onError("Overwriting was canceled."); }),
                    new("Always Overwrite", $"Overwrite {path} and don't show this warning again.", () =>
                    {
                        Settings.instance.showWarningWhenOverwriting = false;
                        createOrOverwrite();
                    }),
                    new("Overwrite", $"Overwrite {path}.", () => { createOrOverwrite(); })
                };

                DialogWindow.Show(DialogWindow.Severity.Warning, "Overwrite File",
                    $"Are you sure you want to overwrite <b>{path}</b>?\nThis action cannot be undone.", buttons);
            }
            else
            {
                createOrOverwrite();
            }
        }

        public static void Delete(string path)
        {
            // Unlike Create, Cancel here runs no action, so a canceled deletion sends nothing back
            // to the caller.
            if (Settings.instance.showWarningWhenDeleting && AssetDatabase.LoadAssetAtPath<Object>(path) != null)
            {
                DialogWindow.Button[] buttons =
                {
                    new("Cancel", "Cancel deletion."),
                    new("Always Delete", $"Permanently delete {path} and don't show this warning again.", () =>
                    {
                        Settings.instance.showWarningWhenDeleting = false;
                        AssetDatabase.DeleteAsset(path);
                    }),
                    new("Delete", $"Permanently delete {path}.", () => { AssetDatabase.DeleteAsset(path); }),
                };

                DialogWindow.Show(DialogWindow.Severity.Warning, "Delete File",
                    $"Are you sure you want to delete <b>{path}</b>?\nThis action cannot be undone.", buttons);
            }
            else
            {
                AssetDatabase.DeleteAsset(path);
            }
        }
    }
}
