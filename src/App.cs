/*
 * Copies or moves selected shots into a destination folder, gives all of a shot's files one shared
 * free number, and can add an XMP sidecar holding the rating and mark. It can also move rejected
 * shots (Mark -1) into a subfolder beside their source. Every file operation is recorded in a Done
 * result, which Undo uses to reverse moves and recycle copied or written files. Moves update the
 * Shot objects in place so they point at the new paths.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace QuaneVio {
public static class Transfer {
    public const string REJECT = "_不採用";

    /// <summary>
    /// A shot qualifies when it is not rejected and either PickOnly is set and Mark is 1, or
    /// MinStars is positive and Stars reaches it; with both options off nothing is selected.
    /// </summary>
    public static List<Shot> Targets(IList<Shot> shots, Plan p) {
        return shots.Where(s => s.Mark != -1 && ((p.PickOnly && s.Mark == 1) || (p.MinStars > 0 && s.Stars >= p.MinStars))).ToList();
    }
    public static Done Run(IList<Shot> shots, Plan p, Action<int, int> progress) {
        var done = new Done();
        var batch = Targets(shots, p);
        Directory.CreateDirectory(p.Dest);
        int n = 0;
        // The progress callback receives the count processed so far and the batch size after every
        // shot, failed ones included.
        foreach (var t in batch) {
            try {
                // One number per shot keeps a raw file and its companions under the same numbered
                // name; a negative result counts as a failure and skips the shot.
                var num = Logic.FreeNumber(p.Dest, t.Files, File.Exists);
                if (num < 0) { done.Fail++; continue; }
                var placed = new List<string>();
                foreach (var s in t.Files) {
                    var nd = Path.Combine(p.Dest, Logic.NumberedName(s, num));
                    if (p.Move) { File.Move(s, nd); done.Moved.Add(Tuple.Create(s, nd)); }
                    else { File.Copy(s, nd); done.Copied.Add(Tuple.Create(s, nd)); }
                    placed.Add(nd);
                }
                if (p.Xmp) {
                    // The sidecar is named after the first raw file, else the first placed file;
                    // an existing sidecar is kept, and a new one is recorded with an empty source
                    // so Undo only deletes it.
                    var anchor = placed.FirstOrDefault(Logic.IsRaw) ?? placed[0];
                    var xp = Path.ChangeExtension(anchor, ".xmp");
                    if (!File.Exists(xp)) { File.WriteAllText(xp, Logic.Xmp(t.Stars, t.Mark)); done.Copied.Add(Tuple.Create("", xp)); }
                }
                // After a move, Show prefers a non-raw file among the new paths.
                if (p.Move) { t.Files = placed; t.Show = placed.FirstOrDefault(f => !Logic.IsRaw(f)) ?? placed[0]; }
                done.Shots++;
            } catch (Exception ex) { done.Fail++; done.Err = ex.Message; }
            finally { n++; if (progress != null) progress(n, batch.Count); }
        }
        if (p.RejectsAside) {
            foreach (var t in shots.Where(s => s.Mark == -1)) {
                try {
                    var rej = Path.Combine(Path.GetDirectoryName(t.Files[0]), REJECT);
                    Directory.CreateDirectory(rej);
                    var num = Logic.FreeNumber(rej, t.Files, File.Exists);
                    if (num < 0) { done.Fail++; continue; }
                    // The loop iterates over a snapshot because it rewrites entries of t.Files.
                    foreach (var s in t.Files.ToList()) {
                        var nd = Path.Combine(rej, Logic.NumberedName(s, num));
                        File.Move(s, nd); done.Moved.Add(Tuple.Create(s, nd));
                        t.Files[t.Files.IndexOf(s)] = nd; if (t.Show == s) t.Show = nd;
                    }
                    done.Aside++;
                } catch (Exception ex) { done.Fail++; done.Err = ex.Message; }
            }
        }
        return done;
    }
    public static int Undo(Done d) {
        int bad = 0;
        // Moves are reversed newest first; an entry whose original path is occupied is counted as
        // bad and left in place.
        foreach (var r in d.Moved.AsEnumerable().Reverse()) {
            try { if (!File.Exists(r.Item1)) File.Move(r.Item2, r.Item1); else bad++; }
            catch { bad++; }
        }
        // Copies and sidecars go to the recycle bin; the return value counts entries that could
        // not be restored or removed.
        foreach (var c in d.Copied) {
            try { if (File.Exists(c.Item2)) Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(c.Item2, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin); }
            catch { bad++; }
        }
        return bad;
    }
}

/// <summary>
/// Native imports for the process working set, DPI awareness and window attributes.
/// </summary>
static class W {
    [DllImport("kernel32.dll")]
    public static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr a, IntPtr b);
    [DllImport("user32.dll")]
    public static extern bool SetProcessDpiAwarenessContext(IntPtr v);
    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(IntPtr h, int a, ref int v, int s);
}
}
