/*
 * Plan carries the dialog's transfer choices; Done records a run's counts and the old-to-new path
 * pairs of moved and copied files.
 */
using System;
using System.Collections.Generic;

namespace QuaneVio
{
    public class Plan
    {
        public bool PickOnly = true, Move, RejectsAside, Xmp;
        public int MinStars;
        public string Dest;
    }

    public class Done
    {
        public int Aside, Shots, Fail;
        public List<Tuple<string, string>> Moved = new List<Tuple<string, string>>();   //元の場所 → 新しい場所
        public List<Tuple<string, string>> Copied = new List<Tuple<string, string>>();
        public string Err = "";
    }
}
