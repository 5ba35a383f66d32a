/*
 * Prepares a texture so its seams can be repaired. Rearrange shifts the pixels by half the width
 * and height with wrap-around, moving the former borders onto the centre lines. CreateMask builds
 * a matching mask that is transparent along a cross around those lines. PrepareForInpainting does
 * this on a copy and returns the shifted copy together with the mask.
 */
using UnityEngine;

namespace AiToolbox.Editor
{
    internal static class ImageTiling
    {
        internal static void Rearrange(Texture2D texture)
        {
            // Create a copy of the original image
            var originalPixels = texture.GetPixels();
            var rearrangedPixels = new Color[originalPixels.Length];

            // Calculate the offsets for rearranging
            var shiftX = texture.width / 2 ;
            var shiftY = texture.height / 2;

            // Rearrange the pixel data
            for (var i = 0; i < originalPixels.Length; i++)
            {
                // GetPixels returns rows in order, so index i maps to column i % width and row i /
                // width.
                var x = i % texture.width;
                var y = i / texture.width;

                // Modular addition makes the move one-to-one even for odd sizes; in a 4 by 4
                // texture pixel (0,0) moves to (2,2) and (3,1) to (1,3).
                var newX = (x + shiftX) % texture.width;
                var newY = (y + shiftY) % texture.height;

                var newIndex = newY * texture.width + newX;

                rearrangedPixels[newIndex] = originalPixels[i];
            }

            // Apply the rearranged pixels to the texture
            texture.SetPixels(rearrangedPixels);
            // Apply uploads the changed pixels, so the texture's GPU copy matches them.
            texture.Apply();
        }

        internal static (Texture2D rearrangedTexture, Texture2D mask) PrepareForInpainting(Texture2D texture,
            float seamSize)
        {
            var mask = CreateMask(new Vector2Int(texture.width, texture.height), seamSize);

            // A new texture receives a copy of the pixels, so the rearrangement leaves the
            // caller's texture untouched.
            var rearrangedTexture = new Texture2D(texture.width, texture.height);
            var imagePixels = texture.GetPixels();
            rearrangedTexture.SetPixels(imagePixels);
            rearrangedTexture.Apply();

            Rearrange(rearrangedTexture);

            return (rearrangedTexture, mask);
        }

        private static Texture2D CreateMask(Vector2Int size, float seamSize)
        {
            var mask = new Texture2D(size.x, size.y);
            var maskPixels = mask.GetPixels();

            // seamSize is a fraction of the width, truncated; 512 pixels at 0.1 give 51, and both
            // arms of the cross use this width-based value.
            var seamPixelSize = (int)(size.x * seamSize);

            for (var i = 0; i < maskPixels.Length; i++)
            {
                var color = new Color(1f, 1f, 1f, 1f);

                var x = i % size.x;
                var y = i / size.x;

                // Apply transparency to the center cross
                if (Mathf.Abs(x - size.x / 2) < seamPixelSize || Mathf.Abs(y - size.y / 2) < seamPixelSize)
                {
                    var xTransparency = Mathf.Abs(x - size.x / 2f);
                    var yTransparency = Mathf.Abs(y - size.y / 2f);
                    var transparency = Mathf.Min(xTransparency, yTransparency);

                    // Inside the band, a pixel is cleared only when it is farther from the nearest
                    // border than from the nearest centre line, so the cross tapers away at the
                    // borders. In a 512 square, (256,10) is cleared but (300,20) stays white.
                    var distanceFromEdgeX = Mathf.Min(x, size.x - x);
                    var distanceFromEdgeY = Mathf.Min(y, size.y - y);
                    var distanceFromEdge = Mathf.Min(distanceFromEdgeX, distanceFromEdgeY);

                    if (distanceFromEdge > transparency)
                    {
                        color = Color.clear;
                    }
                }

                maskPixels[i] = color;
            }

            mask.SetPixels(maskPixels);
            mask.Apply();

            return mask;
        }
    }
}
