/*
 * Shifts each character of a string by an amount taken from a repeating key. Hide adds the shift
 * and Reveal subtracts it, so Reveal with the same key undoes Hide.
 */
using System;
using System.Text;

namespace AiToolbox.Editor
{
    internal static class Cipher
    {
        internal static string Hide(string input, string key)
        {
            return Process(input, key, true);
        }

        internal static string Reveal(string input, string key)
        {
            return Process(input, key, false);
        }

        private static string Process(string input, string key, bool forward)
        {
            if (key.Length == 0)
            {
                throw new ArgumentException("Key must not be empty.");
            }

            var stringBuilder = new StringBuilder(input.Length);
            var keyIndex = 0;
            foreach (var c in input)
            {
                // The key character modulo 32 gives a shift from 0 to 31; key "A" (65) shifts by
                // 1, turning "ab" into "bc", and key "AB" applies shifts 1, 2, 1, 2.
                var shift = key[keyIndex] % 32;
                var signedShift = forward ? shift : -shift;
                // In the default unchecked context the int-to-char cast wraps modulo 65536, so a
                // shift past either end of the char range still reverses exactly.
                var shiftedChar = (char)(c + signedShift);
                stringBuilder.Append(shiftedChar);

                keyIndex = (keyIndex + 1) % key.Length;
            }

            return stringBuilder.ToString();
        }
    }
}
