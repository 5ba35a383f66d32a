/*
 * Mirrors the JSON of Gemini generateContent requests and responses as serializable nested types
 * whose field names match the API's keys. A request is a GlobalRequest of role-tagged
 * RequestContent parts plus generation config and safety settings. A response arrives as
 * ResponseMessage objects whose candidates carry ResponseContent parts, finish reasons and safety
 * ratings. UsageMetadata holds token counts.
 */
using System;

namespace AiToolbox.Editor
{
    static class GeminiTypes
    {
        /// <summary>
        /// Declaration of a response in the Gemini v1beta/models/*:generateContent API.
        /// </summary>
        [Serializable]
        internal class ResponseWrapper
        {
            /// <summary>
            /// Messages are kept under the key objects, so response JSON mapped onto this wrapper
            /// must list them there.
            /// </summary>
            public ResponseMessage[] objects;
        }

        [Serializable]
        internal struct Candidate
        {
            public ResponseContent content;
            public string finishReason;
            public int index;
            public SafetyRating[] safetyRatings;
        }

        [Serializable]
        internal struct GenerationConfig
        {
            /// <summary>
            /// A single sampling temperature applies to the whole request.
            /// </summary>
            public float temperature;
        }

        [Serializable]
        internal struct GlobalRequest
        {
            /// <summary>
            /// Each RequestContent is one turn, with a role string and a parts array that holds the
            /// text of that turn.
            /// </summary>
            public RequestContent[] contents;
            public GenerationConfig generationConfig;
            public SafetySetting[] safetySettings;
        }

        [Serializable]
        internal struct PromptFeedback
        {
            public SafetyRating[] safetyRatings;
        }

        [Serializable]
        internal struct RequestContent
        {
            public string role;
            public RequestPart[] parts;
        }

        [Serializable]
        internal struct RequestPart
        {
            public string text;
        }

        [Serializable]
        internal struct ResponseContent
        {
            public string role;
            public ResponsePart[] parts;
        }

        [Serializable]
        internal struct ResponseMessage
        {
            public Candidate[] candidates;
            /// <summary>
            /// Safety ratings for the prompt itself, kept apart from the per-candidate ratings.
            /// </summary>
            public PromptFeedback promptFeedback;
        }

        [Serializable]
        internal struct ResponsePart
        {
            public string text;
        }

        /// <summary>
        /// List of the probabilities that a an given cause is harmful.
        /// </summary>
        [Serializable]
        internal struct SafetyRating
        {
            /// <summary>
            /// From "HARM_CATEGORY_UNSPECIFIED" to "HARM_CATEGORY_DANGEROUS_CONTENT"
            /// </summary>
            public string category;
            /// <summary>
            /// From "NEGLIGIBLE" to "HIGH"
            /// </summary>
            public string probability;
        }

        [Serializable]
        internal struct SafetySetting
        {
            /// <summary>
            /// From "HARM_CATEGORY_UNSPECIFIED" to "HARM_CATEGORY_DANGEROUS_CONTENT"
            /// </summary>
            public string category;
            /// <summary>
            /// From "BLOCK_LOW_AND_ABOVE" to "BLOCK_NONE"
            /// </summary>
            public string threshold;
        }

        [Serializable]
        internal struct UsageMetadata
        {
            public int promptTokenCount;
            public int candidatesTokenCount;
            /// <summary>
            /// In the API this is the sum of the other two counts; for example, 12 prompt tokens
            /// and 30 candidate tokens give 42.
            /// </summary>
            public int totalTokenCount;
        }
    }
}
