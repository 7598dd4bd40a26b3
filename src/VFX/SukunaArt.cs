/*
 * Loads artwork images from a folder once and hands out a random one on each call, avoiding an
 * immediate repeat. The folder comes from the JJK_ART_DIR environment variable or the local
 * "sukuna_art" assets folder. Each image is decoded, then rotated or flipped by Orient according
 * to the JPEG EXIF orientation that ExifOrientation reads from the same file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JujutsuValheim.Core;
using UnityEngine;

namespace JujutsuValheim.VFX
{
    // Random artwork for the boss domain skybox, loaded from PNG/JPG files in JJK_ART_DIR or the local "sukuna_art" folder.
    public static class SukunaArt
    {
        /// <summary>
        /// Loaded-texture cache; null until the first Pick call and never reloaded afterwards.
        /// </summary>
        private static List<Texture2D> _list;
        /// <summary>
        /// Index returned last time; -1 means nothing has been picked yet.
        /// </summary>
        private static int _last = -1;

        /// <summary>
        /// Returns the EXIF orientation tag (1–8), or 1 for non-JPEG data, a file without the tag,
        /// or any parse error.
        /// </summary>
        static int ExifOrientation(byte[] b)
        {
            try
            {
                if (b.Length < 12 || b[0] != 0xFF || b[1] != 0xD8) return 1;
                int i = 2;
                // Walks the JPEG markers, each being FF, a marker byte and a big-endian length; it
                // stops at the first byte that isn't a marker.
                while (i + 4 < b.Length)
                {
                    if (b[i] != 0xFF) break;
                    byte m = b[i + 1];
                    int len = (b[i + 2] << 8) | b[i + 3];
                    if (m == 0xE1 && i + 10 < b.Length && b[i + 4] == 'E' && b[i + 5] == 'x' && b[i + 6] == 'i' && b[i + 7] == 'f')
                    {
                        // The TIFF header starts 10 bytes into the segment, after the marker, the
                        // length and the six-byte "Exif" identifier. An 'I' there means
                        // little-endian byte order.
                        int t = i + 10;
                        bool le = b[t] == 'I';
                        Func<int, int> rd16 = o => le ? (b[t + o] | (b[t + o + 1] << 8)) : ((b[t + o] << 8) | b[t + o + 1]);
                        Func<int, int> rd32 = o => le ? (b[t + o] | (b[t + o + 1] << 8) | (b[t + o + 2] << 16) | (b[t + o + 3] << 24))
                                                      : ((b[t + o] << 24) | (b[t + o + 1] << 16) | (b[t + o + 2] << 8) | b[t + o + 3]);
                        // The offset of the first directory is at TIFF+4. Each entry is 12 bytes,
                        // and tag 0x0112 stores its value at entry+8.
                        int ifd = rd32(4), n = rd16(ifd);
                        for (int k = 0; k < n; k++)
                        {
                            int ent = ifd + 2 + k * 12;
                            if (rd16(ent) == 0x0112) return rd16(ent + 8);
                        }
                        return 1;
                    }
                    i += 2 + len;
                }
            }
            catch { }
            return 1;
        }

        /// <summary>
        /// Rewrites the pixels into a new texture for orientations 2–8 and destroys the input;
        /// other values return the input unchanged.
        /// </summary>
        static Texture2D Orient(Texture2D t, int o)
        {
            if (o <= 1 || o > 8) return t;
            int w = t.width, h = t.height;
            var src = t.GetPixels32(); // row 0 = bottom
            // Orientations 5–8 swap width and height. For o = 6 on a 4x2 image, pixel (0,0) goes
            // to (0,3) of a 2x4 image.
            bool swap = o >= 5;
            int nw = swap ? h : w, nh = swap ? w : h;
            var nd = new Color32[src.Length];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int nx, ny;
                    switch (o)
                    {
                        case 2: nx = w - 1 - x; ny = y; break;
                        case 3: nx = w - 1 - x; ny = h - 1 - y; break;
                        case 4: nx = x; ny = h - 1 - y; break;
                        case 5: nx = h - 1 - y; ny = w - 1 - x; break;
                        case 6: nx = y; ny = w - 1 - x; break;
                        case 7: nx = y; ny = x; break;
                        default: nx = h - 1 - y; ny = x; break;
                    }
                    nd[ny * nw + nx] = src[y * w + x];
                }
            var u = new Texture2D(nw, nh, TextureFormat.RGBA32, false);
            u.wrapMode = TextureWrapMode.Clamp; u.SetPixels32(nd); u.Apply();
            UnityEngine.Object.Destroy(t);
            return u;
        }

        public static Texture2D Pick()
        {
            if (_list == null)
            {
                // The list is created before loading, so a failure leaves it empty and loading is
                // not tried again.
                _list = new List<Texture2D>();
                try
                {
                    string dir = Environment.GetEnvironmentVariable("JJK_ART_DIR");
                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) dir = LocalAssets.Dir("sukuna_art");
                    if (Directory.Exists(dir))
                        foreach (string f in Directory.GetFiles(dir))
                        {
                            string ext = Path.GetExtension(f).ToLowerInvariant();
                            // The extension check ignores case, so ".PNG" and ".JPG" files are
                            // also loaded.
                            if (ext != ".png" && ext != ".jpg" && ext != ".jpeg") continue;
                            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                            t.wrapMode = TextureWrapMode.Clamp;
                            // LoadImage exists in multiple UnityEngine modules; call it by reflection to stay stub-clean.
                            // A file that does not decode is skipped.
                            if (!(bool)typeof(UnityEngine.ImageConversion).GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })
                                .Invoke(null, new object[] { t, File.ReadAllBytes(f), false })) { UnityEngine.Object.Destroy(t); continue; }
                            // Orientation is read from the raw file, because decoding drops EXIF
                            // data.
                            int ori = ExifOrientation(File.ReadAllBytes(f));
                            t = Orient(t, ori);
                            _list.Add(t);
                        }
                    Log.Info("SukunaArt: " + _list.Count + " images from " + dir);
                }
                catch (Exception e) { Log.Warn("SukunaArt failed: " + e.Message); }
            }
            // Null means no usable images were found.
            if (_list.Count == 0) return null;
            int i = UnityEngine.Random.Range(0, _list.Count);
            // A repeat of the previous pick moves one step along. With 3 images and _last = 2, a
            // roll of 2 gives 0.
            if (_list.Count > 1 && i == _last) i = (i + 1) % _list.Count;
            _last = i;
            // Textures stay in the cache and can be returned again on later calls.
            return _list[i];
        }
    }
}
