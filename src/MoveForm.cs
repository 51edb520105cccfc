/*
 * Dialog that builds a Plan: which shots to transfer (picks, optionally plus a minimum star
 * count), where to, copy or move, whether rejects are set aside and whether .xmp files are
 * written. Each change to the selection controls rebuilds the plan through Read and recounts
 * targets with Transfer.Targets to refresh the summary label. Go checks the plan and only then
 * stores it in Plan and in the static last, then closes with OK. The caller reads Plan after the
 * dialog returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace QuaneVio
{
    // 「採用を移す」ダイアログ。星の下限と移す先を決める。
    internal class MoveForm : Form
    {
        private readonly IList<Shot> shots;
        /// <summary>
        /// Shared by every instance for the life of the process, so the next dialog reopens with
        /// the last accepted choices. Dest is not restored from it, so the destination box always
        /// starts at the folder's 採用 subfolder.
        /// </summary>
        private static Plan last;

        /// <summary>
        /// Stays a default Plan unless Go accepts, so a cancelled dialog leaves it as it was.
        /// </summary>
        public Plan Plan = new Plan();
        private readonly CheckBox pick = new CheckBox(), aside = new CheckBox(), xmp = new CheckBox(), useStars = new CheckBox();
        private readonly NumericUpDown stars = new NumericUpDown();
        private readonly TextBox dest = new TextBox();
        private readonly RadioButton copy = new RadioButton(), move = new RadioButton();
        private readonly Label sum = new Label();

        public MoveForm(string folder, IList<Shot> shots)
        {
            this.shots = shots;
            Text = "採用を移す";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Yu Gothic UI", 10);
            ClientSize = new Size(520, 330);
            ShowInTaskbar = false;

            int top = 14;
            Add(new Label { Text = "どれを", AutoSize = true, Left = 16, Top = top + 2, ForeColor = Color.DimGray });
            pick.Text = "採用（✔）"; pick.Checked = true; pick.SetBounds(90, top, 120, 24);
            useStars.Text = "星"; useStars.SetBounds(220, top, 48, 24);
            // The value only counts while useStars is checked; otherwise Read sends MinStars 0.
            stars.SetBounds(270, top, 44, 24); stars.Minimum = 1; stars.Maximum = 5; stars.Value = 3;
            Add(pick); Add(useStars); Add(stars);
            Add(new Label { Text = "つ以上も", AutoSize = true, Left = 318, Top = top + 2 });

            top += 40;
            Add(new Label { Text = "どこへ", AutoSize = true, Left = 16, Top = top + 2, ForeColor = Color.DimGray });
            dest.SetBounds(90, top, 330, 26);
            dest.Text = Path.Combine(folder, "採用");
            Add(dest);
            var pickDest = new Button { Text = "選ぶ…", Left = 428, Top = top - 1, Width = 76, Height = 28 };
            pickDest.Click += (s, e) =>
            {
                using (var d = new FolderBrowserDialog { SelectedPath = Directory.Exists(dest.Text) ? dest.Text : folder })
                    if (d.ShowDialog(this) == DialogResult.OK) dest.Text = d.SelectedPath;
            };
            Add(pickDest);

            top += 40;
            Add(new Label { Text = "どうする", AutoSize = true, Left = 16, Top = top + 2, ForeColor = Color.DimGray });
            copy.Text = "コピー（元も残す）"; copy.Checked = true; copy.SetBounds(90, top, 170, 24);
            move.Text = "移動"; move.SetBounds(270, top, 80, 24);
            Add(copy); Add(move);

            top += 36;
            aside.Text = "不採用（✖）は「_不採用」フォルダへよける（消しません）"; aside.SetBounds(90, top, 400, 24);
            Add(aside);
            top += 30;
            xmp.Text = "星と印を .xmp でも残す（Lightroom・Bridge などで読めます）"; xmp.SetBounds(90, top, 420, 24);
            Add(xmp);

            top += 40;
            sum.SetBounds(16, top, 490, 44);
            sum.ForeColor = Color.FromArgb(120, 70, 0);
            Add(sum);

            // DialogResult.None keeps a click from closing the form by itself, so Go can refuse
            // and leave the dialog open.
            var run = new Button { Text = "実行", Left = 300, Top = 284, Width = 100, Height = 32, DialogResult = DialogResult.None, BackColor = Color.FromArgb(245, 158, 11), FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
            var cancel = new Button { Text = "やめる", Left = 408, Top = 284, Width = 96, Height = 32, DialogResult = DialogResult.Cancel };
            run.Click += (s, e) => Go();
            Add(run); Add(cancel);
            AcceptButton = run; CancelButton = cancel;

            if (last != null)
            {
                pick.Checked = last.PickOnly;
                useStars.Checked = last.MinStars > 0;
                // MinStars 0 means the star filter was off; skipping it avoids assigning 0, which
                // is below Minimum and would be rejected.
                if (last.MinStars > 0) stars.Value = last.MinStars;
                move.Checked = last.Move; copy.Checked = !last.Move;
                aside.Checked = last.RejectsAside; xmp.Checked = last.Xmp;
            }
            // Only controls that change the count or the wording are wired; dest and xmp are left
            // out, so editing them does not refresh the label.
            foreach (Control c in new Control[] { pick, useStars, stars, copy, move, aside })
            {
                if (c is CheckBox cb) cb.CheckedChanged += (s, e) => Sum();
                else if (c is RadioButton rb) rb.CheckedChanged += (s, e) => Sum();
                else ((NumericUpDown)c).ValueChanged += (s, e) => Sum();
            }
            // First run, so the label matches the defaults or restored choices before any change.
            Sum();
        }

        private void Add(Control c) { Controls.Add(c); }

        private Plan Read()
        {
            // Has no side effects, because it runs on every refresh and again in Go; Dest is
            // trimmed so surrounding spaces do not fail the check.
            return new Plan
            {
                PickOnly = pick.Checked, MinStars = useStars.Checked ? (int)stars.Value : 0,
                Dest = dest.Text.Trim(), Move = move.Checked, RejectsAside = aside.Checked, Xmp = xmp.Checked,
            };
        }

        private void Sum()
        {
            var p = Read();
            var t = Transfer.Targets(shots, p);
            int files = t.Sum(s => s.Files.Count);
            int rej = shots.Count(s => s.Mark == -1);
            // Rejects (Mark -1) are counted over all shots, whatever the filters. Example: 3
            // targets holding 5 files, copy, aside on, 2 rejects gives 3枚（5ファイル）をコピーします。不採用
            // 2枚は「_不採用」へ.
            sum.Text = t.Count + "枚（" + files + "ファイル）を" + (p.Move ? "移動" : "コピー") + "します"
                + (p.RejectsAside && rej > 0 ? "。不採用 " + rej + "枚は「_不採用」へ" : "")
                + (t.Count == 0 ? "\n先に P（採用）か 1〜5（星）で選んでください" : "");
        }

        private void Go()
        {
            var p = Read();
            // Whether the folder exists is not checked here.
            if (p.Dest == "" || p.Dest.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                MessageBox.Show(this, "移す先のフォルダを選んでください");
                return;
            }
            // An empty target list is still accepted when the plan's only work is setting aside at
            // least one rejected shot.
            if (Transfer.Targets(shots, p).Count == 0)
            {
                // 不採用をよけるだけならそれでいい
                if (!p.RejectsAside || !shots.Any(s => s.Mark == -1))
                {
                    MessageBox.Show(this, "移す写真がありません。P（採用）か 1〜5（星）で選んでください");
                    return;
                }
            }
            Plan = p; last = p;
            DialogResult = DialogResult.OK; Close();
        }
    }
}
