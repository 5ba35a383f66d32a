/*
 * Maps Gemini model enum values to API model codes, and to display names taken from their
 * InspectorName attributes.
 */
using System;

namespace AiToolbox.Editor
{
    internal static class GeminiExtensions
    {
        public static string GetModelCode(this GeminiModel model)
        {
            switch (model)
            {
                case GeminiModel.Gemini10Pro:
                    return "gemini-1.0-pro";
                case GeminiModel.Gemini15Flash:
                    return "gemini-1.5-flash-latest";
                case GeminiModel.Gemini15Pro:
                    return "gemini-1.5-pro-latest";
                default:
                    // Any value without a case, including one cast from an unknown int, throws.
                    throw new ArgumentOutOfRangeException();
            }
        }
        
        // get model inspector name
        internal static string Name(this GeminiModel model) {
            var type = model.GetType();
            var name = Enum.GetName(type, model);
            // Reads the InspectorName attribute on the enum member's field, falling back to the
            // member name when none is set.
            var inspectorName = (UnityEngine.InspectorNameAttribute) Attribute.GetCustomAttribute(type.GetField(name), typeof(UnityEngine.InspectorNameAttribute));
            return inspectorName != null ? inspectorName.displayName : name;
        }
        
    }
}
