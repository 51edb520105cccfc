/*
 * Self-check that prints an OK or NG line for each check and returns 0 only when none failed. It
 * draws JPEGs with System.Drawing and wraps them in hand-built TIFF structures shaped like RAW
 * files and Exif blocks. It then checks grouping, bursts, filters, numbering, XMP, saved state,
 * sharpness, embedded-JPEG extraction and copy, move and set-aside with undo. Last, it drives a
 * Cull window by key presses, all inside quanevio-test under the given temp root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Windows.Forms;
using System.Linq;

namespace QuaneVio
{
    /// <summary>
    /// 画像を足さず .NET だけで動かして確かめる。
    /// tmp/quanevio-test の中のコピーだけを動かして、元の写真には触れない。
    /// </summary>
    internal static class SelfTest
    {
        /// <summary>
        /// Failure count shared by every Ok call; Run turns it into the exit code.
        /// </summary>
        private static int ng;
        private static void Ok(bool c, string w)
        {
            Console.WriteLine((c ? "OK " : "NG ") + w);
            if (!c) ng++;
        }

        /// <summary>
        /// The same seed gives the same picture, so the sharp and blurred versions differ only by
        /// the blur; the seed also tints the gradient and is drawn as text.
        /// </summary>
        public static byte[] Photo(int w, int h, int seed, bool blur)
        {
            using (var b = new Bitmap(w, h))
            using (var g = Graphics.FromImage(b))
            {
                // 色のグラデーションに、くっきりした線と文字を足して本物の写真に近づける
                using (var back = new System.Drawing.Drawing2D.LinearGradientBrush(
                        new Rectangle(0, 0, w, h),
                        Color.FromArgb(110 + (seed * 20) % 100, 170, 230), Color.FromArgb(250, 215, 160), 90))
                    g.FillRectangle(back, 0, 0, w, h);
                var rnd = new Random(seed);
                for (int i = 0; i < 60; i++)
                    using (var pen = new Pen(Color.FromArgb(rnd.Next(256), rnd.Next(256), rnd.Next(256)), 2))
                        g.DrawLine(pen, rnd.Next(w), rnd.Next(h), rnd.Next(w), rnd.Next(h));
                using (var f = new Font("Arial", h / 8f, FontStyle.Bold))
                    g.DrawString("#" + seed, f, Brushes.White, w * 0.06f, h * 0.06f);
                Bitmap img = b;
                // Shrinking to an eighth and scaling back blurs the picture: 800x600 passes
                // through 100x75, which wipes out the fine line detail.
                if (blur) using (var small = new Bitmap(b, w / 8, h / 8)) img = new Bitmap(small, w, h);
                using (var ms = new MemoryStream())
                {
                    var enc = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    var prm = new EncoderParameters(1);
                    prm.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
                    img.Save(ms, enc, prm);
                    if (img != b) img.Dispose();
                    return ms.ToArray();
                }
            }
        }

        // RAW の形をつくる：IFD0 の下に ExifIFD（撮影時刻・サブ秒）、その後ろにプレビュー（小さい物を先）
        public static byte[] FakeRaw(byte[] small, byte[] big, string taken, string sub)
        {
            // Little-endian TIFF header whose first IFD starts at offset 8.
            var o = new List<byte> { 0x49, 0x49, 42, 0, 8, 0, 0, 0 };
            Action<int> u16 = v => { o.Add((byte)v); o.Add((byte)(v >> 8)); };
            Action<int> u32 = v => { u16(v & 0xFFFF); u16(v >> 16); };

            // Each IFD holds a 2-byte count, two 12-byte entries and a 4-byte next offset, 30
            // bytes in all. So the Exif IFD starts at 8 + 30 = 38 and the date string at 38 + 30 =
            // 68.
            int exifPos = 8 + 2 + 24 + 4;          // IFD0：2個
            int takenPos = exifPos + 2 + 24 + 4;   // ExifIFD：2個
            // IFD0
            u16(2);
            u16(0x0112); u16(3); u32(1); u16(6); u16(0);            // orientation=6
            u16(0x8769); u16(4); u32(1); u32(exifPos); u32(0);
            // ExifIFD
            u16(2);
            u16(0x9003); u16(2); u32(20); u32(takenPos);            // 撮影時刻
            u16(0x9291); u16(2); u32(4);
            // サブ秒は値の欄にそのまま入れる
            o.AddRange(Encoding.ASCII.GetBytes((sub + "\0\0\0\0").Substring(0, 4)));
            u32(0);
            o.AddRange(Encoding.ASCII.GetBytes(taken + "\0"));
            o.AddRange(small);
            // 間にロスレスの JPEG の頭（使わない物）
            o.AddRange(new byte[] { 0xFF, 0xD8, 0xFF, 0xC3, 0, 11, 8, 0, 64, 0, 64, 1, 1, 0x11, 0 });
            o.AddRange(new byte[500]);
            o.AddRange(big);
            o.AddRange(new byte[100]);
            return o.ToArray();
        }

        public static int Run(string tmpRoot)
        {
            string root = Path.Combine(tmpRoot, "quanevio-test");
            // Starting from an empty folder keeps files from an earlier run out of the checks.
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Directory.CreateDirectory(root);

            // 組にする
            var pairs = Logic.Group(new[] { @"C:\a\IMG_10.JPG", @"C:\a\IMG_2.CR2", @"C:\a\IMG_2.JPG", @"C:\a\note.txt", @"C:\a\IMG_10.xmp" });
            Ok(pairs.Count == 2 && pairs[0].Files.Count == 2 && pairs[0].Show.EndsWith("IMG_2.JPG") && pairs[1].Show.EndsWith("IMG_10.JPG"),
                "RAW+JPEG は1枚・数字順");
            Ok(Logic.IsRaw("x.NEF") && Logic.IsRaw("y.cr3") && !Logic.IsRaw("z.jpg") && !Logic.IsPhoto("a.xmp"), "形式の見分け");

            // 連写を見つける：0.3秒ずつ3枚、5.0秒から2枚、20秒に1枚、時刻なし1枚
            var set = new List<Shot>();
            var t0 = new DateTime(2026, 10, 1, 10, 0, 0);
            // With a 1.5 s gap, 0, 0.3 and 0.6 form burst 1, 5.0 and 5.5 form burst 2, and 20.0
            // stands alone as 3. The shot without a time gets its own number, 4.
            foreach (double s in new[] { 0.0, 0.3, 0.6, 5.0, 5.5, 20.0 }) set.Add(new Shot { Taken = t0.AddSeconds(s) });
            set.Add(new Shot());   // 撮影時刻が読めなかった
            Logic.Bursts(set, 1.5);
            Ok(string.Join(",", set.Select(x => x.Burst)) == "1,1,1,2,2,3,4", "連写のまとまり " + string.Join(",", set.Select(x => x.Burst)));
            // Burst 1 scores 10, 50 and 30, so index 1 wins; the check expects it to be the only
            // winner.
            set[0].Sharp = 10; set[1].Sharp = 50; set[2].Sharp = 30; set[3].Sharp = 5; set[4].Sharp = -1;
            var best = Logic.Sharpest(set);
            Ok(best.Count == 1 && best.Contains(1), "まとまりでいちばんくっきり");
            set[0].Mark = 1; set[1].Mark = -1; set[2].Stars = 3;
            Ok(Logic.Pass(set[0], "pick") && Logic.Pass(set[1], "reject") && Logic.Pass(set[2], "star") && Logic.Pass(set[2], "rest") && !Logic.Pass(set[0], "rest"), "しぼり込み");
            // Shot 2 has stars but no mark and still counts as undecided, so the search from 0
            // lands on it.
            Ok(Logic.NextUndecided(set, 0) == 2 && Logic.NextUndecided(set, 6) == -1, "次のまだ");
            Ok(Logic.Count(set) == "採用 1・不採用 1・まだ 5（全部で 7）", "数え " + Logic.Count(set));

            // 番号：空いている物にして、同じ名前は2組に付けない
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.Combine(@"D:\o", "IMG_1.CR2"), Path.Combine(@"D:\o", "IMG_1 (2).JPG") };
            // IMG_1.CR2 blocks number 1 and IMG_1 (2).JPG blocks 2, so 3 is the first number free
            // for both files of the pair.
            Ok(Logic.FreeNumber(@"D:\o", new[] { @"C:\IMG_1.CR2", @"C:\IMG_1.JPG" }, taken.Contains) == 3, "組の番号をそろえる");
            Ok(Logic.NumberedName(@"C:\x\a.b.jpg", 2) == "a.b (2).jpg" && Logic.NumberedName("q.jpg", 1) == "q.jpg", "番号つきの名前");
            Ok(Logic.Xmp(4, 1).Contains("xmp:Rating=\"4\"") && Logic.Xmp(4, 1).Contains("Green") && Logic.Xmp(3, -1).Contains("xmp:Rating=\"-1\""), "XMP");

            // Select gives each shot its own Show path before saving. The copies below carry only
            // those paths, so the three shots with a mark or stars must come back through them.
            string state = Logic.SaveState(set.Select((x, i) => { x.Show = @"C:\p\" + i + ".jpg"; return x; }).ToList());
            var again = set.Select(x => new Shot { Show = x.Show }).ToList();
            Ok(Logic.LoadState(again, state) == 3 && again[0].Mark == 1 && again[1].Mark == -1 && again[2].Stars == 3 && Logic.LoadState(again, "ごみ") == 0, "控えの保存と読み込み");
            Ok(Logic.StateName(@"C:\Photos") == Logic.StateName(@"c:\photos") && Logic.StateName("a") != Logic.StateName("b"), "控えの名前");

            // くっきり度：輪郭のある物のほうが数が大きい
            var sharpJpeg = Photo(800, 600, 1, false);
            var blurJpeg  = Photo(800, 600, 1, true);
            double ps, pb;
            Bitmap g;
            int gw, gh;
            Info info;
            using (g = Img.Load(Save(root, "sharp.jpg", sharpJpeg), new Size(1600, 1200), false, out info))
                ps = Logic.Sharpness(Img.Gray(g, out gw, out gh), gw, gh);
            using (g = Img.Load(Save(root, "blur.jpg", blurJpeg), new Size(1600, 1200), false, out info))
                pb = Logic.Sharpness(Img.Gray(g, out gw, out gh), gw, gh);
            // Both images use seed 1, so a score over three times higher for the sharp one comes
            // from edges, not content.
            Ok(ps > pb * 3, "ピントの数値 くっきり " + ps + " > ぼけ " + pb);

            // RAW の中の JPEG：小さい物ではなく大きい物をそのままの向きで
            var raw = FakeRaw(Photo(160, 120, 2, false), Photo(1200, 800, 3, false), "2026:10:28 09:15:30", "45");
            string rawSrc = Save(root, "IMG_0001.CR2", raw);
            using (g = Img.Load(rawSrc, new Size(4000, 4000), false, out info))
                Ok(g.Width == 800 && g.Height == 1200 && info.Orient == 6, "RAW の大きい JPEG を向きどおりに " + g.Width + "x" + g.Height + " o=" + info.Orient);
            Ok(info.Taken == new DateTime(2026, 10, 28, 9, 15, 30, 450), "RAW の撮影時刻 " + info.Taken.ToString("O"));
            Ok(Img.Taken(rawSrc) == new DateTime(2026, 10, 28, 9, 15, 30, 450), "撮影時刻だけ読む（RAW）");
            // JPEG の中の Exif：FakeRaw の TIFF を APP1 "Exif" にして SOI の後ろに入れる
            var tiff = FakeRaw(new byte[0], new byte[0], "2026:10:28 09:15:31", "5");
            // The APP1 length covers its 2 length bytes, the 6-byte Exif\0\0 tag and the TIFF.
            // Skip(2) drops the photo's own start marker, so the stream has just one.
            var exifJpeg = new List<byte> { 0xFF, 0xD8, 0xFF, 0xE1, (byte)((tiff.Length + 8) >> 8), (byte)(tiff.Length + 8) };
            exifJpeg.AddRange(Encoding.ASCII.GetBytes("Exif\0\0")); exifJpeg.AddRange(tiff); exifJpeg.AddRange(Photo(320, 240, 4, false).Skip(2));
            using (g = Img.Load(Save(root, "exif.jpg", exifJpeg.ToArray()), new Size(4000, 4000), false, out info))
                Ok(info.Orient == 6 && g.Width == 240 && info.Taken == new DateTime(2026, 10, 28, 9, 15, 31, 500), "JPEG の Exif（向き・撮影時刻）");
            int fs, fl;
            // A lossless header cut off right after its length bytes must give no result.
            Raw.FindJpeg(new byte[] { 1, 2, 3, 0xFF, 0xD8, 0xFF, 0xC3, 0, 11 }, out fs, out fl);
            Ok(fl == 0, "ロスレスや途中で切れた物は使わない");

            // 写す
            string src = Path.Combine(root, "src");
            Directory.CreateDirectory(src);
            for (int i = 1; i <= 4; i++) Save(src, "P" + i + ".JPG", Photo(320, 240, 10 + i, false));
            File.WriteAllBytes(Path.Combine(src, "P1.CR2"), raw);
            var ps2 = Logic.Group(Directory.GetFiles(src));
            // Group returns P1 (with its CR2) to P4 in order: P1 picked with 5 stars, P2 with 4
            // stars, P3 rejected, P4 picked.
            ps2[0].Mark = 1; ps2[0].Stars = 5; ps2[1].Stars = 4; ps2[2].Mark = -1; ps2[3].Mark = 1;
            string dest = Path.Combine(src, "採用");
            Directory.CreateDirectory(dest);
            // The existing P4.JPG forces the copy to be named P4 (2).JPG, and it must survive
            // undo.
            File.WriteAllText(Path.Combine(dest, "P4.JPG"), "先客");

            var plan = new Plan { Dest = dest, PickOnly = true, MinStars = 4, Xmp = true };
            // P1 and P4 are picks and P2 reaches 4 stars, while P3 is rejected, giving 3.
            Ok(Transfer.Targets(ps2, plan).Count == 3, "移す写真＝採用＋星4以上");
            var d1 = Transfer.Run(ps2, plan, null);
            Ok(d1.Shots == 3 && File.Exists(Path.Combine(dest, "P1.CR2")) && File.Exists(Path.Combine(dest, "P1.JPG"))
                && File.Exists(Path.Combine(dest, "P4 (2).JPG")) && File.Exists(Path.Combine(src, "P1.CR2")), "コピー（組・番号・元は残る）");
            Ok(File.Exists(Path.Combine(dest, "P1.xmp")) && File.ReadAllText(Path.Combine(dest, "P1.xmp")).Contains("Rating=\"5\""), "XMP を RAW の隣に");
            Ok(Transfer.Undo(d1) == 0 && !File.Exists(Path.Combine(dest, "P1.CR2")) && File.ReadAllText(Path.Combine(dest, "P4.JPG")) == "先客", "コピーを元に戻す（先客は残る）");

            // Picks only, with no star limit, leaves P1 and P4; the move also points each shot's
            // Show at the destination.
            var d2 = Transfer.Run(ps2, new Plan { Dest = dest, PickOnly = true, Move = true }, null);
            Ok(d2.Shots == 2 && !File.Exists(Path.Combine(src, "P1.CR2")) && File.Exists(Path.Combine(dest, "P1.CR2")) && ps2[0].Show.StartsWith(dest), "移動（組で）");
            Ok(Transfer.Undo(d2) == 0 && File.Exists(Path.Combine(src, "P1.CR2")) && File.Exists(Path.Combine(src, "P4.JPG")), "移動を元に戻す");

            ps2 = Logic.Group(Directory.GetFiles(src));
            ps2[2].Mark = -1;
            // Set-aside goes to _不採用 inside the source folder, not under Dest, and the shot's Show
            // follows the file.
            var d3 = Transfer.Run(ps2, new Plan { Dest = dest, PickOnly = false, RejectsAside = true }, null);
            Ok(d3.Aside == 1 && File.Exists(Path.Combine(src, "_不採用", "P3.JPG")) && !File.Exists(Path.Combine(src, "P3.JPG")) && ps2[2].Show == Path.Combine(src, "_不採用", "P3.JPG"), "不採用は「_不採用」へよける（消さない）");
            Ok(Transfer.Undo(d3) == 0 && File.Exists(Path.Combine(src, "P3.JPG")), "よけたのを元に戻す");

            // 窓の仕事：キーは押したときと同じ道（PreProcessMessage → ProcessCmdKey）で送る
            Cull.TestMode = true;
            string win = Path.Combine(root, "win");
            Directory.CreateDirectory(win);
            for (int i = 1; i <= 5; i++) Save(win, "P" + i + ".JPG", Photo(320, 240, 20 + i, false));
            // P2.CR2 joins P2.JPG, so the second entry holds two files.
            File.WriteAllBytes(Path.Combine(win, "P2.CR2"), raw);
            // The photos have no Exif, so their file times are their capture times: P5, an hour
            // later, stands outside the burst of P1 to P4.
            File.SetLastWriteTime(Path.Combine(win, "P5.JPG"), DateTime.Now.AddHours(1));
            using (var c = new Cull())
            {
                // 0x100 is the Windows key-down message, with the key code in wParam.
                Action<Keys> key = k => { var m = Message.Create(c.Handle, 0x100, (IntPtr)(int)k, IntPtr.Zero); c.PreProcessMessage(ref m); };
                c.Open(win);
                Ok(c.shots.Count == 5 && c.shots[1].Files.Count == 2 && c.pos == 0, "窓で開く（組・まだの1枚目から）");
                // P and X mark a shot and step forward, while 3 only sets stars, so the position
                // stays on P3 at index 2.
                key(Keys.P); key(Keys.X); key(Keys.D3);
                Ok(c.shots[0].Mark == 1 && c.shots[1].Mark == -1 && c.shots[2].Stars == 3 && c.pos == 2, "P・X・星（印で次へ）");
                // Home goes back to the start, and N skips the two marked shots to P3, which has
                // stars but no mark.
                key(Keys.Home); key(Keys.N);
                Ok(c.pos == 2, "N で次のまだ");
                // Burst numbers arrive later, so this pumps messages for up to 300 × 100 ms = 30 s
                // until no shot has burst 0.
                for (int w = 0; w < 300 && c.shots.Any(s => s.Burst == 0); w++) { Application.DoEvents(); System.Threading.Thread.Sleep(100); }
                // Right moves to P4; B picks it and rejects P2 and P3 in its burst, and P5, an
                // hour later, is left alone.
                key(Keys.Right); key(Keys.B);
                Ok(c.shots[3].Mark == 1 && c.shots[2].Mark == -1 && c.shots[1].Mark == -1 && c.shots[4].Mark == 0, "B で連写のこの1枚だけ採用");
                key(Keys.Z | Keys.Control);
                Ok(c.shots[3].Mark == 0 && c.shots[2].Mark == 0 && c.shots[1].Mark == -1, "Ctrl+Z で B をまとめて戻す");

                // 採用を移す：開いたダイアログにはタイマーから答える。移動で実行し、結果の問い
                // （Mono では MessageBox も Form）には reply
                var reply = DialogResult.No;
                // ShowDialog blocks this method, so a WinForms timer, run by the dialog's own
                // message loop, answers it. Choosing 移動 and pressing the accept button goes
                // through Go like a real click.
                var answer = new Timer { Interval = 200 };
                answer.Tick += delegate
                {
                    foreach (var f in Application.OpenForms.Cast<Form>().ToList())
                        if (f is MoveForm) { f.Controls.OfType<RadioButton>().First(r => r.Text == "移動").Checked = true; f.AcceptButton.PerformClick(); }
                        else if (f.Modal) f.DialogResult = reply;
                };
                answer.Start(); c.Show();
                var moveB = (Button)c.Controls.Cast<Control>().SelectMany(p => p.Controls.Cast<Control>()).First(b => b.Text == "採用を移す…");
                // P1 leaves the list, so P4 and P5 move up; the star entries pushed for P4 must not
                // land on P5.
                key(Keys.End); key(Keys.Left); key(Keys.D4); key(Keys.D5);
                moveB.PerformClick(); key(Keys.Z | Keys.Control);
                Ok(c.shots.Count == 4 && c.shots[2].Stars == 5 && c.shots[3].Stars == 0, "移したあとの Ctrl+Z は残りの写真に触れない");
                // A P3.JPG already in 採用 makes the pick move as "P3 (2).JPG"; Cancel must still
                // bring back its mark and stars. They come back through the saved state, so
                // TestMode is off for this case and its state file is deleted after.
                File.WriteAllText(Path.Combine(win, "採用", "P3.JPG"), "先客");
                Cull.TestMode = false; reply = DialogResult.Cancel;
                key(Keys.Home); key(Keys.Right); key(Keys.P);
                moveB.PerformClick();
                // After P1 has left, index 1 is P3, which keeps the 3 stars it got earlier along
                // with the restored pick.
                Ok(c.shots.Count == 4 && c.shots[1].Mark == 1 && c.shots[1].Stars == 3, "移動をキャンセル（番号を付けて移った物の印も戻る）");
                Cull.TestMode = true; answer.Stop();
                // Removes the state file written while TestMode was off, so it does not carry over
                // to later runs.
                File.Delete(Path.Combine(Cull.StateDir, Logic.StateName(win)));
            }

            Directory.Delete(root, true);
            Console.WriteLine(ng == 0 ? "ALL OK" : ng + " NG");
            return ng == 0 ? 0 : 1;
        }

        private static string Save(string dir, string name, byte[] data)
        { string p = Path.Combine(dir, name); File.WriteAllBytes(p, data); return p; }
    }
}
