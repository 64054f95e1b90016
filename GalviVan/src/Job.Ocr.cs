/*
 * Turns a selection of vector outline contours into recognized text, with one glyph per character.
 * The reflow path works in these steps. Cells groups contours by source object, falling back to
 * SplitByAxis. OrderCells puts the cells in reading order. BuildReflow draws them as one line and
 * OcrClient reads it. RecognizeReflow then pairs the cleaned text with cells by index. The
 * in-place path is BuildStrip followed by GroupByWords. BuildStrip must run first because it
 * writes the bitmap-space bounds (Sx, SEx, Sy, SEy) that GroupByWords reads to let each contour
 * claim its nearest OCR word. Rotated text is straightened by Up using a passed-in angle, and
 * results land in the Job's Glyphs, Text, Dir, Strip and Message members.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Text;

namespace GalviVan
{
    // 一次 OCR 任务：截图 -> 矢量轮廓 -> OCR 文字 -> 逐字字形(按字拆分)
    public partial class Job
    {
        // 按测量宽度把文本里每个字的起点摊到 [left, right] 区间
        double[] CharPositions(string txt, string family, float size, double left, double right)
        {
            // Empty text returns an empty array. A non-positive span returns all zeros.
            double[] pos = new double[txt.Length];
            double span = right - left;
            if (span <= 0 || txt.Length == 0) return pos;
            try
            {
                var bmp = new Bitmap(1, 1);
                var g = Graphics.FromImage(bmp);
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                FontStyle style = FontStyle.Regular;
                Font f = null;
                try { f = new Font(family, size, style, GraphicsUnit.Point); }
                catch { f = new Font("微软雅黑", size, style, GraphicsUnit.Point); }
                // The typographic format leaves out the extra padding GDI+ adds to default
                // measurements; trailing spaces are measured, so a prefix ending in a space keeps
                // its width.
                StringFormat sf = (StringFormat)StringFormat.GenericTypographic.Clone();
                sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                // Measured width becomes a scale into the span. For "ab" with full width 20 and
                // span 100, scale is 5, so a prefix "a" measuring 9 places the second character at
                // left + 45.
                float full = g.MeasureString(txt, f, 10000, sf).Width;
                // Widths of 1 or less are used unscaled, which avoids dividing by a near-zero
                // width.
                double scale = full > 1 ? span / full : 1;
                for (int i = 0; i < txt.Length; i++)
                {
                    // Each whole prefix is measured, rather than single characters summed, so
                    // spacing between neighbouring characters is included in every start position.
                    string pre = txt.Substring(0, i);
                    float w = i == 0 ? 0 : g.MeasureString(pre, f, 10000, sf).Width;
                    pos[i] = left + w * scale;
                }
                f.Dispose(); g.Dispose(); bmp.Dispose();
            }
            catch { }
            // On success pos[0] is already left. This line matters when measuring threw before the
            // loop filled anything: the first character then still starts at left and the rest
            // stay 0.
            if (pos[0] == 0 && left != 0) pos[0] = left;
            return pos;
        }

        /// <summary>
        /// Applies the same font settings line by line through ApplyLineFont. Does nothing when
        /// Lines is null.
        /// </summary>
        public void ApplyAllFont(string family, bool bold, bool italic)
        {
            if (Lines == null) return;
            for (int i = 0; i < Lines.Count; i++) ApplyLineFont(i, family, bold, italic);
        }

        // 横排：OCR 拿不到字距时，按真实矢量字符间隙补逻辑空格。
        void InsertSpaceGlyphs()
        {
            // Only horizontal layouts (Dir 0) with at least two glyphs get spaces.
            if (Dir != 0 || Glyphs.Count < 2) return;
            // Two independent triggers: keeping real gaps (KeepSpaces or SpacingMode 1), and a
            // forced space at half-width/full-width boundaries.
            bool keepGapSpaces = KeepSpaces || SpacingMode == 1;
            if (!keepGapSpaces && !CjkLatinSpace) return;

            var res = new List<Glyph>();
            for (int i = 0; i < Glyphs.Count; i++)
            {
                Glyph a = Glyphs[i];
                res.Add(a);
                if (i + 1 >= Glyphs.Count) break;
                Glyph b = Glyphs[i + 1];
                double gap = b.L - a.R;
                // Gap is measured against the average width of the pair, floored at 1. With widths
                // 10 and 12, asz is 11. A gap of 15 exceeds 6.05 and gives round(1.36) = 1 space,
                // and a gap of 25 gives 2.
                double asz = Math.Max(1, (a.Width + b.Width) / 2.0);
                int n = 0;

                if (keepGapSpaces && gap > asz * 0.55)
                    n = (int)Math.Round(gap / asz);

                // 半角/全角边界，如 “OCR:识别”。
                bool boundary = false;
                if (CjkLatinSpace && a.Char.Length == 1 && b.Char.Length == 1)
                    boundary = IsCjkChar(a.Char[0]) != IsCjkChar(b.Char[0]);
                // The boundary space is added only when the glyphs sit tight (gap under 0.35 ×
                // asz) and no gap space was counted. Gaps between 0.35 and 0.55 × asz get no space
                // from either rule.
                if (boundary && n == 0 && gap < asz * 0.35) n = 1;

                if (n <= 0) continue;
                // At most six spaces go into any single gap.
                if (n > 6) n = 6;
                for (int k = 0; k < n; k++)
                {
                    // Spaces are spread evenly inside the gap. With n = 2, t is 1/3 and 2/3. Each
                    // space is half an asz wide and copies position, colour, font and Index from
                    // the glyph on its left.
                    double t = (k + 1.0) / (n + 1.0);
                    double sx = a.R + gap * t;
                    Glyph s = new Glyph();
                    s.Char = " ";
                    s.L = sx - asz * 0.25;
                    s.R = sx + asz * 0.25;
                    s.Bottom = a.Bottom; s.Top = a.Top; s.Rot = a.Rot;
                    s.Rgb = a.Rgb; s.Src = a.Src;
                    s.FontName = a.FontName; s.Bold = a.Bold; s.Italic = a.Italic;
                    s.Score = 1f; s.Index = a.Index;
                    res.Add(s);
                }
            }
            // Glyphs is replaced by the new list, so index positions after the first inserted
            // space shift.
            Glyphs = res;
        }

        /// <summary>
        /// Folds an angle into [-180, 180]. 350 becomes -10, and -350 (C# % keeps the sign) becomes
        /// 10.
        /// </summary>
        static double NormRot(double r)
        {
            r %= 360; if (r > 180) r -= 360; if (r < -180) r += 360; return r;
        }
        /// <summary>
        /// Median of the normalized rotations. For an even count it takes the upper middle value,
        /// and an empty list gives 0.
        /// </summary>
        static double DominantRot(List<RawContour> raw)
        {
            var rs = new List<double>();
            foreach (RawContour r in raw) rs.Add(NormRot(r.Rot));
            if (rs.Count == 0) return 0;
            rs.Sort(); return rs[rs.Count / 2];
        }
        /// <summary>
        /// Rotates a point by -rot degrees about the origin so text drawn at rot becomes
        /// axis-aligned. Angles under 0.01 degrees are returned untouched.
        /// </summary>
        static PointF Up(PointF p, double rot)
        {
            double r = NormRot(rot);
            if (Math.Abs(r) < 0.01) return p;
            double a = -r * Math.PI / 180.0, c = Math.Cos(a), s = Math.Sin(a);
            return new PointF((float)(p.X * c - p.Y * s), (float)(p.X * s + p.Y * c));
        }
        /// <summary>
        /// Bounding box of a cell in the straightened frame. A cell with no points reports all
        /// zeros, so callers testing r &lt;= l or t &lt;= b skip it.
        /// </summary>
        static void CellBox(List<RawContour> cell, double rot, out double l, out double r, out double b, out double t)
        {
            l = double.MaxValue; r = double.MinValue; b = double.MaxValue; t = double.MinValue;
            foreach (RawContour c in cell)
            {
                if (c.Pts == null) continue;
                foreach (PointF p in c.Pts)
                {
                    PointF q = Up(p, rot);
                    if (q.X < l) l = q.X; if (q.X > r) r = q.X; if (q.Y < b) b = q.Y; if (q.Y > t) t = q.Y;
                }
            }
            if (l == double.MaxValue) { l = 0; r = 0; b = 0; t = 0; }
        }

        // 按源分组：一个编码对象可以有若干轮廓环（外圈 + 内圆孔）
        static List<List<RawContour>> Cells(List<RawContour> raw)
        {
            var map = new Dictionary<object, List<RawContour>>();
            var order = new List<object>();
            foreach (RawContour c in raw)
            {
                object key = c.Src ?? c;
                List<RawContour> l;
                if (!map.TryGetValue(key, out l)) { l = new List<RawContour>(); map[key] = l; order.Add(key); }
                l.Add(c);
            }
            var outl = new List<List<RawContour>>();
            foreach (object k in order) outl.Add(map[k]);
            // 全部落成一个编码对象且有多个轮廓时，按主轴切分
            if (outl.Count == 1 && raw.Count > 1) return SplitByAxis(raw);
            return outl;
        }

        // 一个对象里可含多个字，按位置切开
        static List<List<RawContour>> SplitByAxis(List<RawContour> raw)
        {
            // Bounds come from the contours' own L/R/B/T fields, not from rotated points.
            double minL = double.MaxValue, maxR = double.MinValue, minB = double.MaxValue, maxT = double.MinValue;
            foreach (RawContour r in raw)
            {
                if (r.L < minL) minL = r.L; if (r.R > maxR) maxR = r.R;
                if (r.B < minB) minB = r.B; if (r.T > maxT) maxT = r.T;
            }
            // The run is treated as vertical when it is more than 1.4 times taller than wide.
            bool vert = (maxT - minB) > (maxR - minL) * 1.4;
            var ws = new List<double>();
            foreach (RawContour r in raw) if (r.Height > 0) ws.Add(r.Height);
            // Median contour height is the size unit for the break thresholds below, or 1 when no
            // height is positive.
            ws.Sort(); double sz = ws.Count > 0 ? ws[ws.Count / 2] : 1;

            var sorted = new List<RawContour>(raw);
            var res = new List<List<RawContour>>();
            List<RawContour> cur = new List<RawContour>();
            if (vert)
            {
                // 竖排：自上而下，靠字距断开
                sorted.Sort((a, b) => b.Cy.CompareTo(a.Cy));
                double lastBot = double.MaxValue;
                foreach (RawContour r in sorted)
                {
                    // A new cell starts when the next contour's top lies more than 0.3 × sz below
                    // the lowest bottom of the current cell. With sz 100 that is a gap over 30.
                    if (cur.Count > 0 && (lastBot - r.T) > sz * 0.3)
                    { res.Add(cur); cur = new List<RawContour>(); lastBot = double.MaxValue; }
                    cur.Add(r);
                    if (r.B < lastBot) lastBot = r.B;
                }
            }
            else
            {
                sorted.Sort((a, b) => a.Cx.CompareTo(b.Cx));
                double lastRight = double.MinValue;
                foreach (RawContour r in sorted)
                {
                    // 靠字距断开
                    if (cur.Count > 0 && (r.L - lastRight) > sz * 0.16)
                    { res.Add(cur); cur = new List<RawContour>(); lastRight = double.MinValue; }
                    cur.Add(r);
                    if (r.R > lastRight) lastRight = r.R;
                }
            }
            if (cur.Count > 0) res.Add(cur);
            return res;
        }

        // 这一段文字是否纵向排列（整体高明显大于宽）
        static bool IsTall(List<List<RawContour>> cells, double rot)
        {
            // A single cell is never treated as tall. The ratio needed is 1.45, and degenerate
            // cells are ignored.
            if (cells.Count < 2) return false;
            double minL = double.MaxValue, maxR = double.MinValue, minB = double.MaxValue, maxT = double.MinValue;
            foreach (List<RawContour> cell in cells)
            {
                double l, r, b, t; CellBox(cell, rot, out l, out r, out b, out t);
                if (r <= l || t <= b) continue;
                if (l < minL) minL = l; if (r > maxR) maxR = r;
                if (b < minB) minB = b; if (t > maxT) maxT = t;
            }
            if (minL == double.MaxValue) return false;
            return (maxT - minB) > (maxR - minL) * 1.45;
        }

        // 横排：按中心 y 分组，组内按 x；竖排：一列一列
        static void OrderCells(List<List<RawContour>> cells, double rot, bool vertical)
        {
            int n = cells.Count;
            if (n <= 1) return;
            double[] cx = new double[n], cy = new double[n], ww = new double[n], hh = new double[n];
            for (int i = 0; i < n; i++)
            {
                double l, r, b, t; CellBox(cells[i], rot, out l, out r, out b, out t);
                cx[i] = (l + r) / 2; cy[i] = (b + t) / 2; ww[i] = r - l; hh[i] = t - b;
            }
            var ws = new List<double>();
            foreach (double w in ww) if (w > 0) ws.Add(w);
            // Tolerances are 0.6 of the median cell width and height. Centers are bucketed by
            // round(center / tol), so cells whose centers fall in the same bucket count as one
            // line or column.
            ws.Sort(); double tolX = ws.Count > 0 ? Math.Max(1e-6, ws[ws.Count / 2] * 0.6) : 1;
            var hs = new List<double>();
            foreach (double h in hh) if (h > 0) hs.Add(h);
            hs.Sort(); double tolY = hs.Count > 0 ? Math.Max(1e-6, hs[hs.Count / 2] * 0.6) : 1;

            var idx = new List<int>();
            for (int i = 0; i < n; i++) idx.Add(i);
            if (vertical)
            {
                idx.Sort((p, q) =>
                {
                    long gp = (long)Math.Round(cx[p] / tolX), gq = (long)Math.Round(cx[q] / tolX);
                    // A larger x bucket comes first, giving right-to-left columns. Inside a
                    // column, larger cy (higher) comes first.
                    if (gp != gq) return gp < gq ? 1 : -1;   // 竖排：右 → 左
                    if (cy[p] > cy[q]) return -1; if (cy[p] < cy[q]) return 1; return 0;
                });
            }
            else
            {
                idx.Sort((p, q) =>
                {
                    long gp = (long)Math.Round(cy[p] / tolY), gq = (long)Math.Round(cy[q] / tolY);
                    // A larger y bucket comes first because Y points up. For example, with tolY 6,
                    // cy 29 falls in bucket 5 and cy 40 in bucket 7, which sorts earlier.
                    if (gp != gq) return gp < gq ? 1 : -1;   // 横排：上 → 下
                    if (cx[p] < cx[q]) return -1; if (cx[p] > cx[q]) return 1; return 0;
                });
            }
            var resultA = new List<List<RawContour>>();
            foreach (int i in idx) resultA.Add(cells[i]);
            // The caller's list is reordered in place, so later index-based pairing sees reading
            // order.
            cells.Clear(); foreach (List<RawContour> c in resultA) cells.Add(c);
        }

        // 文字块的「文字高度」判据。
        // 取接近上限的那一格（偏大字），别被零碎的小轮廓拖低
        static double CellMedHeight(List<List<RawContour>> cells, double rot)
        {
            // Only positive cell heights count. With none, the result is 1.
            var hs = new List<double>();
            foreach (List<RawContour> cell in cells)
            {
                double l, r, b, t; CellBox(cell, rot, out l, out r, out b, out t);
                if (t - b > 0) hs.Add(t - b);
            }
            if (hs.Count == 0) return 1;
            hs.Sort();
            // Takes the 85th percentile rather than the median. With 10 heights, k is 8, the ninth
            // smallest. With 1 height, k is 0.
            int k = (int)Math.Floor(hs.Count * 0.85);
            if (k >= hs.Count) k = hs.Count - 1;
            return hs[k];
        }

        // OCR 结果只保留可见字形，去掉所有空白。
        static string CleanText(string s)
        {
            // All whitespace is removed so character i of the OCR text lines up with cell i.
            if (string.IsNullOrEmpty(s)) return "";
            var b = new StringBuilder();
            foreach (char c in s) if (!char.IsWhiteSpace(c)) b.Append(c);
            return b.ToString();
        }

        // 把选中的矢量字重新摆成一排（阅读方向，纵向居中），按原字序 —— 给 OCR 用
        static Bitmap BuildReflow(List<List<RawContour>> cells, double rot, double medH)
        {
            // Scale S makes a typical character 104 px tall, which exactly fills the 164 px strip
            // height minus two 30 px pads. A medH of 20 gives S = 5.2.
            if (medH <= 0.01) medH = 1;
            // 按实际字高定倍率：小字放大、大字缩小，统一回到 OCR 舒服的范围
            double S = 104.0 / medH;

            int N = cells.Count;
            double[] w = new double[N], h = new double[N], bl = new double[N], bb2 = new double[N];
            double tw = 0;
            for (int i = 0; i < N; i++)
            {
                double l, r, b, t; CellBox(cells[i], rot, out l, out r, out b, out t);
                bl[i] = l; bb2[i] = b;
                w[i] = Math.Max(0.001, r - l); h[i] = Math.Max(0.001, t - b);
                tw += w[i];
            }
            // Each width is at least 0.001, so this returns null only for an empty cell list.
            if (tw <= 0) return null;

            // 总宽超出上限时整体缩回去
            double pad = 30.0, gap = 26.0;
            // The total bitmap width budget is 6140 px minus the 26 px gaps, never below 104. When
            // scaled widths exceed it, S shrinks so the characters fit.
            double maxW = 6140.0 - gap * (N - 1);
            if (maxW < 104) maxW = 104;
            double rawW = tw * S;
            if (rawW > maxW) S = maxW / tw;

            int W = (int)Math.Ceiling(tw * S) + (int)gap * (N - 1) + (int)(pad * 2);
            int H = 164;
            var bmp = new Bitmap(Math.Max(8, W), Math.Max(8, H), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            using (var pb = new SolidBrush(Color.Black))
            {
                g.Clear(Color.White);
                g.SmoothingMode = SmoothingMode.AntiAlias;

                // 同一源的多个轮廓（外圈 + 内孔）按奇偶填充，才不会把空心字填成实心块
                var smap = new Dictionary<object, GraphicsPath>();
                double xOff = pad;
                for (int i = 0; i < N; i++)
                {
                    double uw = w[i] * S, uh = h[i] * S;
                    // Each cell is centered vertically in the 104 px band. cy is its bottom edge,
                    // and Y is flipped when points are mapped.
                    double y0 = pad + (H - pad * 2 - uh) / 2.0;   // 同一行内部纵向居中
                    double dx = xOff, cy = y0 + uh;
                    foreach (RawContour c in cells[i])
                    {
                        if (c.Pts == null || c.Pts.Length < 3) continue;
                        // Paths are keyed by source object, so contours of one source, even across
                        // split cells, fill together with even-odd rules.
                        object key = c.Src ?? c;
                        GraphicsPath gp2;
                        if (!smap.TryGetValue(key, out gp2))
                        {
                            gp2 = new GraphicsPath();
                            gp2.FillMode = FillMode.Alternate;
                            smap[key] = gp2;
                        }
                        var np = new PointF[c.Pts.Length];
                        for (int j = 0; j < c.Pts.Length; j++)
                        {
                            PointF p = Up(c.Pts[j], rot);
                            np[j] = new PointF((float)(dx + (p.X - bl[i]) * S), (float)(cy - (p.Y - bb2[i]) * S));
                        }
                        try { gp2.AddPolygon(np); } catch { }
                    }
                    // Cells are laid left to right in list order, 26 px apart. That is why
                    // OrderCells must run first.
                    xOff += uw + gap;
                }
                foreach (KeyValuePair<object, GraphicsPath> kv in smap)
                {
                    try { g.FillPath(pb, kv.Value); } catch { }
                    kv.Value.Dispose();
                }
            }
            return bmp;
        }

        // 排成行后送 OCR 拿文字 + 字数
        bool RecognizeReflow(List<List<RawContour>> cells, double rot, bool vertical)
        {
            // Dir is set before anything else because InsertSpaceGlyphs only acts when it is 0.
            Dir = vertical ? 1 : 0;
            OrderCells(cells, rot, vertical);   // 先按阅读顺序排好，字符串才对得上
            // The height is taken after ordering. It sets the rendering scale.
            double medH = CellMedHeight(cells, rot);
            try { Strip = BuildReflow(cells, rot, medH); }
            catch (Exception ex) { Strip = null; Message = "渲染字形失败：" + ex.Message; }
            // A null Strip covers both a thrown exception and an empty cell list.
            if (Strip == null) { Message = "渲染字形失败，选区里可能有异常对象"; return false; }

            OcrResult or;
            try { or = OcrClient.Recognize(Strip, OcrLang); }
            catch (Exception ex) { Message = "OCR 调用失败：" + ex.Message; return false; }
            OcrOk = or.Ok; OcrEngine = or.Engine;
            // 识别结果里的换行和空白会让「字」与轮廓不对位 —— 这里先收干净
            string txt = CleanText(or.Ok ? or.Text : "");

            var gs = new List<Glyph>();
            for (int i = 0; i < cells.Count; i++)
            {
                Glyph g = MakeGlyph(cells[i]);
                g.Rot = rot; g.Index = i;
                // Cells beyond the recognized text get "?" and extra characters are dropped. For
                // example, 5 cells and "abc" give a, b, c, ?, ?.
                g.Char = i < txt.Length ? txt.Substring(i, 1) : "?";
                gs.Add(g);
            }
            Glyphs = gs;
            InsertSpaceGlyphs();
            // Text is rebuilt from the glyphs, including any inserted spaces.
            Text = ""; foreach (Glyph x in Glyphs) Text += x.Char;
            // With no text, the "?" glyphs still stay in Glyphs. Message shows the OCR error when
            // the call failed, and font matching and line building are skipped.
            if (txt.Length == 0)
            {
                Message = or.Ok ? "没有识别到文字，请手动填写内容" : or.Error;
                return false;
            }
            // Fonts are matched and lines built only after a successful read.
            MatchFonts(); BuildLines();
            Message = "识别完成 · " + (vertical ? "竖排" : "旋转") + " " + Glyphs.Count + " 字";
            return true;
        }

        static Bitmap BuildStrip(List<RawContour> raw)
        {
            // Group bounds use only contours with at least three points, taken from their L/R/B/T
            // fields.
            double gMinL = double.MaxValue, gMaxR = double.MinValue, gMinB = double.MaxValue, gMaxT = double.MinValue;
            foreach (RawContour r in raw)
            {
                if (r.Pts == null || r.Pts.Length < 3) continue;
                if (r.L < gMinL) gMinL = r.L; if (r.R > gMaxR) gMaxR = r.R;
                if (r.B < gMinB) gMinB = r.B; if (r.T > gMaxT) gMaxT = r.T;
            }
            if (gMinL == double.MaxValue) return null;

            // 把整块字当成一个整体按字高缩放，
            // 所以矢量之间的几何关系完全保留。
            double gw = gMaxR - gMinL, gh = gMaxT - gMinB;
            if (gh <= 0) gh = 1;
            // The whole block is scaled as one piece so that gh maps to 110 px, and the width is
            // capped at 6400 px. For gh 22 the scale is 5, and a gw of 2000 would give 10000, so
            // the scale drops to 3.2.
            double scale = 110.0 / gh;                     // 整块的字号基准
            if (gw * scale > 6400) scale *= 6400.0 / (gw * scale);

            // The 52 px added to each dimension is a 26 px margin on every side, matching the 26
            // offsets below.
            int W = Math.Max(8, (int)Math.Ceiling(gw * scale) + 52);
            int H = Math.Max(8, (int)Math.Ceiling(gh * scale) + 52);
            var bmp = new Bitmap(W, H, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            using (var pb = new SolidBrush(Color.Black))
            {
                g.Clear(Color.White);
                g.SmoothingMode = SmoothingMode.AntiAlias;

                // 同一源对象的多个轮廓（外圈 + 内孔）放进同一个 GraphicsPath：
                // 只有奇偶填充才能扣出空心，否则整个字会被填成实心的黑块。
                var smap = new Dictionary<object, GraphicsPath>();
                foreach (RawContour r in raw)
                {
                    if (r.Pts == null || r.Pts.Length < 3) continue;
                    object key = r.Src ?? r;
                    GraphicsPath gp;
                    if (!smap.TryGetValue(key, out gp)) { gp = new GraphicsPath(); gp.FillMode = FillMode.Alternate; smap[key] = gp; }
                    var pts = new PointF[r.Pts.Length];
                    float sminX = float.MaxValue, sminY = float.MaxValue, smaxX = float.MinValue, smaxY = float.MinValue;
                    for (int j = 0; j < r.Pts.Length; j++)
                    {
                        float sx = (float)(26 + (r.Pts[j].X - gMinL) * scale);
                        float sy = (float)(26 + (gMaxT - r.Pts[j].Y) * scale);   // 垂直翻转（PDF 坐标 Y 朝上）
                        pts[j] = new PointF(sx, sy);
                        if (sx < sminX) sminX = sx;
                        if (sx > smaxX) smaxX = sx;
                        if (sy < sminY) sminY = sy;
                        if (sy > smaxY) smaxY = sy;
                    }
                    // Each contour's bitmap-space box is stored in Sx, SEx, Sy and SEy for
                    // GroupByWords. It is zeroed when the polygon cannot be added.
                    try { gp.AddPolygon(pts); } catch { r.Sx = r.SEx = r.Sy = r.SEy = 0; continue; }
                    r.Sx = sminX; r.SEx = smaxX; r.Sy = sminY; r.SEy = smaxY;
                }
                foreach (KeyValuePair<object, GraphicsPath> kv in smap)
                {
                    g.FillPath(pb, kv.Value);
                    kv.Value.Dispose();
                }
            }
            return bmp;
        }

        // OCR 词组 → 字形。多字词按字序 1:1 切开，
        // 每个轮廓去认领离它最近的词。
        static List<Glyph> GroupByWords(List<RawContour> raw, List<OcrWord> words)
        {
            // Word boxes are in bitmap coordinates with Y pointing down.
            var ws = new List<OcrWord>(words);
            // 词要按阅读顺序认领（横排：从上往下、从左到右）
            ws.Sort((a, b) =>
            {
                double dy = a.Cy - b.Cy;                       // 词框 y 已经是上 → 下
                // Two words are on the same line when their centers differ by no more than 0.6 of
                // the taller height. Same-line words then sort by Cx.
                if (Math.Abs(dy) > Math.Max(a.H, b.H) * 0.6) return dy < 0 ? -1 : 1;
                return a.Cx.CompareTo(b.Cx);
            });

            var buckets = new Dictionary<int, List<RawContour>>();
            for (int i = 0; i < ws.Count; i++) buckets[i] = new List<RawContour>();

            foreach (RawContour r in raw)
            {
                // Each contour's center is taken from the bitmap box BuildStrip recorded.
                float rcx = (r.Sx + r.SEx) / 2f, rcy = (r.Sy + r.SEy) / 2f;
                int best = -1; double bestD = double.MaxValue;
                for (int i = 0; i < ws.Count; i++)
                {
                    OcrWord w = ws[i];
                    double dx = 0, dy = 0;
                    // Distance is measured to the word box, so a contour inside the box scores 0.
                    // Ties go to the word earlier in reading order.
                    if (rcx < w.X) dx = w.X - rcx; else if (rcx > w.X + w.W) dx = rcx - (w.X + w.W);
                    if (rcy < w.Y) dy = w.Y - rcy; else if (rcy > w.Y + w.H) dy = rcy - (w.Y + w.H);
                    double d = dx * dx + dy * dy;
                    // The 400 penalty equals a 20 px distance. A contour 10 px from a
                    // one-character word scores 100 and beats being inside a multi-character word,
                    // which scores 400.
                    if (w.Text != null && w.Text.Length > 1) d += 400;   // 多字词轮廓更散，别让它们被过早吸走
                    if (d < bestD) { bestD = d; best = i; }
                }
                // Contours only go unclaimed when words is empty.
                if (best >= 0) buckets[best].Add(r);
            }

            var glyphs = new List<Glyph>();
            for (int i = 0; i < ws.Count; i++)
            {
                List<RawContour> cs = buckets[i];
                if (cs.Count == 0) continue;
                string txt = ws[i].Text == null ? "" : ws[i].Text.Trim();
                // Contours claimed by a word with empty text stay out of the glyph list.
                if (txt.Length == 0) continue;

                if (txt.Length > 1)
                {
                    // 按字序 1:1 切开：第 k 个文字 ↔ 第 k 段轮廓
                    var sorted = new List<RawContour>(cs);
                    sorted.Sort((a, b) => a.Cx.CompareTo(b.Cx));
                    double wl = sorted[0].L, wr = sorted[sorted.Count - 1].R;
                    // The word's horizontal extent is cut into equal slices, one per character.
                    // With wl 0, wr 90 and 3 characters, seg is 30, so a contour with Cx 45 goes
                    // to index 1.
                    double seg = (wr - wl) / txt.Length;
                    for (int k = 0; k < txt.Length; k++)
                    {
                        var sub = new List<RawContour>();
                        foreach (RawContour r in sorted)
                        {
                            int idx = seg > 0 ? (int)Math.Floor((r.Cx - wl) / seg) : 0;
                            if (idx >= txt.Length) idx = txt.Length - 1;
                            if (idx == k) sub.Add(r);
                        }
                        // A slice with no contours yields no glyph, so that character is dropped.
                        if (sub.Count == 0) continue;
                        Glyph g = MakeGlyph(sub);
                        g.Char = txt.Substring(k, 1);
                        glyphs.Add(g);
                    }
                }
                else
                {
                    Glyph g = MakeGlyph(cs);
                    g.Char = txt;
                    glyphs.Add(g);
                }
            }

            // 没被任何词覆盖的轮廓 → 保留为「待补」字符
            var done = new HashSet<RawContour>();
            // Every claimed contour is marked done, including ones that produced no glyph.
            foreach (List<RawContour> l in buckets.Values) foreach (RawContour r in l) done.Add(r);
            foreach (RawContour r in raw)
                if (!done.Contains(r)) { Glyph g = MakeGlyph(new List<RawContour> { r }); g.Char = "?"; glyphs.Add(g); }

            return glyphs;
        }

        /// <summary>
        /// Point arrays are added by reference. Src comes from the first contour that has one, Rot
        /// from the last contour, and Rgb from the last contour with a non-negative value.
        /// </summary>
        static Glyph MakeGlyph(List<RawContour> cs)
        {
            Glyph g = new Glyph();
            g.Contours = new List<PointF[]>();
            foreach (RawContour r in cs)
            {
                g.Contours.Add(r.Pts);
                if (g.Src == null) g.Src = r.Src;
                g.Rot = r.Rot;                                 // 同一字符的轮廓方向一致
                if (r.Rgb >= 0) g.Rgb = r.Rgb;
            }
            // Bounds are computed from raw, unrotated points.
            double l = double.MaxValue, rr = double.MinValue, b = double.MaxValue, t = double.MinValue;
            foreach (PointF[] ring in g.Contours)
                foreach (PointF p in ring)
                {
                    if (p.X < l) l = p.X; if (p.X > rr) rr = p.X;
                    if (p.Y < b) b = p.Y; if (p.Y > t) t = p.Y;
                }
            g.L = l; g.R = rr; g.Bottom = b; g.Top = t;
            return g;
        }
    }
}
