// Stand-in for the OpenAI / Azure OpenAI / Gemini / DALL·E web services, used when those services
// can't be reached: the DALL·E images. A generation is a gradient between two colours taken from a
// SHA-256 hash of the prompt; an edit keeps the image where the mask is opaque and repaints the rest
// from the kept pixels. PNGs are read with StbImageSharp and written with StbImageWriteSharp.

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using StbImageSharp;
using StbImageWriteSharp;
using ReadComponents = StbImageSharp.ColorComponents;
using WriteComponents = StbImageWriteSharp.ColorComponents;

namespace AiServices
{
    internal static class Images
    {
        /// <summary>"512x512" → (512, 512); no size gives the service's default 1024x1024.</summary>
        public static (int width, int height) ParseSize(string size)
        {
            var parts = (string.IsNullOrEmpty(size) ? "1024x1024" : size).Split('x');
            return (int.Parse(parts[0]), int.Parse(parts[1]));
        }

        public static byte[] Generate(string prompt, int width, int height)
        {
            return Encode(Gradient(prompt, width, height), width, height);
        }

        public static byte[] Edit(string prompt, byte[] imagePng, byte[] maskPng, int width, int height)
        {
            var image = ImageResult.FromMemory(imagePng, ReadComponents.RedGreenBlueAlpha);
            var mask = ImageResult.FromMemory(maskPng, ReadComponents.RedGreenBlueAlpha);

            // The image and mask, sampled at the asked size (nearest pixel; the same size gives them unchanged).
            var pixels = new byte[width * height * 4];
            var kept = new bool[width * height];
            var rowHasKept = new bool[height];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var maskIndex = ((long)y * mask.Height / height * mask.Width + (long)x * mask.Width / width) * 4;
                    if (mask.Data[maskIndex + 3] == 0)
                        continue;

                    var imageIndex = ((long)y * image.Height / height * image.Width + (long)x * image.Width / width) * 4;
                    Array.Copy(image.Data, imageIndex, pixels, (y * width + x) * 4, 4);
                    kept[y * width + x] = true;
                    rowHasKept[y] = true;
                }
            }

            if (Array.IndexOf(rowHasKept, true) < 0)
                return Generate(prompt, width, height);

            // Each repainted pixel: the average of the nearest kept pixels to its left and right.
            var left = new int[width];
            var right = new int[width];
            for (var y = 0; y < height; y++)
            {
                if (!rowHasKept[y])
                    continue;

                var row = y * width;
                for (int x = 0, last = -1; x < width; x++)
                    left[x] = last = kept[row + x] ? x : last;
                for (int x = width - 1, next = -1; x >= 0; x--)
                    right[x] = next = kept[row + x] ? x : next;

                for (var x = 0; x < width; x++)
                {
                    if (!kept[row + x])
                        Average(pixels, (row + x) * 4, left[x] < 0 ? -1 : (row + left[x]) * 4, right[x] < 0 ? -1 : (row + right[x]) * 4);
                }
            }

            // A row with no kept pixel: from the column, the nearest painted rows above and below.
            for (var y = 0; y < height; y++)
            {
                if (rowHasKept[y])
                    continue;

                var above = Array.FindLastIndex(rowHasKept, y, has => has);
                var below = Array.FindIndex(rowHasKept, y, has => has);
                for (var x = 0; x < width; x++)
                    Average(pixels, (y * width + x) * 4, above < 0 ? -1 : (above * width + x) * 4, below < 0 ? -1 : (below * width + x) * 4);
            }

            return Encode(pixels, width, height);
        }

        /// <summary>Two colours from the prompt's SHA-256 hash, blended diagonally from the top left to the bottom right.</summary>
        private static byte[] Gradient(string prompt, int width, int height)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(prompt ?? ""));
            var pixels = new byte[width * height * 4];
            var span = Math.Max(1, width + height - 2);
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var t = (double)(x + y) / span;
                    var index = (y * width + x) * 4;
                    for (var c = 0; c < 3; c++)
                        pixels[index + c] = (byte)Math.Round(hash[c] + (hash[3 + c] - hash[c]) * t);
                    pixels[index + 3] = 255;
                }
            }

            return pixels;
        }

        /// <summary>Sets the pixel at target to the average of the pixels at a and b (an index of -1 is left out).</summary>
        private static void Average(byte[] pixels, int target, int a, int b)
        {
            for (var c = 0; c < 4; c++)
            {
                pixels[target + c] = a < 0 ? pixels[b + c]
                    : b < 0 ? pixels[a + c]
                    : (byte)((pixels[a + c] + pixels[b + c] + 1) / 2);
            }
        }

        private static byte[] Encode(byte[] pixels, int width, int height)
        {
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(pixels, width, height, WriteComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }
    }
}
