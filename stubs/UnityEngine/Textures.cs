// Stand-in for Unity's textures (Texture, Texture2D, ImageConversion), written from how
// PlanetFocus calls them. Not Unity's code: pixels are kept in memory and images are decoded by
// the StbImageSharp package.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { ARGB32, RGBA32 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        private static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        /// <summary>
        /// format and mipChain are ignored; pixels are always kept as Color values.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            Resize(width, height);
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4);
                    white.SetPixels(Fill(16, Color.white));
                }
                return white;
            }
        }

        private void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            pixels = new Color[newWidth * newHeight];
        }

        private static Color[] Fill(int count, Color color)
        {
            Color[] result = new Color[count];
            for (int i = 0; i < count; i++) result[i] = color;
            return result;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        }

        public Color[] GetPixels()
        {
            return (Color[])pixels.Clone();
        }

        public void Apply() { }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>
        /// Leaves the pixels unchanged; Unity copies them from the active render target.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }

        /// <summary>Decodes PNG or JPEG bytes into this texture, bottom row first as Unity keeps them.</summary>
        internal bool Decode(byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            Resize(image.Width, image.Height);
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * width + x] = new Color(image.Data[i] / 255f, image.Data[i + 1] / 255f, image.Data[i + 2] / 255f, image.Data[i + 3] / 255f);
                }
            }
            return true;
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// markNonReadable is ignored, so pixels stay readable afterwards, where Unity would free
        /// the CPU copy when it is true.
        /// </summary>
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable)
        {
            return data != null && data.Length > 0 && texture.Decode(data);
        }
    }
}
