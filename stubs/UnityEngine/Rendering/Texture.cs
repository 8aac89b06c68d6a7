// Stand-in for the engine's textures (Texture, Texture2D, RenderTexture, Cubemap, MovieTexture) and Sprite:
// they keep what is set; Texture2D holds a real pixel array and encodes it to PNG.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32, ARGBHalf = 2, Default = 7, ARGBFloat = 11 }
    public enum ScaleMode { StretchToFill, ScaleToFit = 2 }

    public class Texture : Object
    {
        internal int m_Width = 64, m_Height = 64;

        public virtual int width { get { return m_Width; } set { m_Width = value; } }
        public virtual int height { get { return m_Height; } set { m_Height = value; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] _pixels;
        public TextureFormat format { get; private set; }

        Texture2D() : this(64, 64)
        {
        }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// The mipmap argument is ignored and a single level of pixels is kept, where the engine
        /// builds a mip chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipmap)
        {
            m_Width = width;
            m_Height = height;
            this.format = format;
            _pixels = new Color[width * height];
        }

        public override int width { get { return m_Width; } set { } }
        public override int height { get { return m_Height; } set { } }

        /// <summary>
        /// A coordinate outside the texture is dropped here; the engine instead clamps or repeats
        /// it according to the wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_Width && y < m_Height)
                _pixels[y * m_Width + x] = color;
        }

        /// <summary>
        /// Empty here, where the engine uploads the pixel array to the GPU; pixels that are set
        /// already reach EncodeToPNG without it.
        /// </summary>
        public void Apply()
        {
        }

        /// <summary>
        /// A short array fills only the first pixels and leaves the rest as they were, where the
        /// engine reports an error when given fewer colors than pixels.
        /// </summary>
        public void SetPixels(Color[] colors)
        {
            Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        }

        // Nothing is rendered, so the active render texture reads as opaque black.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                    SetPixel(destX + i, destY + j, Color.black);
        }

        // PNG, 8-bit RGBA, rows stored top to bottom (the texture's row 0 is its bottom).
        public byte[] EncodeToPNG()
        {
            var ms = new MemoryStream();
            ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var hdr = new byte[13];
            PutInt(hdr, 0, m_Width);
            PutInt(hdr, 4, m_Height);
            hdr[8] = 8;
            hdr[9] = 6;
            WriteChunk(ms, "IHDR", hdr);
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                var row = new byte[1 + m_Width * 4];
                for (int y = m_Height - 1; y >= 0; y--)
                {
                    for (int x = 0; x < m_Width; x++)
                    {
                        Color32 c = _pixels[y * m_Width + x];
                        row[1 + x * 4] = c.r;
                        row[2 + x * 4] = c.g;
                        row[3 + x * 4] = c.b;
                        row[4 + x * 4] = c.a;
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            WriteChunk(ms, "IDAT", raw.ToArray());
            WriteChunk(ms, "IEND", new byte[0]);
            return ms.ToArray();
        }

        static void PutInt(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        static void WriteChunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4];
            PutInt(len, 0, data.Length);
            s.Write(len, 0, 4);
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++)
                body[i] = (byte)type[i];
            Array.Copy(data, 0, body, 4, data.Length);
            s.Write(body, 0, body.Length);
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in body)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            PutInt(len, 0, (int)~crc);
            s.Write(len, 0, 4);
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        RenderTexture() : this(256, 256, 24)
        {
        }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width;
            m_Height = height;
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public bool Create() { return true; }
        public void Release() { }

        /// <summary>
        /// Each call makes a new texture, where the engine hands out textures from a reused pool;
        /// ReleaseTemporary only calls the empty Release.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            return new RenderTexture(width, height, depthBuffer, format);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null)
                temp.Release();
        }
    }

    public class Cubemap : Texture
    {
    }

    // A movie plays for no time here: it keeps its state until stopped.
    public class MovieTexture : Texture
    {
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
    }

    public sealed class Sprite : Object
    {
        // a sprite loaded from Resources is a blank 64x64 one
        Sprite()
        {
            rect = new Rect(0f, 0f, 64f, 64f);
            pivot = new Vector2(32f, 32f);
        }

        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
    }
}
