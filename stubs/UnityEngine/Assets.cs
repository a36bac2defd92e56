// Stand-in for UnityEngine's asset pieces that ValvaRel reads with (AssetBundleModule,
// ImageConversionModule, AnimationModule, CoreModule): asset bundles opened from files, PNG images
// decoded into a texture, animation curves, and the linear texture constructor.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public partial class Texture2D
    {
        /// <summary>linear: the texture holds data, not colours (nothing is colour corrected).</summary>
        public Texture2D(int w, int h, TextureFormat f, bool mips, bool linear) : this(w, h, f, mips) { }

        /// <summary>Takes a decoded image's size and pixels.</summary>
        internal void Take(int w, int h, Color[] px) { width = w; height = h; pixels = px; }
    }

    public static partial class ImageConversion
    {
        /// <summary>
        /// Decodes a PNG (8 bits a channel: grey, grey and alpha, RGB, RGBA) into the texture, which
        /// takes the image's size. False, the texture unchanged, for anything else.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                if (tex == null || data == null || data.Length < 8 || data[0] != 0x89 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
                int w = 0, h = 0, type = -1, p = 8;
                var z = new MemoryStream();
                while (p + 8 <= data.Length)
                {
                    int len = Big(data, p);
                    string id = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                    if (id == "IHDR")
                    {
                        w = Big(data, p + 8); h = Big(data, p + 12);
                        if (data[p + 16] != 8 || data[p + 20] != 0) return false; // 8-bit, not interlaced
                        type = data[p + 17];
                    }
                    else if (id == "IDAT") z.Write(data, p + 8, len);
                    else if (id == "IEND") break;
                    p += 12 + len;
                }
                int ch = type switch { 0 => 1, 4 => 2, 2 => 3, 6 => 4, _ => 0 };
                if (ch == 0 || w <= 0 || h <= 0) return false;
                z.Position = 0;
                var raw = new MemoryStream();
                using (var inflate = new ZLibStream(z, CompressionMode.Decompress)) inflate.CopyTo(raw);
                byte[] b = raw.ToArray();
                int stride = w * ch;
                if (b.Length < h * (stride + 1)) return false;
                var img = new byte[h * stride];
                for (int y = 0; y < h; y++)
                {
                    int filter = b[y * (stride + 1)];
                    for (int x = 0; x < stride; x++)
                    {
                        int at = y * stride + x;
                        int a = x >= ch ? img[at - ch] : 0, up = y > 0 ? img[at - stride] : 0, c = x >= ch && y > 0 ? img[at - stride - ch] : 0;
                        int v = b[y * (stride + 1) + 1 + x];
                        v += filter switch { 1 => a, 2 => up, 3 => (a + up) / 2, 4 => Paeth(a, up, c), _ => 0 };
                        img[at] = (byte)v;
                    }
                }
                // PNG rows run top down; a texture's run bottom up.
                var px = new Color[w * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int at = y * stride + x * ch;
                        float r = img[at] / 255f, g = ch >= 3 ? img[at + 1] / 255f : r, bl = ch >= 3 ? img[at + 2] / 255f : r;
                        float al = ch == 4 ? img[at + 3] / 255f : ch == 2 ? img[at + 1] / 255f : 1f;
                        px[(h - 1 - y) * w + x] = new Color(r, g, bl, al);
                    }
                tex.Take(w, h, px);
                return true;
            }
            catch (Exception e) when (e is InvalidDataException || e is IndexOutOfRangeException || e is ArgumentException) { return false; }
        }

        static int Big(byte[] d, int p) => d[p] << 24 | d[p + 1] << 16 | d[p + 2] << 8 | d[p + 3];

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }

    /// <summary>A curve of keys (time, value), kept in time order.</summary>
    public partial class AnimationCurve
    {
        readonly List<(float time, float value)> keys = new List<(float, float)>();

        /// <summary>The new key's index; -1 when there is a key at that time already.</summary>
        public int AddKey(float time, float value)
        {
            int i = keys.FindIndex(k => k.time >= time);
            if (i >= 0 && keys[i].time == time) return -1;
            if (i < 0) i = keys.Count;
            keys.Insert(i, (time, value));
            return i;
        }
    }

    /// <summary>
    /// An asset bundle opened from a file. The stand-in cannot read Unity's serialized assets, so a
    /// bundle it opens holds none.
    /// </summary>
    public partial class AssetBundle : Object
    {
        static readonly List<AssetBundle> open = new List<AssetBundle>();
        readonly List<Object> assets = new List<Object>();
        string path;

        /// <summary>Null for a missing file, or one already open.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            string full = Path.GetFullPath(path);
            if (!File.Exists(full) || open.Exists(b => b.path == full)) return null;
            var bundle = new AssetBundle { path = full, name = Path.GetFileName(full) };
            open.Add(bundle);
            return bundle;
        }

        public static Il2CppReferenceArray<AssetBundle> GetAllLoadedAssetBundles_Native() => open.ToArray();

        public Il2CppReferenceArray<Object> LoadAllAssets() => assets.ToArray();

        /// <summary>Closes the bundle; with unloadAll its assets go too.</summary>
        public void Unload(bool unloadAll)
        {
            open.Remove(this);
            if (unloadAll) foreach (Object a in assets) DestroyImmediate(a);
            DestroyImmediate(this);
        }
    }
}
