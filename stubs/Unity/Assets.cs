// Stand-in for UnityEngine's AssetBundle, Resources, ImageConversion (real PNG), Application and CursorLockMode (the engine can't be had here).
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace UnityEngine
{
    public enum CursorLockMode { None, Locked }
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13 }

    public static class Application
    {
        public static RuntimePlatform platform => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// Only prints the URL in this stub; Unity hands it to the operating system to open.
        /// </summary>
        public static void OpenURL(string url) => System.Console.WriteLine("[open] " + url);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().Where(o => o).ToArray();
    }

    // The bundle form here is a plain text list of asset names, one a line.
    public class AssetBundle : Object
    {
        string[] _names;
        public static AssetBundle LoadFromMemory(byte[] binary) => new AssetBundle { _names = Encoding.UTF8.GetString(binary).Split('\n').Select(s => s.Trim()).Where(s => s != "").ToArray() };
        public T LoadAsset<T>(string name) where T : Object
        {
            // As in the engine, the full path or the short asset name finds it.
            if (!_names.Any(n => string.Equals(Path.GetFileNameWithoutExtension(n), Path.GetFileNameWithoutExtension(name), StringComparison.OrdinalIgnoreCase))) return null;
            var a = (T)Activator.CreateInstance(typeof(T), true);
            a.name = Path.GetFileNameWithoutExtension(name);
            return a;
        }
    }

    // Plain 8-bit RGBA PNG; rows are stored top first, Texture2D rows bottom first.
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++) { Color32 c = tex.GetPixel(x, y); raw.Write(new[] { c.r, c.g, c.b, c.a }); }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
            var o = new MemoryStream();
            o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(o, "IHDR", BE(w).Concat(BE(h)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
            Chunk(o, "IDAT", z.ToArray());
            Chunk(o, "IEND", new byte[0]);
            return o.ToArray();
        }
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                int p = 8, w = 0, h = 0, bpp = 4;
                var idat = new MemoryStream();
                while (p + 8 <= data.Length)
                {
                    int len = ToInt(data, p);
                    string type = Encoding.ASCII.GetString(data, p + 4, 4);
                    // Only 8-bit RGB and RGBA PNG data is read here; Unity's LoadImage also reads
                    // JPG and other PNG colour types and bit depths.
                    if (type == "IHDR") { w = ToInt(data, p + 8); h = ToInt(data, p + 12); if (data[p + 16] != 8) return false; bpp = data[p + 17] == 6 ? 4 : data[p + 17] == 2 ? 3 : 0; if (bpp == 0) return false; }
                    else if (type == "IDAT") idat.Write(data, p + 8, len);
                    p += 12 + len;
                }
                idat.Position = 0;
                var raw = new MemoryStream();
                using (var zs = new ZLibStream(idat, CompressionMode.Decompress)) zs.CopyTo(raw);
                byte[] r = raw.ToArray();
                int stride = w * bpp;
                var prev = new byte[stride];
                tex.Reinitialize(w, h);
                for (int y = 0; y < h; y++)
                {
                    int f = r[y * (stride + 1)], o = y * (stride + 1) + 1;
                    var cur = new byte[stride];
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0, v = r[o + i];
                        cur[i] = (byte)(f == 1 ? v + a : f == 2 ? v + b : f == 3 ? v + (a + b) / 2 : f == 4 ? v + Paeth(a, b, c) : v);
                    }
                    for (int x = 0; x < w; x++)
                        tex.SetPixel(x, h - 1 - y, new Color32(cur[x * bpp], cur[x * bpp + 1], cur[x * bpp + 2], bpp == 4 ? cur[x * bpp + 3] : (byte)255));
                    prev = cur;
                }
                return true;
            }
            catch (Exception) { return false; }
        }
        static int Paeth(int a, int b, int c) { int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c); return pa <= pb && pa <= pc ? a : pb <= pc ? b : c; }
        static int ToInt(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
        static byte[] BE(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        static void Chunk(Stream o, string type, byte[] d)
        {
            var td = Encoding.ASCII.GetBytes(type).Concat(d).ToArray();
            o.Write(BE(d.Length)); o.Write(td);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in td) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1)); }
            o.Write(BE((int)~crc));
        }
    }
}
