/*
 * Replaces recognized glyphs with editable artistic text on the active layer of the open document,
 * creating one text object per glyph. Paragraph mode with several lines and spacing mode 1 are
 * handed to RebuildParagraph and RebuildRun. Otherwise it measures each character's ink at size
 * 100 to get a size per glyph, and uses the median of those sizes for every glyph. Each new object
 * is offset so its ink lands on the recorded glyph box, then filled, rotated and grouped, and the
 * source roots are hidden or deleted unless originals are kept. It returns the number of objects
 * created and reports the outcome in message.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using System.Windows.Controls;

namespace GalviVan
{
    public partial class Job
    {
        // 用修正后的文字重建字形。
        public int Rebuild(string text, bool keepOriginals, out string message)
        {
            message = "";
            // Without recognition results there is nothing to rebuild, so it returns 0 before
            // touching the document.
            if (Glyphs.Count == 0) { message = "请先识别"; return 0; }
            if (ParagraphMode && Lines.Count > 1) return RebuildParagraph(keepOriginals, out message);
            if (SpacingMode == 1) return RebuildRun(text, keepOriginals, out message);
            // Line breaks are removed so that each remaining character can be matched to one
            // glyph.
            string t = (text == null ? "" : text.Replace("\r", "").Replace("\n", ""));
            if (t.Length == 0) { message = "识别结果为空，请手动填写文字"; return 0; }
            dynamic doc = Cdr.Doc; if (doc == null) { message = "没有打开的文档"; return 0; }
            dynamic layer = null; try { layer = doc.ActiveLayer; } catch { }
            if (layer == null) { message = "取不到当前图层"; return 0; }
            List<object> created = new List<object>();
            // When the text length differs from the glyph count, merge mode lets GlyphChar supply
            // each glyph's own character; in either case n ends up equal to the glyph count.
            bool merge = (t.Length != Glyphs.Count);
            int n = merge ? Glyphs.Count : t.Length;
            int failed = 0;
            string major = MajorFont(); bool bold0 = false, ital0 = false;
            // The first glyph that uses the major font supplies the default bold and italic for
            // glyphs that have no font name.
            foreach (Glyph g in Glyphs) if (g.FontName == major) { bold0 = g.Bold; ital0 = g.Italic; break; }
            // 先量每个字的真实尺寸，算出换算比例，再还原（不然字号会出错）。
            Dictionary<Glyph, double> scale = new Dictionary<Glyph, double>();
            List<double> scales = new List<double>();
            for (int k = 0; k < n; k++)
            {
                Glyph g = Glyphs[k];
                string ch = GlyphChar(g, t, k, merge);
                string fb = string.IsNullOrEmpty(g.FontName) ? major : g.FontName;
                bool bb = string.IsNullOrEmpty(g.FontName) ? bold0 : g.Bold;
                bool ii = string.IsNullOrEmpty(g.FontName) ? ital0 : g.Italic;
                Ink inp = InkMetrics(layer, ch, fb, bb, ii);
                if (inp != null && inp.InH > 0.1 && g.Height > 0)
                {
                    // Ink is measured at size 100, so the size that reproduces the glyph height is
                    // 100 times the ratio; a glyph 12 units tall whose ink measures 40 units gives
                    // 30.
                    double sc = 100.0 * g.Height / inp.InH;
                    scale[g] = sc; scales.Add(sc);
                }
            }
            scales.Sort();
            // This takes the median after sorting: for sizes 20, 30 and 31, index 3/2 = 1 picks
            // 30. If nothing could be measured, or the result is out of range, the size falls back
            // to 24.
            double def = (scales.Count > 0 ? scales[scales.Count / 2] : 24.0);
            if (def <= 0 || def > 99999) def = 24.0;
            for (int k = 0; k < n; k++)
            {
                Glyph g = Glyphs[k];
                if (Skip(g)) continue;
                string ch = GlyphChar(g, t, k, merge);
                // Spaces, tabs and the ideographic space create no object.
                if (string.IsNullOrEmpty(ch) || ch == " " || ch == "\t" || ch == "\u3000") continue;
                try
                {
                    // 先建在基准线左边点 (g.L, g.Bottom)，设好字体和字号后再校正位置。
                    dynamic shape = layer.CreateArtisticText(g.L, g.Bottom, ch);
                    dynamic sty = shape.Text.Story;
                    string fname = string.IsNullOrEmpty(g.FontName) ? major : g.FontName;
                    bool bold = string.IsNullOrEmpty(g.FontName) ? bold0 : g.Bold;
                    bool ital = string.IsNullOrEmpty(g.FontName) ? ital0 : g.Italic;
                    if (!string.IsNullOrEmpty(fname))
                    {
                        try { sty.Font = fname; } catch { }
                        try { if (bold) sty.Bold = 1; } catch { }
                        try { if (ital) sty.Italic = 1; } catch { }
                    }
                    double sz = def;  // 用整页一致的比例，避免单个识别不准导致字忽大忽小
                    // 墨水尺寸按 100 号字量出，要乘 sz/100 换算到当前字号。
                    try { sty.Size = (float)sz; } catch { }
                    Ink m = InkMetrics(layer, ch, fname, bold, ital);
                    // Offsets measured at size 100 are scaled to the real size, so an offset of 5
                    // becomes 1.5 at size 30.
                    double k2 = sz / 100.0;
                    double dx0 = 0, dy0 = 0;
                    if (m != null && m.InH > 0.1)
                    {
                        dx0 = (m.InL - m.ObjL) * k2;     // 墨水框左边相对对象框左边的偏移
                        dy0 = (m.InB - m.ObjB) * k2;     // 墨水框底边相对对象框底边的偏移
                    }
                    // 新建文字对象的实际宽高。
                    double w = 0, h = 0;
                    try { w = (double)shape.RightX - (double)shape.LeftX; h = (double)shape.TopY - (double)shape.BottomY; } catch { }
                    double nowL = g.L, nowB = g.Bottom;
                    double rot = NormRot(g.Rot);
                    // Rotation is only handled this way when the object has a usable width and
                    // height; otherwise the unrotated placement is used.
                    if (Math.Abs(rot) > 0.01 && w > 0 && h > 0)
                    {
                        // 旋转的字：用墨水框中心相对对象框中心的偏移，按旋转角度做向量变换。
                        double dx = 0, dy = 0;
                        if (m != null && m.InH > 0.1 && Math.Abs(m.ObjR - m.ObjL) > 1e-6)
                        {
                            dx = ((m.InL + m.InR) / 2.0 - (m.ObjL + m.ObjR) / 2.0) * k2;
                            dy = ((m.InB + m.InT) / 2.0 - (m.ObjB + m.ObjT) / 2.0) * k2;
                        }
                        double a = rot * Math.PI / 180.0;
                        double cos = Math.Cos(a), sin = Math.Sin(a);
                        double mapX = dx * cos - dy * sin;
                        double mapY = dx * sin + dy * cos;
                        // 以记录框中心为准放置。
                        double ox = ((double)g.Bottom + (double)g.Top) / 2.0;
                        double oy = ((double)g.L + (double)g.R) / 2.0;
                        double tx = oy - mapX;
                        double ty = ox - mapY;
                        nowL = tx - w / 2.0;
                        nowB = ty - h / 2.0;
                    }
                    else
                    {
                        // Subtracting the ink offset puts the ink's bottom-left corner on the
                        // glyph's recorded bottom-left corner.
                        nowL = g.L - dx0;
                        nowB = g.Bottom - dy0;
                    }
                    try { shape.LeftX = nowL; shape.BottomY = nowB; } catch { }
                    // 按原字形的颜色填充。
                    if (g.Rgb >= 0)
                    {
                        bool ok2 = false;
                        // 直接取原字形的均匀填充色，失败再按 RGB 设置
                        try { shape.Fill.ApplyUniformFill(((dynamic)g.Src).Fill.UniformColor); ok2 = true; } catch { ok2 = false; }
                        if (!ok2)
                        {
                            try { shape.Fill.UniformColor.RGBValue = g.Rgb; } catch { }
                        }
                    }
                    // 按原字符的旋转角度转过去。
                    if (Math.Abs(g.Rot) > 0.01)
                    {
                        // Rotation is applied only after the position has been set.
                        try { shape.Rotate(g.Rot); } catch { }
                    }
                    // 把实际使用的字体名写回记录
                    g.UsedFontName = Cdr.Try<string>(() => Convert.ToString(sty.Font), g.UsedFontName);
                    created.Add(shape);
                }
                catch { failed++; }
            }
            // If every glyph was skipped or failed, the originals are left untouched.
            if (created.Count == 0)
            {
                message = "还原失败，没能创建文字";
                return 0;
            }

            try
            {
                doc.ClearSelection();
                foreach (object s in created)
                {
                    dynamic sh = s;
                    try { sh.Selected = true; } catch { }
                }
                // Grouping happens only for two or more objects; a failure here is ignored and
                // does not affect the return value.
                if (created.Count > 1) doc.SelectionRange.Group();
            }
            catch { }
            // Each root is handled on its own, so one that fails to hide or delete does not stop
            // the rest.
            if (!keepOriginals) foreach (object r in Roots)
            {
                try
                {
                    dynamic rr = r;
                    if (HideOriginals) rr.Visible = false; else rr.Delete();
                }
                catch { }
            }
            message = (failed > 0 ? "已还原 " + created.Count + " 个字，" + failed + " 个失败" : "已还原 " + created.Count + " 个字");
            // This note is added whenever the text length did not match the glyph count.
            if (merge) message += "（识别文字与字形数不一致，已按每个字形各自的识别结果还原）";
            return created.Count;
        }
    }
}
