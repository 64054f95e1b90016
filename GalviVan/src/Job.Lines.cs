/*
 * Groups the job's glyphs into text lines and gives each line a bounding box, a text string, a
 * majority font, a ranked list of font candidates and a flag for poor font matches. Coordinates
 * grow upward, so Top is the larger value and Bottom the smaller. BuildLines rebuilds Lines from
 * Glyphs. ApplyLineFont sets one line's font on that line and on its non-blank glyphs. Rematch
 * runs MatchFonts and then BuildLines, so the lines are rebuilt from the newly matched glyphs.
 */
using System;
using System.Collections.Generic;

namespace GalviVan {
    public partial class Job {
        public void BuildLines() {
            // Lines is replaced, not appended to, so an empty Glyphs list leaves an empty Lines
            // list.
            Lines = new List<TextLine>();
            if (Glyphs.Count == 0) return;
            List<Glyph> sorted = new List<Glyph>(Glyphs);
            // Orders glyphs from top to bottom by Top and breaks ties left to right by L; only the
            // horizontal branch uses this order.
            sorted.Sort(new Comparison<Glyph>(delegate (Glyph a, Glyph b) {
                int cmp = b.Top.CompareTo(a.Top);
                if (cmp != 0) return cmp;
                return a.L.CompareTo(b.L);
            }));

            List<TextLine> linesTmp = new List<TextLine>();
            // When Dir is 1, text runs in vertical columns, grouped by horizontal extent and not
            // by vertical overlap.
            if (Dir == 1) {
                List<Glyph> glyphsByX = new List<Glyph>(Glyphs);
                glyphsByX.Sort(new Comparison<Glyph>(delegate (Glyph a, Glyph b) { return a.L.CompareTo(b.L); }));
                TextLine current = null;
                double curL = 0, curR = 0;
                foreach (Glyph glyph in glyphsByX) {
                    // curL and curR keep the values of the glyph that started the column. For
                    // example, a column started at L=10, R=20 takes a glyph at L=11.5, R=21, but a
                    // glyph at L=13 starts a new column.
                    if (current == null || Math.Abs(glyph.L - curL) > 2 || Math.Abs(glyph.R - curR) > 2) {
                        current = new TextLine();
                        current.L = glyph.L;
                        current.R = glyph.R;
                        linesTmp.Add(current);
                        curL = glyph.L; curR = glyph.R;
                    }
                    current.Glyphs.Add(glyph);
                }
            } else {
                TextLine current = null;
                double curTop = 0, curBottom = 0, curHeight = 1;
                foreach (Glyph glyph in sorted) {
                    // Height is clamped to at least 1 so a flat glyph still gets a positive
                    // overlap threshold.
                    double glyphH = Math.Max(1, glyph.Height);
                    bool sameLine = false;
                    if (current != null) {
                        // over is the vertical overlap between the line's band and the glyph. For
                        // example, band 20..10 and glyph 18..8 give over=8, which is more than
                        // 0.45*10=4.5, so the glyph joins. A glyph at 13..3 gives over=3 and
                        // starts a new line.
                        double over = Math.Min(curTop, glyph.Top) - Math.Max(curBottom, glyph.Bottom);
                        sameLine = over > Math.Min(curHeight, glyphH) * 0.45;
                    }
                    if (!sameLine) {
                        current = new TextLine();
                        current.L = glyph.L;
                        current.R = glyph.R;
                        current.Top = glyph.Top;
                        current.Bottom = glyph.Bottom;
                        curTop = glyph.Top;
                        curBottom = glyph.Bottom;
                        curHeight = glyphH;
                        linesTmp.Add(current);
                    }
                    current.Glyphs.Add(glyph);
                    current.L = Math.Min(current.L, glyph.L);
                    current.R = Math.Max(current.R, glyph.R);
                    current.Top = Math.Max(current.Top, glyph.Top);
                    current.Bottom = Math.Min(current.Bottom, glyph.Bottom);
                    // The band widens with each glyph that joins, so later glyphs are tested
                    // against the union of the line so far.
                    curTop = Math.Max(curTop, glyph.Top);
                    curBottom = Math.Min(curBottom, glyph.Bottom);
                    curHeight = Math.Max(1, curTop - curBottom);
                }
            }

            foreach (TextLine line in linesTmp) {
                // Sets reading order inside a line: top to bottom in columns, left to right
                // otherwise.
                if (Dir == 1)
                    line.Glyphs.Sort(new Comparison<Glyph>(delegate (Glyph a, Glyph b) { return b.Top.CompareTo(a.Top); }));
                else
                    line.Glyphs.Sort(new Comparison<Glyph>(delegate (Glyph a, Glyph b) { return a.L.CompareTo(b.L); }));
                // Bounds are recomputed from the sorted glyphs because the column branch set only
                // L and R when it created the line.
                if (line.Glyphs.Count > 0) {
                    line.L = line.Glyphs[0].L; line.R = line.Glyphs[0].R;
                    line.Top = line.Glyphs[0].Top; line.Bottom = line.Glyphs[0].Bottom;
                }
                string txt = "";
                foreach (Glyph glyph in line.Glyphs) {
                    line.L = Math.Min(line.L, glyph.L);
                    line.R = Math.Max(line.R, glyph.R);
                    line.Top = Math.Max(line.Top, glyph.Top);
                    line.Bottom = Math.Min(line.Bottom, glyph.Bottom);
                    // Each glyph adds exactly one character, with "?" for a null or empty Char, so
                    // Text has as many characters as the line has glyphs.
                    txt += glyph.Char != null && glyph.Char.Length > 0 ? glyph.Char.Substring(0, 1) : "?";
                }
                line.Text = txt;

                // Line font: majority of the line's glyphs are in family F (ties -> higher avg score).
                Dictionary<string, int> counts = new Dictionary<string, int>();
                Dictionary<string, float> scoreSum = new Dictionary<string, float>();
                Dictionary<string, bool> bold = new Dictionary<string, bool>();
                Dictionary<string, bool> italic = new Dictionary<string, bool>();
                foreach (Glyph glyph in line.Glyphs) {
                    // Blank glyphs do not vote for the line font.
                    if (string.IsNullOrEmpty(glyph.Char) || glyph.Char.Trim().Length == 0) continue;
                    if (string.IsNullOrEmpty(glyph.FontName)) continue;
                    counts[glyph.FontName] = (counts.ContainsKey(glyph.FontName) ? counts[glyph.FontName] : 0) + 1;
                    scoreSum[glyph.FontName] = (scoreSum.ContainsKey(glyph.FontName) ? scoreSum[glyph.FontName] : 0) + glyph.Score;
                    // A family's bold and italic flags come from the last glyph in that family,
                    // not from a vote.
                    bold[glyph.FontName] = glyph.Bold;
                    italic[glyph.FontName] = glyph.Italic;
                }
                string bestFamily = null; int bestCount = -1; float bestAvg = -1;
                foreach (KeyValuePair<string, int> kv in counts) {
                    float avg = scoreSum[kv.Key] / kv.Value;
                    // More glyphs wins, and a higher average score breaks a tie. For example,
                    // FontA with 3 glyphs averaging 0.7 loses to FontB with 3 glyphs averaging
                    // 0.8. On an exact tie, the entry seen first is kept.
                    if (kv.Value > bestCount || (kv.Value == bestCount && avg > bestAvg)) { bestFamily = kv.Key; bestCount = kv.Value; bestAvg = avg; }
                }
                // If no glyph qualified, the line keeps its existing font fields.
                if (bestFamily != null) {
                    line.FontName = bestFamily;
                    line.Bold = bold.ContainsKey(bestFamily) && bold[bestFamily];
                    line.Italic = italic.ContainsKey(bestFamily) && italic[bestFamily];
                    line.Score = bestAvg;
                }

                // Each key is averaged only over the glyphs that report it, not over every glyph
                // in the line.
                Dictionary<string, float> famSum = new Dictionary<string, float>();
                Dictionary<string, int> famCount = new Dictionary<string, int>();
                foreach (Glyph gg in line.Glyphs) {
                    if (gg.FamilyScores == null) continue;
                    foreach (KeyValuePair<string, float> kv in gg.FamilyScores) {
                        if (!famSum.ContainsKey(kv.Key)) { famSum[kv.Key] = 0; famCount[kv.Key] = 0; }
                        famSum[kv.Key] += kv.Value;
                        famCount[kv.Key]++;
                    }
                }
                List<LineFontCandidate> cands = new List<LineFontCandidate>();
                foreach (KeyValuePair<string, float> kv in famSum) {
                    LineFontCandidate c = new LineFontCandidate();
                    c.Key = kv.Key;
                    c.Score = kv.Value / famCount[kv.Key];
                    string[] abbr = kv.Key.Split('|');
                    c.Family = abbr.Length > 0 ? abbr[0] : kv.Key;
                    if (abbr.Length > 1) { c.Bold = abbr[1].IndexOf('B') >= 0 || abbr[1].IndexOf('b') >= 0; c.Italic = abbr[1].IndexOf('I') >= 0 || abbr[1].IndexOf('i') >= 0; }
                    cands.Add(c);
                }
                cands.Sort(new Comparison<LineFontCandidate>(delegate (LineFontCandidate a, LineFontCandidate b) { return b.Score.CompareTo(a.Score); }));
                // Only the six best-scoring candidates are kept.
                if (cands.Count > 6) cands.RemoveRange(6, cands.Count - 6);
                line.Candidates = cands;

                bool missing = false;
                foreach (Glyph g in line.Glyphs) {
                    if (string.IsNullOrEmpty(g.Char) || g.Char.Trim().Length == 0) continue;
                    // One non-blank glyph scoring between 0 and 0.6 marks the whole line; a score
                    // of 0 does not trigger the flag.
                    if (g.Score > 0 && g.Score < 0.6f) { missing = true; break; }
                }
                line.FontMissing = missing;
                Lines.Add(line);
            }
        }

