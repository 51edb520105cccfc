/*
 * Scans a RAW byte array for JPEG start bytes and parses each candidate's markers up to its end.
 * It keeps the stream with the largest pixel area, and ties go to the longer stream. A broken or
 * lossless candidate is skipped without ending the scan, and Extract copies the winner out.
 */
using System;

namespace QuaneVio
{
    /// <summary>RAW の中の JPEG を拾う。いちばん大きい物を選ぶ。</summary>
    public static class Raw
    {
        /// <summary>いちばん大きい（面積の）JPEG の場所を返す。見つからなければ len は 0。</summary>
        public static void FindJpeg(byte[] d, out int start, out int len)
        {
            start = 0; len = 0;
            long best = 0;
            for (int i = 0; i + 4 < d.Length; i++)
            {
                if (d[i] != 0xFF || d[i + 1] != 0xD8 || d[i + 2] != 0xFF) continue;
                int w, h;
                int end = Parse(d, i, out w, out h);
                if (end <= i) continue;
                long area = (long)w * h;
                if (area > best || (area == best && end - i > len)) { best = area; start = i; len = end - i; }
                // Resuming after this stream's end skips thumbnails nested inside it. With 160x120
                // and 1200x800 previews, the areas are 19200 and 960000, so the second one wins.
                i = end - 1;
            }
        }

        // 途中で切れていたら -1 を返す（1 枚の壊れで他もだめになるのを防ぐ）
        private static int Parse(byte[] d, int i, out int w, out int h)
        {
            w = h = 0;
            int p = i + 2;
            bool found = false;
            while (p + 4 <= d.Length)
            {
                if (d[p] != 0xFF) return -1;
                byte m = d[p + 1];
                if (m == 0xFF) { p++; continue; }
                // The big-endian length counts its own two bytes but not the marker, so the next
                // marker sits at p + 2 + segLen.
                int segLen = (d[p + 2] << 8) | d[p + 3];
                if (segLen < 2) return -1;
                // SOF0〜2 から寸法を読む。0xC3 / 0xC7 / 0xCB / 0xCF（ロスレス）は使わない
                if (m == 0xC0 || m == 0xC1 || m == 0xC2)
                {
                    if (p + 9 > d.Length) return -1;
                    h = (d[p + 5] << 8) | d[p + 6];
                    w = (d[p + 7] << 8) | d[p + 8];
                    found = true;
                }
                else if (m == 0xC3 || m == 0xC7 || m == 0xCB || m == 0xCF) return -1;
                if (m == 0xDA)
                {
                    if (!found || w < 16 || h < 16) return -1;
                    // Entropy data starts after the SOS header, and the first FF D9 found ends it;
                    // the returned index points one past that pair.
                    for (int q = p + 2 + segLen; q + 1 < d.Length; q++)
                        if (d[q] == 0xFF && d[q + 1] == 0xD9) return q + 2;
                    return -1;
                }
                p += 2 + segLen;
            }
            return -1;
        }

        /// <summary>いちばん大きい JPEG を切り出す。無ければ null。</summary>
        public static byte[] Extract(byte[] d)
        {
            int s, n;
            FindJpeg(d, out s, out n);
            if (n <= 0) return null;
            var one = new byte[n];
            Buffer.BlockCopy(d, s, one, 0, n);
            return one;
        }
    }
}
