using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace ValvaRel
{
    // File access for the mod's assets. A path that starts with "packed:" is
    // read from the resources embedded in this assembly; any other path is a
    // loose file.
    public static class AssetFiles
    {
        private const string Packed = "packed:";
        private static Dictionary<string, string> packed;

        public static string Folder(string name)
        {
            return Packed + name;
        }

        // Player state lives under MelonLoader's user-data folder.
        public static string SaveFolder(string name)
        {
            return Path.Combine(MelonEnvironment.UserDataDirectory, Root, name);
        }

        // The embedded resource name for a packed path, "" when it is packed
        // but not embedded, and null for a path that is not packed.
        private static string Resource(string path)
        {
            if (path == null || !path.StartsWith(Packed, StringComparison.Ordinal)) return null;
            if (packed == null)
            {
                // Keys use forward slashes and ignore case, so "packed:Audio\\Hit.wav" and
                // "packed:audio/hit.wav" find the same resource.
                packed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var asm = typeof(AssetFiles).Assembly;
                foreach (var n in asm.GetManifestResourceNames())
                    packed[n.Replace('\\', '/')] = n;
            }
            // A leading slash after the prefix is dropped, so "packed:/a/b" looks up "a/b".
            string key = path.Substring(Packed.Length).Replace('\\', '/').TrimStart('/');
            return packed.TryGetValue(key, out var full) ? full : "";
        }

        // What is packed under one folder, as names relative to it.
        public static List<string> PackedUnder(string folder)
        {
            // Called only for its side effect of filling the index; packed is null before it.
            Resource(Packed + folder); // builds the index
            // For "sounds", an entry "sounds/hit.wav" is listed as "hit.wav"; deeper entries keep
            // their subfolder.
            string prefix = folder.Replace('\\', '/').Trim('/') + "/";
            var list = new List<string>();
            foreach (var k in packed.Keys)
                if (k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    list.Add(k.Substring(prefix.Length));
            return list;
        }

        public static bool Exists(string path)
        {
            string r = Resource(path);
            // A packed path never falls back to a loose file, even when the resource is missing.
            return r != null ? r.Length > 0 : File.Exists(path);
        }

        // Returns null for a path that is neither packed nor a file.
        public static Stream OpenRead(string path)
        {
            string r = Resource(path);
            if (r == null) return File.Exists(path) ? File.OpenRead(path) : null;
            if (r.Length == 0) return null;
            return typeof(AssetFiles).Assembly.GetManifestResourceStream(r);
        }

        public static byte[] ReadAllBytes(string path)
        {
            using (var s = OpenRead(path))
            {
                // A missing asset throws here rather than returning empty bytes.
                if (s == null) throw new FileNotFoundException("Not in the mod: " + path);
                using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
            }
        }

        public static string ReadAllText(string path)
        {
            // A leading byte-order mark is removed so the first line parses like the others.
            return System.Text.Encoding.UTF8.GetString(ReadAllBytes(path)).TrimStart('\uFEFF');
        }

        // Lines of the file, without a final empty line for a trailing newline.
        public static string[] ReadAllLines(string path)
        {
            string text = ReadAllText(path).Replace("\r\n", "\n");
            // "a\nb\n" gives two lines, and an empty file gives an empty array.
            if (text.EndsWith("\n", StringComparison.Ordinal)) text = text.Substring(0, text.Length - 1);
            return text.Length == 0 ? new string[0] : text.Split('\n');
        }

        // Vertex count, index count, then per vertex position, normal and uv,
        // then the indices.
        public static Mesh ReadMesh(string path, string name)
        {
            // The stream is disposed with the reader.
            if (!Exists(path)) return null;
            using (var br = new BinaryReader(OpenRead(path)))
            {
                // Each vertex takes 32 bytes: three floats of position, three of normal, two of
                // uv.
                int vc = br.ReadInt32(), ic = br.ReadInt32();
                var v = new Vector3[vc]; var n = new Vector3[vc]; var u = new Vector2[vc];
                for (int j = 0; j < vc; j++)
                {
                    v[j] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    n[j] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    u[j] = new Vector2(br.ReadSingle(), br.ReadSingle());
                }
                var idx = new int[ic];
                for (int j = 0; j < ic; j++) idx[j] = br.ReadInt32();
                var m = new Mesh { name = name };
                // Kept across scene unloads; the caller owns destroying it.
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                m.vertices = v; m.normals = n; m.uv = u; m.triangles = idx;
                m.RecalculateBounds();
                return m;
            }
        }

        public static Texture2D ReadTexture(string path, bool data = false)
        {
            if (!Exists(path)) return null;
            // The data form is a linear RGBA32 texture with mipmaps, for normals or masks that
            // must not be colour corrected.
            var tex = data
                ? new Texture2D(2, 2, TextureFormat.RGBA32, true, true)
                : new Texture2D(2, 2);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // LoadImage resizes to the file's own dimensions
            ImageConversion.LoadImage(tex, ReadAllBytes(path));
            return tex;
        }

        // Minimal RIFF/WAVE reader: 16-bit PCM, whatever the channel count.
        public static AudioClip ReadWav(string path, string name)
        {
            if (!Exists(path)) return null;
            var b = ReadAllBytes(path);
            int channels = 0, rate = 0, bits = 0, dOff = -1, dLen = 0;
            // Chunks start after the 12-byte RIFF header.
            int p = 12;
            while (p + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                int size = BitConverter.ToInt32(b, p + 4);
                // Fields are read at fixed offsets into the fmt chunk: channels at 10, sample rate
                // at 12, bits per sample at 22.
                if (id == "fmt ") { channels = BitConverter.ToInt16(b, p + 10); rate = BitConverter.ToInt32(b, p + 12); bits = BitConverter.ToInt16(b, p + 22); }
                else if (id == "data") { dOff = p + 8; dLen = Math.Min(size, b.Length - dOff); break; }
                // Chunks are padded to an even size, so a 17-byte chunk advances 26 bytes.
                p += 8 + size + (size & 1);
            }
            if (dOff < 0 || channels <= 0 || bits != 16) return null;
            // Each sample is two bytes; a trailing odd byte is ignored.
            int n = dLen / 2;
            var f = new Il2CppStructArray<float>(n);
            // Dividing by 32768 maps -32768..32767 to -1..just under 1.
            for (int i = 0; i < n; i++) f[i] = BitConverter.ToInt16(b, dOff + i * 2) / 32768f;
            // Length is in frames, so 4000 samples of stereo make 2000 frames.
            var clip = AudioClip.Create(name, n / channels, channels, rate, false);
            clip.SetData(f, 0);
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        // Folder under the user-data directory that SaveFolder uses.
        public static string Root = "Mod";
    }
}
