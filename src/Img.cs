/*
 * Reads a photo file once into memory, picks the JPEG bytes to display (the file itself, or for
 * RAW whatever Raw.Extract returns), and parses Exif with a small TIFF reader into an Info. Load
 * decodes those bytes, fits them into the requested box measured on the upright picture, then
 * rotates by the Exif orientation; Taken runs only the reading and parsing. Gray rescales any
 * bitmap to a 640-pixel long side and turns it into one luminance byte per pixel. Read decides
 * where the TIFF header sits and hands it to Tiff, which fills only the fields it finds.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace QuaneVio
{
    /// <summary>Exif から読んだ物。分からない物は "" / MinValue / 1。</summary>
    public class Info
    {
        public string Exp = "";
        public DateTime Taken = DateTime.MinValue;
        public int Orient = 1;
    }

    /// <summary>写真を読む。RAW は中のいちばん大きい JPEG で見せる。Exif は小さな TIFF 読みで拾う。</summary>
    public static class Img
    {
        // Exif の向き 1〜8 を、まっすぐにする回し方に
        static readonly RotateFlipType[] Turn = {
            RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipX,
            RotateFlipType.Rotate180FlipNone, RotateFlipType.Rotate180FlipX, RotateFlipType.Rotate90FlipX,
            RotateFlipType.Rotate90FlipNone, RotateFlipType.Rotate270FlipX, RotateFlipType.Rotate270FlipNone };

        /// <summary>
        /// 向きを直し、max に収まるまで縮めた新しい Bitmap（full か max が空なら原寸、大きくはしない）。
        /// ファイルは全部読んでから閉じるので、表示中でも移せる。RAW に JPEG が無ければ例外。
        /// </summary>
        public static Bitmap Load(string path, Size max, bool full, out Info info)
        {
            byte[] jpg;
            // Read both loads the bytes and parses Exif; jpg is null only when a RAW yields no
            // embedded JPEG.
            info = Read(path, out jpg);
            if (jpg == null) throw new InvalidDataException("RAW の中に JPEG がありません: " + path);
            using (var ms = new MemoryStream(jpg))
            using (var src = Image.FromStream(ms))
            {
                // Orientations 5 to 8 include a quarter turn, so the box is fitted against swapped
                // sides: 6000x4000 with orientation 6 and max 800x800 gives uw 4000, uh 6000, k =
                // min(1, 0.2, 0.133) ≈ 0.133, scaled to 800x533 and then turned to 533x800.
                bool side = info.Orient >= 5 && info.Orient <= 8;
                double uw = side ? src.Height : src.Width, uh = side ? src.Width : src.Height;
                double k = full || max.IsEmpty ? 1 : Math.Min(1.0, Math.Min(max.Width / uw, max.Height / uh));
                // Math.Max keeps each side at least one pixel when k is tiny; scaling first means
                // RotateFlip works on the smaller bitmap.
                var b = Scale(src, Math.Max(1, (int)(src.Width * k)), Math.Max(1, (int)(src.Height * k)));
                // Any value outside 2 to 8, including the default 1, leaves the bitmap as it is
                // and keeps the index inside Turn.
                if (info.Orient >= 2 && info.Orient <= 8) b.RotateFlip(Turn[info.Orient]);
                return b;
            }
        }

        /// <summary>撮影時刻だけ（絵は開かない）。</summary>
        public static DateTime Taken(string path)
        {
            byte[] jpg;
            // The JPEG bytes are thrown away, but the whole file is still read.
            return Read(path, out jpg).Taken;
        }

        /// <summary>くっきり度用の灰色。どの大きさで読んだ絵でも長い辺 640 にそろえてから。</summary>
        public static byte[] Gray(Bitmap b, out int w, out int h)
        {
            // k can exceed 1, so pictures smaller than 640 are enlarged; sharpness is then
            // measured on one scale whatever size was loaded.
            double k = 640.0 / Math.Max(b.Width, b.Height);
            w = Math.Max(1, (int)(b.Width * k)); h = Math.Max(1, (int)(b.Height * k));
            var gray = new byte[w * h];
            using (var s = Scale(b, w, h))
            {
                var bd = s.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                try
                {
                    // Rows are copied a whole Stride at a time because Stride can be padded beyond
                    // 3*w bytes.
                    var row = new byte[bd.Stride];
                    for (int y = 0; y < h; y++)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(bd.Scan0 + y * bd.Stride, row, 0, bd.Stride);
                        // Format24bppRgb keeps bytes in blue, green, red order, so weights 29, 150
                        // and 77 (summing to 256) go to B, G, R and >>8 divides by 256; white
                        // gives 255*256>>8 = 255.
                        for (int x = 0; x < w; x++)
                            gray[y * w + x] = (byte)((row[3 * x] * 29 + row[3 * x + 1] * 150 + row[3 * x + 2] * 77) >> 8);
                    }
                }
                finally { s.UnlockBits(bd); }
            }
            return gray;
        }

        static Bitmap Scale(Image src, int w, int h)
        {
            var b = new Bitmap(w, h);
            using (var g = Graphics.FromImage(b))
            {
                // The whole source is drawn into a new w x h bitmap, which the caller must
                // dispose.
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(src, 0, 0, w, h);
            }
            return b;
        }

        // ファイルを読み、見せる JPEG（RAW なら中の物、無ければ null）と Exif を返す
        static Info Read(string path, out byte[] jpg)
        {
            var d = File.ReadAllBytes(path);
            // For RAW, jpg may be null while d still holds the whole file, so Exif can come from
            // the RAW itself.
            jpg = Logic.IsRaw(path) ? Raw.Extract(d) : d;
            var info = new Info();
            // "II",42,0 or "MM",0,42 opens a TIFF header; otherwise the JPEG segments are walked
            // from just after SOI, each length being big-endian and counting its own two bytes, so
            // the next marker is at p+2+length, and the APP1 TIFF header begins at p+10.
            try
            {
                // TIFF の RAW（CR2・NEF・ARW・DNG など）はファイルそのものが Exif の形
                if (d.Length > 8 && ((d[0] == 'I' && d[1] == 'I' && d[2] == 42 && d[3] == 0) || (d[0] == 'M' && d[1] == 'M' && d[2] == 0 && d[3] == 42)))
                    Tiff(d, 0, info);
                else if (jpg != null)
                {
                    // JPEG の APP1 "Exif\0\0" を探す。絵のデータ（SOS）に来たらやめる
                    for (int p = 2; p + 10 <= jpg.Length && jpg[p] == 0xFF && jpg[p + 1] != 0xDA && jpg[p + 1] != 0xD9; p += 2 + ((jpg[p + 2] << 8) | jpg[p + 3]))
                        if (jpg[p + 1] == 0xE1 && Encoding.ASCII.GetString(jpg, p + 4, 6) == "Exif\0\0") { Tiff(jpg, p + 10, info); break; }
                }
            }
            catch { }   // 壊れた Exif は読めた所まで
            // An exception from a truncated or bad offset keeps whatever fields were already set;
            // the rest stay at their defaults.
            return info;
        }

        // t は TIFF の頭（II か MM）。IFD0 から向きと ExifIFD、ExifIFD から時刻と露出
        static void Tiff(byte[] d, int t, Info info)
        {
            bool le = d[t] == 'I';
            Func<int, int> u16 = p => le ? d[p] | d[p + 1] << 8 : d[p] << 8 | d[p + 1];
            // Both helpers follow the byte order read from the header, so one code path serves II
            // and MM files.
            Func<int, long> u32 = p => (long)(uint)(le ? u16(p) | u16(p + 2) << 16 : u16(p) << 16 | u16(p + 2));
            Func<int, double> rat = p => u32(p + 4) == 0 ? 0 : u32(p) / (double)u32(p + 4);
            // Bytes per value for TIFF field types 0 to 12; unknown types count as 1. A single
            // SHORT (2 bytes) sits inline at e+8, while a 20-byte ASCII is found at t plus the
            // offset stored there.
            int[] size = { 0, 1, 1, 2, 4, 8, 1, 1, 2, 4, 8, 4, 8 };
            // 値の場所：4 バイト以下なら項目の中、それより長ければ TIFF の頭からの位置
            Func<int, int> at = e => { int ty = u16(e + 2); return (ty < size.Length ? size[ty] : 1) * u32(e + 4) <= 4 ? e + 8 : t + (int)u32(e + 8); };
            Func<int, int, string> ascii = (e, n) => Encoding.ASCII.GetString(d, at(e), n).TrimEnd('\0', ' ');

            int exif = 0;
            // The IFD0 offset at t+4 is relative to the header; entries of 12 bytes follow a
            // 2-byte count.
            int ifd = t + (int)u32(t + 4);
            for (int k = 0, n = u16(ifd); k < n; k++)
            {
                int e = ifd + 2 + 12 * k;
                if (u16(e) == 0x0112) info.Orient = u16(at(e));
                else if (u16(e) == 0x8769) exif = t + (int)u32(at(e));
            }
            // Without an Exif sub-IFD pointer only the orientation is taken; Exp and Taken keep
            // their defaults.
            if (exif == 0) return;
            string taken = null, sub = "", exp = "", f = "", iso = "";
            for (int k = 0, n = u16(exif); k < n; k++)
            {
                int e = exif + 2 + 12 * k, cnt = (int)u32(e + 4);
                switch (u16(e))
                {
                    case 0x9003: taken = ascii(e, cnt); break;
                    case 0x9291: sub = ascii(e, cnt); break;
                    case 0x829A:
                        double s = rat(at(e));
                        // An exposure of 0.004 s becomes "1/250秒", 2.5 s becomes "2.5秒"; zero or
                        // missing values add nothing.
                        if (s > 0) exp = s < 1 ? "1/" + Math.Round(1 / s) + "秒" : s.ToString("0.#", CultureInfo.InvariantCulture) + "秒";
                        break;
                    case 0x829D: double fn = rat(at(e)); if (fn > 0) f = "F" + fn.ToString("0.0#", CultureInfo.InvariantCulture); break;
                    // A type 4 (LONG) value is read as 32 bits, anything else as 16.
                    case 0x8827: iso = "ISO" + (u16(e + 2) == 4 ? u32(at(e)) : u16(at(e))); break;
                }
            }
            // Empty parts are dropped, giving for example "1/250秒 F2.8 ISO400".
            info.Exp = string.Join(" ", new[] { exp, f, iso }.Where(x => x != ""));
            DateTime dt;
            if (taken != null && DateTime.TryParseExact(taken, "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                double frac;
                // Sub-second digits are a fraction: "25" becomes 0.25 and adds 250 ms. Taken stays
                // MinValue when the date is missing or doesn't fit the format.
                if (sub.Length > 0 && double.TryParse("0." + sub, NumberStyles.Float, CultureInfo.InvariantCulture, out frac)) dt = dt.AddMilliseconds(Math.Round(frac * 1000));
                info.Taken = dt;
            }
        }
    }
}
