/*
 * Serializable shapes for parsing Vertex AI error replies. ErrorContainer wraps ErrorResponse
 * objects, each holding a GcloudError with code, message, status and detail entries that give a
 * type and reason.
 */
using System;

namespace AiToolbox.Editor
{
    static class VertexAiTypes
    {
        [Serializable]
        internal class ErrorContainer
        {
            /// <summary>
            /// Errors are read from the array under the key objects.
            /// </summary>
            public ErrorResponse[] objects;
        }

        /// <summary>
        /// Declaration of an error from the Vertex AI API.
        /// </summary>
        [Serializable]
        internal struct ErrorResponse
        {
            public GcloudError error;
        }

        [Serializable]
        internal struct GcloudError
        {
            public string code;
            public string message;
            public string status;
            public GcloudErrorDetails[] details;
        }

        [Serializable]
        internal struct GcloudErrorDetails
        {
            public string type;
            public string reason;
        }
    }
}
