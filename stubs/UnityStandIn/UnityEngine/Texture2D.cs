// Stands in for Unity's textures: pixels in memory (row 0 at the bottom, as in Unity), PNG
// encoding and decoding with StbImageWriteSharp and StbImageSharp.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum FilterMode
    {
        Bilinear = 1
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        /// <summary>
        /// Each read builds a new 4x4 white texture, whereas Unity hands back one shared built-in
        /// texture.
        /// </summary>
        public static Texture2D whiteTexture
        {
            get
            {
                var texture = new Texture2D(4, 4);
                texture.SetPixels(Array.ConvertAll(texture._pixels, _ => Color.white));
                return texture;
            }
        }

        public Color[] GetPixels()
        {
            return (Color[])_pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != _pixels.Length)
                throw new ArgumentException("Array size must be at least width*height");
            _pixels = (Color[])colors.Clone();
        }

        /// <summary>
        /// The body is empty in this stub because pixels live only in the managed array, while
        /// Unity's Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply()
        {
        }

        public byte[] EncodeToPNG()
        {
            var bytes = new byte[width * height * 4];
            for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var c = _pixels[y * width + x];
                var i = ((height - 1 - y) * width + x) * 4;
                bytes[i] = ToByte(c.r);
                bytes[i + 1] = ToByte(c.g);
                bytes[i + 2] = ToByte(c.b);
                bytes[i + 3] = ToByte(c.a);
            }

            using var stream = new MemoryStream();
            new ImageWriter().WritePng(bytes, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }

        internal static Texture2D DecodePng(byte[] png)
        {
            var image = ImageResult.FromMemory(png, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            var texture = new Texture2D(image.Width, image.Height);
            for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++)
            {
                var i = ((image.Height - 1 - y) * image.Width + x) * 4;
                var d = image.Data;
                texture._pixels[y * image.Width + x] = new Color(d[i] / 255f, d[i + 1] / 255f, d[i + 2] / 255f, d[i + 3] / 255f);
            }

            return texture;
        }

        private static byte ToByte(float value)
        {
            return (byte)Math.Round(Math.Clamp(value, 0f, 1f) * 255f);
        }
    }
}
