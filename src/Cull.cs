/*
 * Lets a user step through the photos of one folder, mark each as picked, rejected or undecided,
 * give it 0 to 5 stars, and then pass the marks to a transfer. Open builds the shot list. Rebuild
 * filters it into view and sets pos. Redraw repaints and calls Prefetch, which keeps a small cache
 * of screen-sized bitmaps around the current position. A background thread makes thumbnails, reads
 * capture times and sharpness, then groups bursts. gen is raised whenever the shot list is
 * replaced, so loads still in flight drop their results, and marks are saved after a short delay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace QuaneVio {
    // ネコ写真えらび ― デスクトップ版（Windows）
    class Cull : Form {
        /// <summary>
        /// Width in pixels of one strip cell. PaintStrip and StripClick both divide the strip width
        /// by it, so drawing and hit-testing stay aligned only while both use it.
        /// </summary>
        const int TW = 96;

        /// <summary>
        /// Indices into this list are the keys of cache, thumbs, sharpest, undo entries and
        /// fullFor, so every place that replaces the list also clears those.
        /// </summary>
        public List<Shot> shots = new List<Shot>();
        /// <summary>
        /// Shot indices that pass the current filter, in shot order; pos indexes this list, not
        /// shots, and Cur maps one to the other.
        /// </summary>
        List<int> view = new List<int>();
        public int pos = -1;
        /// <summary>
        /// filter holds one of five keys whose order matches the combo box items, because the combo
        /// handler picks the key by SelectedIndex.
        /// </summary>
        string folder, filter = "all";

        // 表示用の絵は lk の下か、BeginInvoke で UI に戻った後だけ触る
        readonly Dictionary<int, Tuple<Bitmap, Info>> cache = new Dictionary<int, Tuple<Bitmap, Info>>();
        /// <summary>
        /// Thumbnails keyed by shot index, written by the background thread and read by PaintStrip,
        /// both under lk.
        /// </summary>
        readonly Dictionary<int, Bitmap> thumbs = new Dictionary<int, Bitmap>();
        readonly object lk = new object();

        readonly Panel top, strip, pic;
        readonly ComboBox fsel;
        readonly Label count;
        readonly Button moveB = new Button(), openB = new Button(), helpB = new Button();
        bool zoom100, compare, autoNext = true;
        PointF zoomAt = new PointF(0.5f, 0.5f);   // 100% のとき、ドラッグで動かす中心（絵の内側の位置）
        Bitmap fullImg;                           // 100% 用の原寸。選ぶ1枚ごとに作り直す（持ち過ぎるとメモリが膨らむ）
        /// <summary>
        /// Shot index that fullImg was decoded for; -1 forces the next zoomed paint to decode
        /// again.
        /// </summary>
        int fullFor = -1;
        /// <summary>
        /// Shot indices chosen by Logic.Sharpest, replaced as a whole on the UI thread when the
        /// background pass ends.
        /// </summary>
        HashSet<int> sharpest = new HashSet<int>();
        /// <summary>
        /// msgT clears the toast after 3.5 s; saveT delays saving, and every change restarts it, so
        /// a quick run of marks is written once, 800 ms after the last.
        /// </summary>
        string msg = ""; readonly Timer msgT = new Timer { Interval = 3500 }, saveT = new Timer { Interval = 800 };
        readonly Stack<Tuple<int, int, int, int>> undo = new Stack<Tuple<int, int, int, int>>(); // 写真, 前の印, 前の星, batch
        /// <summary>
        /// Raised once per user action, so every undo entry pushed by that action shares the number
        /// and Undo can pop them together.
        /// </summary>
        int batch;
        Done lastDone;

        int gen;                                   // フォルダを開くたびに上げる。背景の読み込みがゴミを作らないように
        Thread bgThread;

        static readonly Color Amber = Color.FromArgb(0xF5, 0x9E, 0x0B), Bg = Color.FromArgb(28, 28, 32);
        static readonly Color Pick = Color.FromArgb(0x2E, 0xAA, 0x5A), Rej = Color.FromArgb(0xDC, 0x46, 0x3C);
        public static bool TestMode;

        public Cull() {
            Text = "ネコ写真えらび"; BackColor = Bg; ForeColor = Color.White; KeyPreview = true; AllowDrop = true;
            StartPosition = FormStartPosition.CenterScreen; Font = new Font("Yu Gothic UI", 10);
            ClientSize = new Size(1100, 760); MinimumSize = new Size(640, 420);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            top = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.FromArgb(40, 38, 36) };
            Btn(openB, "フォルダを開く…", 8, 140, delegate { OpenDialog(); });
            fsel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            fsel.Items.AddRange(new object[] { "全部", "まだ選んでいない", "採用", "不採用", "星あり" }); fsel.SelectedIndex = 0;
            fsel.SetBounds(156, 10, 150, 26);
            // Rebuild gets the current shot index, so the new view lands on the first shot at or
            // after it; clearing ActiveControl hands the keys back to the form so the arrows move
            // between photos instead of changing the combo.
            fsel.SelectedIndexChanged += delegate { filter = new[] { "all", "rest", "pick", "reject", "star" }[fsel.SelectedIndex]; Rebuild(pos >= 0 && pos < view.Count ? view[pos] : 0); ActiveControl = null; };
            count = new Label(); count.SetBounds(316, 13, 420, 22); count.ForeColor = Color.Gainsboro;
            Btn(moveB, "採用を移す…", 0, 130, delegate { MoveDialog(); }); moveB.BackColor = Amber;
            moveB.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Btn(helpB, "？", 0, 36, delegate { Help(); });
            helpB.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            top.Controls.AddRange(new Control[] { openB, fsel, count, moveB, helpB });
            // The two right-anchored buttons are placed again on every resize, 44 and 182 pixels
            // from the right edge.
            top.Resize += delegate { helpB.Left = top.Width - 44; moveB.Left = top.Width - 182; };

            strip = new DBPanel { Dock = DockStyle.Bottom, Height = 92, BackColor = Color.FromArgb(22, 22, 26) };
            strip.Paint += PaintStrip;
            strip.MouseClick += StripClick;
            // Wheel up (positive Delta) steps back one photo, and wheel down steps forward; Go
            // clamps at both ends.
            strip.MouseWheel += delegate (object s, MouseEventArgs e) { Go(pos + (e.Delta > 0 ? -1 : 1)); };

            pic = new DBPanel { Dock = DockStyle.Fill, BackColor = Bg };
            pic.Paint += PaintPic;
            pic.MouseClick += PicClick;
            pic.MouseWheel += delegate (object s, MouseEventArgs e) { Go(pos + (e.Delta > 0 ? -1 : 1)); };
            // zoomAt is kept as a fraction of the panel size, 0 to 1, so dragging to the right
            // edge shows the right edge of the full image whatever its size.
            pic.MouseMove += delegate (object s, MouseEventArgs e) { if (zoom100 && e.Button == MouseButtons.Left) { zoomAt = new PointF(e.X / (float)pic.Width, e.Y / (float)pic.Height); pic.Invalidate(); } };

            // pic is added first so its Fill docking takes only the space left after the top bar
            // and the strip are docked.
            Controls.Add(pic); Controls.Add(strip); Controls.Add(top);
            msgT.Tick += delegate { msgT.Stop(); msg = ""; pic.Invalidate(); };
            saveT.Tick += delegate { saveT.Stop(); SaveState(); };
            DragEnter += delegate (object s, DragEventArgs e) { e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; };
            DragDrop += delegate (object s, DragEventArgs e) {
                var p = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dropped item counts; a dropped file opens the folder it is in.
                if (p != null && p.Length > 0) Open(Directory.Exists(p[0]) ? p[0] : Path.GetDirectoryName(p[0]));
            };
            FormClosing += delegate { SaveState(); };
        }

        /// <summary>
        /// Every button sits at y 8 with height 28 and is kept out of the tab order.
        /// </summary>
        void Btn(Button b, string t, int x, int w, EventHandler h) {
            b.Text = t; b.SetBounds(x, 8, w, 28); b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Color.FromArgb(90, 80, 60); b.ForeColor = Color.White; b.TabStop = false;
            b.Click += h;
        }
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // Any exception from this window call is ignored, so the form still shows.
            try { int v = 1; W.DwmSetWindowAttribute(Handle, 20, ref v, 4); } catch { }
        }

        // ---------- 開く ----------
        void OpenDialog() {
            using (var d = new FolderBrowserDialog {
                Description = "写真のフォルダを選んでください（SD カードの DCIM でも）", ShowNewFolderButton = false })
                if (d.ShowDialog(this) == DialogResult.OK) Open(d.SelectedPath);
        }

        /// <summary>
        /// SaveState runs first because it writes under the current folder name, which changes
        /// below; gen is raised before the caches are emptied so loads already running discard
        /// their bitmaps.
        /// </summary>
        public void Open(string dir) {
            SaveState();
            gen++;
            lock (lk) {
                foreach (var t in cache.Values) t.Item1.Dispose();
                cache.Clear();
                foreach (var b in thumbs.Values) b.Dispose();
                thumbs.Clear();
            }
            var files = Directory.GetFiles(dir).Where(Logic.IsPhoto).ToList();
            // If the folder itself holds no photos, subfolders are searched too; an exception
            // there leaves the list empty, which becomes the no-photos case.
            if (files.Count == 0) try { files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Where(Logic.IsPhoto).ToList(); } catch { }
            folder = dir; shots = Logic.Group(files);
            undo.Clear(); sharpest.Clear(); lastDone = null; zoom100 = false; fullFor = -1;
            // Applies the saved marks for this folder to the new list and returns how many were
            // kept, which the toast reports.
            int kept = Logic.LoadState(shots, ReadState());
            Text = Path.GetFileName(dir.TrimEnd('\\')) + " ― ネコ写真えらび";
            if (shots.Count == 0) { Rebuild(0); Toast("このフォルダには写真がありません"); return; }
            // Starts at the first undecided shot; FindIndex gives -1 when every shot is decided,
            // and Math.Max then opens at the first shot.
            int next = shots.FindIndex(s => s.Mark == 0);
            filter = "all"; fsel.SelectedIndex = 0;
            Rebuild(Math.Max(0, next));
            Toast(shots.Count + "枚" + (shots.Any(s => s.HasRaw && s.HasJpeg) ? "（RAW と JPEG の組は1枚に）" : "") + (kept > 0 ? "。前に選んだ " + kept + "枚の続きから" : ""));
            // Started only after shots, folder and gen are final, because the thread captures a
            // snapshot of all three.
            StartBackground();
        }

        /// <summary>
        /// keepShot is a shot index, not a view position. With view [0, 3, 7], keepShot 5 gives pos
        /// 2 (shot 7); keepShot 9 finds nothing, and the -1 is clamped to 0, so pos returns to the
        /// first entry.
        /// </summary>
        void Rebuild(int keepShot) {
            view = Enumerable.Range(0, shots.Count).Where(i => Logic.Pass(shots[i], filter)).ToList();
            pos = view.Count == 0 ? -1 : Math.Max(0, view.FindIndex(i => i >= keepShot));
            if (pos < 0 && view.Count > 0) pos = view.Count - 1;
            Redraw();
        }
        /// <summary>
        /// -1 whenever pos is outside view, including an empty view.
        /// </summary>
        int Cur { get { return pos < 0 || pos >= view.Count ? -1 : view[pos]; } }

        /// <summary>
        /// Clamps to the view and always leaves 100% zoom, so the next photo opens fitted.
        /// </summary>
        void Go(int p) { if (view.Count == 0) return; pos = Math.Max(0, Math.Min(view.Count - 1, p)); zoom100 = false; Redraw(); }

        void Redraw() { UpdateCount(); pic.Invalidate(); strip.Invalidate(); Prefetch(); }
        /// <summary>
        /// Shows the 1-based position within the filtered view, not within all shots.
        /// </summary>
        void UpdateCount() { count.Text = shots.Count == 0 ? "フォルダを開くか、ここへドラッグ" : (pos + 1) + " / " + view.Count + "　" + Logic.Count(shots); }

        // ---------- 決める ----------
        // mark: -1 不採用 0 保留 1 採用 2 星だけ。星は 1..5 か 0(消す)
        void SetMark(int mark, int stars) {
            // Pressing the same mark again with no stars resets the shot to undecided, so P on a
            // picked shot clears it. The same star count toggles stars off, and giving stars to a
            // rejected shot makes it undecided. mark 2 leaves the mark unchanged.
            int i = Cur; if (i < 0) return;
            var s = shots[i];
            // The state before the change is pushed under a new batch, so one Ctrl+Z undoes
            // exactly this key press.
            undo.Push(Tuple.Create(i, s.Mark, s.Stars, ++batch));
            if (mark != 2) s.Mark = (s.Mark == mark && stars < 0) ? 0 : mark;
            if (stars >= 0) {
                s.Stars = (s.Stars == stars) ? 0 : stars;
                if (s.Stars > 0 && s.Mark == -1) s.Mark = 0;
            }
            saveT.Stop(); saveT.Start();
            // Under a filter, a shot that no longer passes is dropped from view in place, so pos
            // already points at the next shot; if it was the last one, pos steps back, or becomes
            // -1 when the view empties.
            if (filter != "all" && !Logic.Pass(s, filter)) { view.RemoveAt(pos); if (pos >= view.Count) pos = view.Count - 1; Redraw(); return; }
            // Auto-advance only follows a mark key that leaves the shot decided, and never runs
            // past the last entry in view.
            if (autoNext && mark != 2 && s.Mark != 0 && pos < view.Count - 1) pos++;
            Redraw();
        }

        // 連写の中で今の1枚だけ採用にして、残りの同じまとまりを不採用にする
        void OnlyThis() {
            int i = Cur; if (i < 0) return;
            var s = shots[i];
            // Needs a burst number above 0 shared by at least two shots; burst numbers come from
            // the background pass, so before it ends this is refused.
            if (s.Burst <= 0 || shots.Count(x => x.Burst == s.Burst) < 2) { Toast("連写のまとまりではありません（撮影時刻を読み終わるまで少し待ってください）"); return; }
            batch++;
            int n = 0;
            // The current shot becomes picked whatever it was, but the loop below rejects only
            // burst members still undecided, so earlier choices in the burst are kept.
            undo.Push(Tuple.Create(i, s.Mark, s.Stars, batch)); s.Mark = 1;
            for (int k = 0; k < shots.Count; k++) { var t = shots[k]; if (k != i && t.Burst == s.Burst && t.Mark == 0) { undo.Push(Tuple.Create(k, t.Mark, t.Stars, batch)); t.Mark = -1; n++; } }
            saveT.Stop(); saveT.Start();
            int last = shots.FindLastIndex(x => x.Burst == s.Burst);
            // Moves to the shot after the burst's last member; for a burst of shots 4 to 7 that is
            // Rebuild(8), and Math.Min keeps a burst at the end of the list in range.
            Rebuild(Math.Min(shots.Count - 1, last + 1));
            Toast("この1枚を採用、残りの " + n + "枚を不採用にしました（Ctrl+Z で戻す）");
        }

        void Undo() {
            if (undo.Count == 0) { Toast("戻す物がありません"); return; }
            // Pops one entry, then every entry below it with the same batch, restoring each shot's
            // mark and stars as they were before that action.
            var u = undo.Pop(); int bt = u.Item4;
            shots[u.Item1].Mark = u.Item2; shots[u.Item1].Stars = u.Item3;
            while (undo.Count > 0 && undo.Peek().Item4 == bt) { var v = undo.Pop(); shots[v.Item1].Mark = v.Item2; shots[v.Item1].Stars = v.Item3; }
            saveT.Stop(); saveT.Start();
            // If the restored shot is hidden by the current filter, the filter returns to all so
            // the user sees what came back.
            if (!Logic.Pass(shots[u.Item1], filter)) { filter = "all"; fsel.SelectedIndex = 0; }
            Rebuild(u.Item1);
            Toast("1つ前に戻しました");
        }

        /// <summary>
        /// Runs before the focused control handles keys, so single letters and arrows always reach
        /// these cases; only an open-focused combo keeps Up and Down. Keys with Shift or Alt held
        /// do not match any case, as the modifier bits are part of k.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message m, Keys k) {
            if (fsel.Focused && (k == Keys.Up || k == Keys.Down)) return base.ProcessCmdKey(ref m, k);
            switch (k) {
                case Keys.Right: case Keys.Next: Go(pos + 1); return true;
                case Keys.Left: case Keys.Prior: Go(pos - 1); return true;
                case Keys.Home: Go(0); return true;
                case Keys.End: Go(view.Count - 1); return true;
                case Keys.P: case Keys.Up: SetMark(1, -1); return true;
                case Keys.X: case Keys.Down: SetMark(-1, -1); return true;
                // Clears both the mark and the stars in one undoable step and never auto-advances.
                case Keys.D0: case Keys.NumPad0: case Keys.U: {
                    int i = Cur; if (i >= 0) { undo.Push(Tuple.Create(i, shots[i].Mark, shots[i].Stars, ++batch)); shots[i].Mark = 0; shots[i].Stars = 0; saveT.Stop(); saveT.Start(); Redraw(); } return true;
                }
                case Keys.Z: case Keys.Space: zoom100 = !zoom100; if (!zoom100) zoomAt = new PointF(.5f, .5f); pic.Invalidate(); return true;
                case Keys.C: compare = !compare; Toast(compare ? "比べる: 今の写真と次の写真を並べます（C でやめる）" : "比べるをやめました"); pic.Invalidate(); return true;
                case Keys.B: OnlyThis(); return true;
                // Searches all shots, not only the view, so the filter returns to all before
                // moving there.
                case Keys.N: { int n = Logic.NextUndecided(shots, Cur); if (n < 0) Toast("まだ選んでいない写真はもうありません"); else { filter = "all"; fsel.SelectedIndex = 0; Rebuild(n); } return true; }
                case Keys.Z | Keys.Control: Undo(); return true;
                case Keys.O | Keys.Control: OpenDialog(); return true;
                case Keys.F11: Full(); return true;
                // Esc first leaves 100% zoom; only when not zoomed does it leave borderless full
                // screen.
                case Keys.Escape: if (zoom100) { zoom100 = false; pic.Invalidate(); } else if (FormBorderStyle == FormBorderStyle.None) Full(); return true;
                case Keys.F1: Help(); return true;
            }
            // For number keys the star count is the key code minus D0 or NumPad0: D3 gives 3. Any
            // other key gives -1 and falls through to the base handler.
            int star = (k >= Keys.D1 && k <= Keys.D5) ? (int)k - (int)Keys.D0 : (k >= Keys.NumPad1 && k <= Keys.NumPad5) ? (int)k - (int)Keys.NumPad0 : -1;
            if (star > 0) { SetMark(2, star); return true; }
            return base.ProcessCmdKey(ref m, k);
        }

        /// <summary>
        /// Border style and window state from before full screen, restored when it is left.
        /// </summary>
        FormBorderStyle beforeB; FormWindowState beforeS;
        void Full() {
            if (FormBorderStyle != FormBorderStyle.None) {
                beforeB = FormBorderStyle; beforeS = WindowState;
                // Going through Normal makes the Maximized assignment a real change even when the
                // window was already maximized, so it takes effect without the border.
                FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Normal; WindowState = FormWindowState.Maximized;
                top.Visible = false;
            } else { FormBorderStyle = beforeB; WindowState = beforeS; top.Visible = true; }
        }

        // ---------- 読み込み ----------
        Tuple<Bitmap, Info> Get(int i) { lock (lk) { Tuple<Bitmap, Info> c; if (cache.TryGetValue(i, out c)) return c; } return null; }

        /// <summary>
        /// Decodes a shot at screen size for generation g, fills Sharp and Taken when they are
        /// missing, and returns null on any failure, which callers show as unreadable.
        /// </summary>
        Tuple<Bitmap, Info> LoadNow(int i, int g) {
            try {
                var s = shots[i];
                Info info; Bitmap b = Img.Load(s.Show, Screen.FromControl(this).Bounds.Size, false, out info);
                var tp = Tuple.Create(b, info);
                // Sharp below 0 means not measured yet; this grey copy of the decoded bitmap feeds
                // Logic.Sharpness.
                if (s.Sharp < 0) s.Sharp = Logic.Sharpness(Img.Gray(b, out int gw, out int gh), gw, gh);
                if (info.Taken != DateTime.MinValue) s.Taken = info.Taken;
                // Another thread may have stored the same index while this one was decoding. The
                // first entry wins, the duplicate bitmap is disposed, and both callers get the
                // same tuple. A picture decoded for an older gen is dropped, as its index may now
                // mean another shot.
                lock (lk) { if (g != gen) { b.Dispose(); return null; } if (!cache.ContainsKey(i)) cache[i] = tp; else { b.Dispose(); tp = cache[i]; } }
                return tp;
            } catch { return null; }
        }

        // 今見ているのを読む → 次の3枚と前の1枚を裏で読む。それ以外は捨てる
        void Prefetch() {
            // Keeps the current shot, the next three and the previous one in view. The current one
            // is decoded on this thread so the paint that follows has it; the rest load on the
            // thread pool, which stops as soon as gen changes.
            int i = Cur; if (i < 0) return;
            int g = gen;
            var want = new List<int> { i };
            for (int k = 1; k <= 3; k++) { if (pos + k < view.Count) want.Add(view[pos + k]); }
            if (pos > 0) want.Add(view[pos - 1]);
            // Every cached bitmap outside the wanted set is disposed and removed under lk.
            lock (lk) foreach (var k in cache.Keys.Where(x => !want.Contains(x)).ToList()) { cache[k].Item1.Dispose(); cache.Remove(k); }
            if (Get(i) == null) LoadNow(i, g);
            ThreadPool.QueueUserWorkItem(delegate {
                foreach (var k in want.Skip(1)) { if (g != gen) return; if (Get(k) == null) LoadNow(k, g); }
            });
        }

        // 縮小絵・時刻・バースト・いちばんくっきりを裏で作る
        void StartBackground() {
            // Captures gen and the current list, so a later Open or transfer ends this loop and
            // its results are neither stored nor applied.
            int g = gen; var snap = shots;
            bgThread = new Thread(delegate () {
                for (int i = 0; i < snap.Count && g == gen; i++) {
                    try {
                        Info info; var big = Img.Load(snap[i].Show, new Size(640, 640), false, out info);
                        try {
                            if (snap[i].Sharp < 0) snap[i].Sharp = Logic.Sharpness(Img.Gray(big, out int w, out int h), w, h);
                            // Falls back to the file's last write time when no capture time was
                            // read, so every shot has a time before bursts are grouped.
                            snap[i].Taken = info.Taken != DateTime.MinValue ? info.Taken : File.GetLastWriteTime(snap[i].Show);
                            // Scales the 640-pixel decode so its longer side is 120: 640x427 gives
                            // z 0.1875 and a 120x80 thumbnail.
                            double z = 120.0 / Math.Max(big.Width, big.Height);
                            var t = new Bitmap(big, Math.Max(1, (int)(big.Width * z)), Math.Max(1, (int)(big.Height * z)));
                            // Stored only if gen is unchanged; otherwise the thumbnail is disposed
                            // at once.
                            lock (lk) { if (g == gen) thumbs[i] = t; else t.Dispose(); }
                        } finally { big.Dispose(); }
                    } catch { }
                    // Repaints the strip after every eighth shot (i = 7, 15, ...) through
                    // BeginInvoke, since this thread must not touch the control; exceptions are
                    // ignored.
                    if (i % 8 == 7 && g == gen) { try { BeginInvoke((Action)delegate { strip.Invalidate(); }); } catch { } }
                }
                if (g != gen) return;
                // Runs after the loop, so every shot in the snapshot has its time and sharpness
                // before bursts and the sharpest members are worked out.
                Logic.Bursts(snap, 1.5);
                var best = Logic.Sharpest(snap);
                // Applied on the UI thread, and only when gen still matches.
                try { BeginInvoke((Action)delegate { if (g == gen) { sharpest = best; Redraw(); Trim(); } }); } catch { }
            }) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
            bgThread.Start();
        }

        static void Trim() {
            // A full collection that waits for finalizers, before the W call; any exception from
            // that call is ignored.
            GC.Collect(); GC.WaitForPendingFinalizers();
            try { W.SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, (IntPtr)(-1), (IntPtr)(-1)); } catch { }
        }

        // ---------- 描く ----------
        void PaintPic(object sender, PaintEventArgs e) {
            var g = e.Graphics; g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            int i = Cur;
            if (i < 0) { Center(g, shots.Count == 0 ? "写真のフォルダを開くか、ここへドラッグしてください\n\n→ ← で送る　P 採用　X 不採用　1〜5 星　Space 100%" : "この表示に当てはまる写真はありません（上で「全部」に）"); DrawMsg(g); return; }
            // Side by side needs a next entry in view; on the last photo compare falls back to one
            // image.
            if (compare && pos + 1 < view.Count) {
                int half = pic.Width / 2;
                DrawShot(g, i, new Rectangle(0, 0, half - 2, pic.Height), true);
                DrawShot(g, view[pos + 1], new Rectangle(half + 2, 0, pic.Width - half - 2, pic.Height), false);
                // The amber frame marks the left half as the current photo, the one that marks
                // apply to.
                using (var pen = new Pen(Amber, 3)) g.DrawRectangle(pen, 1, 1, half - 5, pic.Height - 3);
            } else DrawShot(g, i, pic.ClientRectangle, true);
            DrawMsg(g);
        }

        void DrawShot(Graphics g, int i, Rectangle box, bool main) {
            // When the shot is not cached, it is decoded here during the paint, with the current
            // gen.
            var tp = Get(i) ?? LoadNow(i, gen); var s = shots[i];
            if (tp == null) { g.DrawString("読めませんでした: " + Path.GetFileName(s.Show), Font, Brushes.Salmon, box.X + 20, box.Y + 20); return; }
            var b = tp.Item1;
            if (zoom100 && main) {
                // The full-size image is decoded once per shot; zooming on another shot disposes
                // the old one first.
                if (fullFor != i) {
                    if (fullImg != null) fullImg.Dispose(); fullImg = null;
                    try { fullImg = Img.Load(s.Show, Size.Empty, true, out _); fullFor = i; } catch { }
                }
                var fb = fullImg ?? b;
                // Places the point zoomAt under the box centre, then clamps so no empty margin
                // shows. Box 1000 wide, image 4000: zoomAt.X 0.5 gives -1500, kept; zoomAt.X 0
                // gives 500, clamped to 0. An image narrower than the box is centred.
                int fx = (int)(box.Width / 2 - zoomAt.X * fb.Width), fy = (int)(box.Height / 2 - zoomAt.Y * fb.Height);
                fx = fb.Width <= box.Width ? (box.Width - fb.Width) / 2 : Math.Max(box.Width - fb.Width, Math.Min(0, fx));
                fy = fb.Height <= box.Height ? (box.Height - fb.Height) / 2 : Math.Max(box.Height - fb.Height, Math.Min(0, fy));
                g.SetClip(box);
                g.DrawImageUnscaled(fb, box.X + fx, box.Y + fy);
                g.ResetClip();
            } else {
                // Fits the image with 8 pixels of margin on each side and never enlarges it;
                // 1920x1280 in a 1100x700 box gives k 0.534 and 1025x683.
                double k = Math.Min(1.0, Math.Min((box.Width - 16.0) / b.Width, (box.Height - 16.0) / b.Height));
                int w = (int)(b.Width * k), h = (int)(b.Height * k);
                g.DrawImage(b, box.X + (box.Width - w) / 2, box.Y + (box.Height - h) / 2, w, h);
            }
            int y = box.Y + 10, x = box.X + 10;
            // Badges run left to right from the top-left corner, and x moves past each one that is
            // drawn.
            if (s.Mark != 0) { using (var br = new SolidBrush(s.Mark == 1 ? Pick : Rej)) { var r = new Rectangle(x, y, 92, 30); g.FillRectangle(br, r); g.DrawString(s.Mark == 1 ? "✔ 採用" : "✖ 不採用", Font, Brushes.White, x + 10, y + 5); } x += 100; }
            if (s.Stars > 0) { DrawBox(g, new string('★', s.Stars) + new string('☆', 5 - s.Stars), new Point(x, y), Amber); x += 120; }
            if (sharpest.Contains(i)) DrawBox(g, "◎ 連写でいちばんくっきり", new Point(x, y), Color.LightGreen);
            string line = Path.GetFileName(s.Show) + (s.HasRaw && s.HasJpeg ? " ＋RAW" : "") + "　" + tp.Item2.Exp +
                (tp.Item2.Taken != DateTime.MinValue ? "　" + tp.Item2.Taken.ToString("M/d HH:mm:ss") : "") +
                (zoom100 && main ? (s.HasRaw && !s.HasJpeg && fullImg != null && fullImg.Width < 2400 ? "　拡大（RAW の中の見本が小さいので本当の100%ではありません）" : "　100%（ドラッグで動かす）") : "");
            // Burst members are counted over all shots, not the view, and the position shown is
            // 1-based.
            var burst = shots.Where(o => o.Burst == s.Burst).ToList();
            if (s.Burst > 0 && burst.Count > 1) line += "　連写 " + (burst.IndexOf(s) + 1) + "/" + burst.Count;
            DrawBox(g, line, new Point(box.X + 10, box.Bottom - 40), Color.White);
        }

        void DrawBox(Graphics g, string t, Point at, Color c) {
            var sz = g.MeasureString(t, Font);
            using (var b = new SolidBrush(Color.FromArgb(190, 16, 16, 20))) g.FillRectangle(b, at.X, at.Y, sz.Width + 16, 30);
            using (var br = new SolidBrush(c)) g.DrawString(t, Font, br, at.X + 8, at.Y + 5);
        }

        void Center(Graphics g, string t) {
            using (var f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (var fo = new Font(Font.FontFamily, 13)) g.DrawString(t, fo, Brushes.Gainsboro, pic.ClientRectangle, f);
        }

        void DrawMsg(Graphics g) {
            if (msg == "") return;
            var sz = g.MeasureString(msg, Font);
            var r = new RectangleF((pic.Width - sz.Width) / 2 - 14, 54, sz.Width + 28, sz.Height + 14);
            using (var b = new SolidBrush(Color.FromArgb(225, 60, 50, 30))) g.FillRectangle(b, r);
            g.DrawString(msg, Font, Brushes.White, r.X + 14, r.Y + 7);
        }

        void PaintStrip(object sender, PaintEventArgs e) {
            var g = e.Graphics;
            if (view.Count == 0) return;
            // Shows as many cells as fit, centred on pos where possible. Width 960 gives 10 cells;
            // pos 12 of 40 gives start 7, pos 2 gives 0, and a view shorter than a page also
            // starts at 0.
            int perPage = Math.Max(1, strip.Width / TW);
            int start = Math.Max(0, Math.Min(view.Count - perPage, pos - perPage / 2));
            for (int n = 0; n < perPage && start + n < view.Count; n++) {
                int idx = view[start + n], x = n * TW;
                var s = shots[idx]; Bitmap t; lock (lk) thumbs.TryGetValue(idx, out t);
                var box = new Rectangle(x + 4, 6, 88, 70);
                // Scaled into the 88x70 box, keeping the aspect, and drawn while lk is held.
                if (t != null) lock (lk) { double r = Math.Min(box.Width / (double)t.Width, box.Height / (double)t.Height); int w = (int)(t.Width * r), h = (int)(t.Height * r); g.DrawImage(t, box.X + (box.Width - w) / 2, box.Y + (box.Height - h) / 2, w, h); }
                else using (var br = new SolidBrush(Color.FromArgb(50, 50, 56))) g.FillRectangle(br, box);
                // Rejected shots are dimmed, and the current cell's amber frame overrides the mark
                // colour.
                if (s.Mark == -1) using (var br = new SolidBrush(Color.FromArgb(150, 0, 0, 0))) g.FillRectangle(br, box);
                Color c = (start + n == pos) ? Amber : s.Mark == 1 ? Pick : s.Mark == -1 ? Rej : Color.Empty;
                if (c != Color.Empty) using (var p = new Pen(c, start + n == pos ? 4 : 3)) g.DrawRectangle(p, box);
                if (s.Stars > 0) g.DrawString(new string('★', s.Stars), Font, Brushes.Gold, box.X, box.Bottom - 2);
                else if (s.Mark != 0) g.DrawString(s.Mark == 1 ? "✔" : "✖", Font, s.Mark == 1 ? Brushes.LightGreen : Brushes.Salmon, box.X, box.Bottom - 2);
            }
        }

        void StripClick(object sender, MouseEventArgs e) {
            int perPage = Math.Max(1, strip.Width / TW);
            // Same start formula as PaintStrip, so a click maps to the cell drawn there; Go clamps
            // a click beyond the last cell.
            int start = Math.Max(0, Math.Min(view.Count - perPage, pos - perPage / 2));
            Go(start + e.X / TW);
        }

        void PicClick(object sender, MouseEventArgs e) {
            if (e.Button != MouseButtons.Left || Cur < 0) return;
            // The first click zooms with the clicked point as the centre; the next click returns
            // to the fitted view.
            if (!zoom100) { zoomAt = new PointF(e.X / (float)pic.Width, e.Y / (float)pic.Height); zoom100 = true; }
            else zoom100 = false;
            pic.Invalidate();
        }

        /// <summary>
        /// Each new message replaces the old one and restarts its 3.5 s timer.
        /// </summary>
        public void Toast(string t) { msg = t; msgT.Stop(); msgT.Start(); pic.Invalidate(); }

        // ---------- 状態ファイル（写真専用の場所） ----------
        internal static string StateDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenmeVio", "photo-cull"); } }

        /// <summary>
        /// Returns an empty string when the file is missing or cannot be read.
        /// </summary>
        string ReadState() { try { var p = Path.Combine(StateDir, Logic.StateName(folder)); return File.Exists(p) ? File.ReadAllText(p) : ""; } catch { return ""; } }

        void SaveState() {
            // Nothing is written before a folder is opened or in test mode; write errors are
            // ignored.
            if (folder == null || TestMode) return;
            try { Directory.CreateDirectory(StateDir); File.WriteAllText(Path.Combine(StateDir, Logic.StateName(folder)), Logic.SaveState(shots)); } catch { }
        }

        // ---------- 取り出し ----------
        void MoveDialog() {
            if (shots.Count == 0) { Toast("先に写真のフォルダを開いてください"); return; }
            Plan pl;
            using (var f = new MoveForm(folder, shots))
                if (f.ShowDialog(this) != DialogResult.OK) return;
                else pl = f.Plan;
            Cursor = Cursors.WaitCursor;
            // Names and marks as they are before the transfer, which points moved shots at their
            // new, maybe numbered, names.
            var before = shots.Select(s => new Shot { Show = s.Show, Mark = s.Mark, Stars = s.Stars }).ToList();
            var d = Transfer.Run(shots, pl, null);
            Cursor = Cursors.Default;
            lastDone = d;
            if (d.Moved.Count > 0) {
                // Shots are dropped if any of their files appear among the moved paths, compared
                // without regard to case.
                var moved = new HashSet<string>(d.Moved.Select(t => t.Item2), StringComparer.OrdinalIgnoreCase);
                shots = shots.Where(s => !s.Files.Any(moved.Contains)).ToList();
                // gen is raised before the caches are cleared because indices now refer to a
                // shorter list, as do undo, fullFor and sharpest. The background pass then rebuilds
                // thumbnails for the remaining shots.
                gen++; undo.Clear(); fullFor = -1; sharpest.Clear();
                lock (lk) { foreach (var t in cache.Values) t.Item1.Dispose(); cache.Clear(); foreach (var b in thumbs.Values) b.Dispose(); thumbs.Clear(); }
                StartBackground();
            }
            SaveState();
            // Starts the view at the first shot that passes the filter.
            Rebuild(0);
            string msgEnd = d.Shots + "枚を" + (pl.Move ? "移しました" : "コピーしました") +
                (d.Aside > 0 ? "・不採用 " + d.Aside + "枚を「_不採用」へ" : "") +
                (d.Fail > 0 ? "（" + d.Fail + "件できませんでした: " + d.Err + "）" : "");
            var yn = MessageBox.Show(this, msgEnd + "\n\n移した先のフォルダを開きますか？\n（「キャンセル」で今の操作を元に戻します）", "ネコ写真えらび",
                MessageBoxButtons.YesNoCancel, d.Fail > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            // The destination is quoted so a path with spaces reaches the file manager as one
            // argument.
            if (yn == DialogResult.Yes) { try { Process.Start("explorer.exe", "\"" + pl.Dest + "\""); } catch { } }
            // Cancel reverses the transfer and reopens the folder, so the shot list and saved
            // marks are read again from disk. The names and marks from before the transfer are put
            // back first, so Open saves them in place of the shortened list.
            if (yn == DialogResult.Cancel) { int nf = Transfer.Undo(d); shots = before; Open(folder); Toast(nf == 0 ? "元に戻しました" : nf + "件は戻せませんでした（ごみ箱を見てください）"); }
        }

        void Help() { MessageBox.Show(this,
@"→ ← ・ホイール … 次・前
P または ↑ … 採用（もう一度で取り消し）
X または ↓ … 不採用
1〜5 … 星　0 または U … 印と星を消す
Space・Z・写真を押す … 100% で確認（ドラッグで動かす）
C … 次の写真と並べて比べる
B … 連写の中でこの1枚だけ採用（残りは不採用）
N … 次の「まだ選んでいない」写真へ
Ctrl+Z … 1つ前に戻す　F11 … 全画面

印を付けると次の写真へ進みます。RAW と JPEG の組は1枚として扱い、一緒に移します。選んだ結果はフォルダごとに覚えていて、次に開くと続きから。",
            "ネコ写真えらび の使い方", MessageBoxButtons.OK, MessageBoxIcon.Information); }

        // ---------- 入口 ----------
        [STAThread]
        static int Main(string[] args) {
            try { W.SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }
            Application.EnableVisualStyles();
            // --selftest returns the self test's result as the exit code, using the given folder
            // or the temp folder.
            if (args.Length >= 1 && args[0] == "--selftest") return SelfTest.Run(args.Length > 1 ? args[1] : Path.GetTempPath());
            // --measure and --sample need exactly a folder and an output argument; the window
            // opens off screen, and TestMode stops state files from being written.
            if (args.Length == 3 && (args[0] == "--measure" || args[0] == "--sample")) {
                TestMode = true;
                var f = new Cull { StartPosition = FormStartPosition.Manual, Location = new Point(-5000, -5000), ShowInTaskbar = false, ClientSize = new Size(1100, 720) };
                var sw = Stopwatch.StartNew();
                f.Shown += delegate {
                    f.Open(args[1]);
                    Console.WriteLine("open_ms=" + sw.ElapsedMilliseconds);
                    // Starting at pos 0, the pick advances to 1, the reject advances to 2, four
                    // stars are set there without moving, and then view position 1 is shown.
                    if (args[0] == "--sample") { f.SetMark(1, -1); f.SetMark(-1, -1); f.SetMark(2, 4); f.Go(1); }
                };
                // Ends the run after 3 seconds, whatever has loaded by then.
                var end = new Timer { Interval = 3000 };
                end.Tick += delegate {
                    end.Stop();
                    if (args[0] == "--sample") {
                        // The toast timer is stopped so the message is still on screen when the
                        // window is drawn to the bitmap.
                        f.Toast("採用 1・不採用 1（P 採用・X 不採用・1〜5 星）"); f.msgT.Stop();
                        var bmp = new Bitmap(f.Width, f.Height); f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height)); bmp.Save(args[2]);
                    } else {
                        // Measures a burst pick at view position 4, its undo, and one step forward
                        // with a synchronous Refresh, then prints the timings and memory use.
                        f.Go(4); f.OnlyThis();
                        Console.WriteLine("only_this=" + Logic.Count(f.shots) + " pos=" + f.pos + " best=" + string.Join(",", f.sharpest));
                        f.Undo(); Console.WriteLine("undo=" + Logic.Count(f.shots));
                        var sw2 = Stopwatch.StartNew();
                        f.Go(f.pos + 1); f.pic.Refresh();
                        Console.WriteLine("next_ms=" + sw2.ElapsedMilliseconds);
                        Trim();
                        Thread.Sleep(300);
                        var pr = Process.GetCurrentProcess(); pr.Refresh();
                        Console.WriteLine("mem_mb=" + (pr.WorkingSet64 / 1048576.0).ToString("0.0") + " private_mb=" + (pr.PrivateMemorySize64 / 1048576.0).ToString("0.0"));
                    }
                    Environment.Exit(0);
                };
                end.Start();
                Application.Run(f); return 0;
            }
            var main = new Cull();
            // A file argument opens its folder, once the window is shown.
            if (args.Length > 0) main.Shown += delegate { main.Open(Directory.Exists(args[0]) ? args[0] : Path.GetDirectoryName(args[0])); };
            Application.Run(main); return 0;
        }
    }

    // 絵と帯の下地。ちらつかないように二重に描き、大きさが変わったら描き直す
    class DBPanel : Panel {
        public DBPanel() { DoubleBuffered = true; ResizeRedraw = true; }
    }
}