        public void ApplyLineFont(int lineIndex, string family, bool bold, bool italic) {
            // A null Lines list or an out-of-range index is ignored without error.
            if (Lines == null || lineIndex < 0 || lineIndex >= Lines.Count) return;
            TextLine row = Lines[lineIndex];
            row.FontName = family;
            row.Bold = bold;
            row.Italic = italic;
            foreach (Glyph g in row.Glyphs) {
                // Blank glyphs keep their own font settings.
                if (string.IsNullOrEmpty(g.Char) || g.Char.Trim().Length == 0) continue;
                g.FontName = family;
                g.Bold = bold;
                g.Italic = italic;
            }
            // Text is rebuilt with the same one-character-per-glyph rule as BuildLines;
            // Candidates, Score and FontMissing are left unchanged.
            string t = "";
            foreach (Glyph g in row.Glyphs)
                t += g.Char != null && g.Char.Length > 0 ? g.Char.Substring(0, 1) : "?";
            row.Text = t;
        }

        public void Rematch() {
            // With no glyphs, neither MatchFonts nor BuildLines runs, so the existing Lines list
            // stays as it is.
            if (Glyphs.Count == 0) return;
            // MatchFonts must run first because BuildLines reads each glyph's FontName, Score and
            // FamilyScores.
            MatchFonts();
            BuildLines();
        }
    }
}
