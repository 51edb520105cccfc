/*
 * Holds the photo rules without touching any UI. Group turns file paths into Shot objects, pairing
 * RAW and JPEG of the same folder and base name and sorting them with Natural; SaveState and
 * LoadState write and restore marks and stars as tab-separated text keyed by the shown file's
 * name, under a file name from StateName. Bursts numbers runs of shots by time in list order, and
 * Sharpest then picks, per burst, the index with the highest Sharp, a value Sharpness derives from
 * a grayscale buffer. Pass, NextUndecided and Count read the marks; NumberedName and FreeNumber
 * find unused names in a destination folder, and Xmp writes a rating sidecar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace QuaneVio
{
    /// <summary>1枚の写真。RAW と JPEG が同じ名前なら1枚にまとめる。</summary>
    public class Shot
    {
        /// <summary>
        /// Keeps the input order within a group; Show is picked from it.
        /// </summary>
        public List<string> Files = new List<string>();
        /// <summary>見せるファイル。JPEG があればそれ、無ければ RAW。</summary>
        public string Show;
        /// <summary>Mark: -1 不採用 0 まだ 1 採用。Stars: 0〜5。Burst: 連写の番号（0 はまだ数えていない）。</summary>
        public int Mark, Stars, Burst;
        /// <summary>くっきり度。負ならまだ測っていない。</summary>
        public double Sharp = -1;
        public DateTime Taken = DateTime.MinValue;

        public bool HasRaw { get { return Files.Any(Logic.IsRaw); } }
        public bool HasJpeg { get { return Files.Any(f => !Logic.IsRaw(f)); } }
    }

    /// <summary>写真の決まりごと。画面には触らない。</summary>
    public static class Logic
    {
        /// <summary>
        /// Matched case-insensitively against Path.GetExtension, which includes the dot.
        /// </summary>
        static readonly HashSet<string> RawExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { ".cr2", ".cr3", ".crw", ".nef", ".nrw", ".arw", ".srf", ".sr2", ".orf", ".rw2", ".raf", ".dng", ".pef", ".srw", ".x3f", ".3fr", ".iiq", ".rwl", ".erf", ".mrw" };

        public static bool IsRaw(string path) { return RawExt.Contains(Path.GetExtension(path)); }

        public static bool IsPhoto(string path)
        {
            // Lowercased, so ".JPG" and ".Jpeg" count as photos too.
            var e = Path.GetExtension(path).ToLowerInvariant();
            return e == ".jpg" || e == ".jpeg" || IsRaw(path);
        }

        /// <summary>同じフォルダ・同じ名前（大小文字は見ない）を1枚に。名前の数字は数として並べる（IMG_2 が IMG_10 の前）。</summary>
        public static List<Shot> Group(IEnumerable<string> files)
        {
            var shots = new List<Shot>();
            // Non-photos are dropped first; the key is directory plus base name compared
            // case-insensitively, so "a/IMG_1.JPG" and "a/img_1.cr2" form one Shot while the same
            // name in another folder stays separate.
            foreach (var g in files.Where(IsPhoto).GroupBy(f => Path.Combine(Path.GetDirectoryName(f), Path.GetFileNameWithoutExtension(f)), StringComparer.OrdinalIgnoreCase)
                                   .OrderBy(g => g.Key, Comparer<string>.Create(Natural)))
            {
                var s = new Shot { Files = g.ToList() };
                // The first non-RAW file in input order, otherwise the first file.
                s.Show = s.Files.FirstOrDefault(f => !IsRaw(f)) ?? s.Files[0];
                shots.Add(s);
            }
            return shots;
        }

        // 数字の続きは数として比べる。ほかは大小文字を見ずに1文字ずつ
        static int Natural(string a, string b)
        {
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                // Digit runs are compared as numbers rather than character by character.
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // Leading zeros are stripped, then the longer run is larger and equal lengths
                    // compare ordinally: "IMG_2" against "IMG_10" gives length 1 - 2 = -1, so
                    // IMG_2 comes first; "007" and "7" tie and comparison goes on.
                    string x = a.Substring(si, i - si).TrimStart('0'), y = b.Substring(sj, j - sj).TrimStart('0');
                    int c = x.Length != y.Length ? x.Length - y.Length : string.CompareOrdinal(x, y);
                    if (c != 0) return c;
                }
                else
                {
                    int c = char.ToLowerInvariant(a[i]).CompareTo(char.ToLowerInvariant(b[j]));
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            // When one side runs out, the one with less left comes first, so "a" sorts before
            // "a1".
            return (a.Length - i) - (b.Length - j);
        }

        /// <summary>印か星のある写真だけを「名前 TAB 印 TAB 星」の行で残す。</summary>
        public static string SaveState(IList<Shot> shots)
        {
            var sb = new StringBuilder();
            // Only the file name is written, without its folder, so it is the only key LoadState
            // can match on.
            foreach (var s in shots.Where(s => s.Mark != 0 || s.Stars != 0))
                sb.Append(Path.GetFileName(s.Show)).Append('\t').Append(s.Mark).Append('\t').Append(s.Stars).Append('\n');
            return sb.ToString();
        }

        /// <summary>控えを戻して、印か星が戻った枚数を返す。読めない行は飛ばす。</summary>
        public static int LoadState(IList<Shot> shots, string text)
        {
            var byName = new Dictionary<string, Shot>(StringComparer.OrdinalIgnoreCase);
            // If two shots share a file name, the later one in the list takes the line.
            foreach (var s in shots) byName[Path.GetFileName(s.Show)] = s;
            int n = 0;
            // Null text counts as empty; the empty piece after a trailing newline fails the
            // three-field check.
            foreach (var line in (text ?? "").Split('\n'))
            {
                var p = line.TrimEnd('\r').Split('\t');
                int mark, stars; Shot s;
                if (p.Length != 3 || !int.TryParse(p[1], out mark) || !int.TryParse(p[2], out stars) || !byName.TryGetValue(p[0], out s)) continue;
                s.Mark = mark; s.Stars = stars;
                // Counts only lines that restore a non-zero mark or star count; a line resetting
                // both to 0 still applies but isn't counted.
                if (s.Mark != 0 || s.Stars != 0) n++;
            }
            return n;
        }

        /// <summary>控えのファイル名。パスの大小文字が違っても同じ名前になる。</summary>
        public static string StateName(string folder)
        {
            // Lowercasing before hashing makes case variants of a path give the same name; the 40
            // hex digits of SHA-1 are cut to 16 plus ".txt".
            using (var h = SHA1.Create())
                return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(folder.ToLowerInvariant()))).Replace("-", "").Substring(0, 16) + ".txt";
        }

        public static bool Pass(Shot s, string filter)
        {
            // Any other filter string, including null, lets every shot through.
            switch (filter)
            {
                case "rest": return s.Mark == 0;
                case "pick": return s.Mark == 1;
                case "reject": return s.Mark == -1;
                case "star": return s.Stars > 0;
                default: return true;
            }
        }

        /// <summary>cur より後ろで最初の「まだ」。無ければ -1（先頭には戻らない）。</summary>
        public static int NextUndecided(IList<Shot> shots, int cur)
        {
            // Starts after cur, so cur = -1 searches from the first shot.
            for (int i = cur + 1; i < shots.Count; i++) if (shots[i].Mark == 0) return i;
            return -1;
        }

        public static string Count(IList<Shot> shots)
        {
            return "採用 " + shots.Count(s => s.Mark == 1) + "・不採用 " + shots.Count(s => s.Mark == -1) + "・まだ " + shots.Count(s => s.Mark == 0) + "（全部で " + shots.Count + "）";
        }

        /// <summary>並びの順に連写へ 1 から番号を振る。前の写真と gapSeconds 以内なら同じまとまり。時刻の無い写真は1枚で1つ。</summary>
        public static void Bursts(IList<Shot> shots, double gapSeconds)
        {
            int n = 0;
            for (int i = 0; i < shots.Count; i++)
            {
                // Each shot is compared only with its neighbour, so runs chain: times 0 s, 1.5 s,
                // 3 s with a gap of 2 all get burst 1 although they span 3 s, while 0 s, 1 s, 5 s
                // get 1, 1, 2.
                Shot s = shots[i], prev = i > 0 ? shots[i - 1] : null;
                bool join = prev != null && s.Taken != DateTime.MinValue && prev.Taken != DateTime.MinValue
                    && Math.Abs((s.Taken - prev.Taken).TotalSeconds) <= gapSeconds;
                s.Burst = join ? prev.Burst : ++n;
            }
        }

        /// <summary>測った写真が2枚以上ある連写ごとに、いちばんくっきりした1枚の番号。</summary>
        public static HashSet<int> Sharpest(IList<Shot> shots)
        {
            var best = new HashSet<int>();
            // Shots with Burst 0 or a negative Sharp are left out, and a burst with fewer than two
            // measured shots adds nothing; OrderByDescending is stable, so on a tie the earliest
            // index wins. The set holds indices into shots.
            foreach (var g in Enumerable.Range(0, shots.Count).Where(i => shots[i].Burst > 0 && shots[i].Sharp >= 0).GroupBy(i => shots[i].Burst))
                if (g.Count() >= 2) best.Add(g.OrderByDescending(i => shots[i].Sharp).First());
            return best;
        }

        /// <summary>ラプラシアンの分散。輪郭が強いほど大きい。</summary>
        public static double Sharpness(byte[] gray, int w, int h)
        {
            double sum = 0, sq = 0; long n = 0;
            // Only interior pixels are used, each getting the 4-neighbour Laplacian: the sum of
            // its neighbours minus four times itself.
            for (int y = 1; y < h - 1; y++)
                for (int x = 1; x < w - 1; x++)
                {
                    int i = y * w + x;
                    double l = gray[i - 1] + gray[i + 1] + gray[i - w] + gray[i + w] - 4 * gray[i];
                    sum += l; sq += l * l; n++;
                }
            // A width or height below 3 leaves no interior pixel, so the result is 0.
            if (n == 0) return 0;
            double m = sum / n;
            // Variance as mean of squares minus squared mean; a flat image gives l = 0 everywhere
            // and so 0.
            return sq / n - m * m;
        }

        /// <summary>n が 2 以上なら拡張子の前に " (n)" を付けたファイル名。</summary>
        public static string NumberedName(string path, int n)
        {
            // "a.jpg" with n = 3 gives "a (3).jpg"; n of 1 or less keeps the plain name.
            return n <= 1 ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path) + " (" + n + ")" + Path.GetExtension(path);
        }

        /// <summary>組のどのファイルもまだ無い、いちばん小さい番号。RAW と JPEG は同じ番号になる。無ければ -1。</summary>
        public static int FreeNumber(string dest, IEnumerable<string> files, Func<string, bool> exists)
        {
            // One n is checked across all files of the shot, so its RAW and JPEG get the same
            // suffix; exists is passed in by the caller, and -1 comes back once 1 to 9999 are all
            // taken.
            for (int n = 1; n <= 9999; n++)
                if (!files.Any(f => exists(Path.Combine(dest, NumberedName(f, n))))) return n;
            return -1;
        }

        /// <summary>Lightroom・Bridge が読む .xmp。Rating は星（不採用は -1）、採用は Label="Green"。</summary>
        public static string Xmp(int stars, int mark)
        {
            // A rejected shot gets Rating -1 whatever its stars; a picked one also gets Label
            // "Green"; an undecided one gets only its stars as Rating.
            return "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n" +
                "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n" +
                " <rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n" +
                "  <rdf:Description rdf:about=\"\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\"\n" +
                "   xmp:Rating=\"" + (mark == -1 ? -1 : stars) + "\"" + (mark == 1 ? " xmp:Label=\"Green\"" : "") + "/>\n" +
                " </rdf:RDF>\n" +
                "</x:xmpmeta>\n" +
                "<?xpacket end=\"w\"?>\n";
        }
    }
}
