/*
 * Lists the asset kinds a Prompt can target; Components is default.
 */
using System;

namespace AiToolbox.Editor
{
    [Serializable]
    enum AssetType
    {
        Components,
        Shaders,
        UiDocument,
        Textures,
    }
}
