/*
 * Enumerates the roles an assistant can take; None is default.
 */
using System;

namespace AiToolbox.Editor
{
    [Serializable]
    enum AiRole
    {
        None,
        UnityDeveloper,
    }
}
