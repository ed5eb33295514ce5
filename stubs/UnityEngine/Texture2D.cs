// Stand-in for Unity's UnityEngine.Texture, Texture2D and TextureFormat (engine core), written for this
// project. Pixels are kept as RGBA bytes, rows from the top; PNG and JPEG decode with StbImageSharp, PNG
// encodes with StbImageWriteSharp.
using System;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        byte[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new byte[width * height * 4];
        }

        // Replaces size and pixels with the decoded image; false when the data is no PNG or JPEG.
        public bool LoadImage(byte[] data)
        {
            StbImageSharp.ImageResult image;
            try
            {
                image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            width = image.Width;
            height = image.Height;
            _pixels = image.Data;
            return true;
        }

        // The pixels as RGBA bytes in Unity's order: rows from the bottom.
        public byte[] GetRawTextureData()
        {
            var data = new byte[_pixels.Length];
            int row = width * 4;
            for (int y = 0; y < height; y++)
            {
                Buffer.BlockCopy(_pixels, y * row, data, (height - 1 - y) * row, row);
            }
            return data;
        }

        public byte[] EncodeToPNG()
        {
            using var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(_pixels, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }
    }
}
