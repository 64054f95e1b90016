/*
 * Rebuilds recognized text as one artistic text object on the active layer, sized and placed to
 * match the glyphs in Glyphs. It checks the text, the document and the layer in turn, then picks
 * an anchor glyph. The point size is the median of per-glyph estimates from InkMetrics. The new
 * text is aligned by the anchor's measured ink offset and takes the anchor's color and rotation.
 * Unless originals are kept, each object in Roots is then hidden or deleted. It returns 1 with a
 * summary message, or 0 with the reason in message.
 */
using System;
using System.Collections.Generic;

namespace GalviVan
{
    public partial class Job
    {
        /// <summary>
        /// 把识别出的文字作为一段美术字还原到当前图层：
        ///  · 字号取各字形实测墨迹高度换算值的中值；
        ///  · 左边和底边按基准字形对齐，并沿用其颜色与旋转；
        ///  · 不保留原稿时，按设置隐藏或删除原始对象。
        /// </summary>
        private int RebuildRun(string text, bool keepOriginals, out string message)
        {
            message = "";
            // Line breaks are removed so multi-line recognition becomes a single run; null or
            // whitespace-only text stops here with 0.
            string plain = text == null ? "" : text.Replace("\r", "").Replace("\n", "");
            if (plain.Trim().Length == 0) { message = "识别结果为空，请手动填写文字"; return 0; }

            dynamic doc = Cdr.Doc;
            if (doc == null) { message = "没有打开的文档"; return 0; }

            dynamic layer = null;
            try { layer = doc.ActiveLayer; } catch { }
            if (layer == null) { message = "取不到当前图层"; return 0; }

            // 选基准字形：第一个带有效字符的字形，没有则取第一个
            Glyph anchor = null;
            foreach (var g in Glyphs) { if (!string.IsNullOrEmpty(g.Char) && g.Char.Trim().Length > 0) { anchor = g; break; } }
            if (anchor == null) anchor = Glyphs[0];

            // 按各字形实测墨迹高度估算字号，取中值
            string font = anchor.FontName; if (string.IsNullOrEmpty(font)) font = MajorFont();
            bool bold = anchor.Bold, italic = anchor.Italic;

            var ratios = new List<double>();
            foreach (var g in Glyphs)
            {
                // A glyph with no character is measured as a placeholder character. The ratio
                // treats InkMetrics as measured at size 100: glyph height 12 over ink height 50
                // gives 24 pt.
                Ink p = InkMetrics(layer, string.IsNullOrEmpty(g.Char) ? "国" : g.Char, font, bold, italic);
                if (p != null && p.InH > 0.1 && g.Height > 0) ratios.Add(100.0 * g.Height / p.InH);
            }
            ratios.Sort();
            // This takes the upper middle element, so four ratios use the third smallest. With no
            // usable ratios, or a size of zero or less or above 99999, the size falls back to 24.
            double bestPt = ratios.Count > 0 ? ratios[ratios.Count / 2] : 24.0;
            if (bestPt <= 0 || bestPt > 99999) bestPt = 24.0;

            dynamic txt;
            try
            {
                txt = layer.CreateArtisticText(anchor.L, anchor.Bottom, plain);
                dynamic story = txt.Text.Story;
                if (!string.IsNullOrEmpty(font))
                {
                    try { story.Font = font; } catch { }
                    try { if (bold) story.Bold = 1; } catch { }
                    try { if (italic) story.Italic = 1; } catch { }
                }
                try { story.Size = (float)bestPt; } catch { }

                // 锚点修正：用实测 inkL / inkB 把左边和底边贴紧
                Ink mine = InkMetrics(layer, anchor.Char, font, bold, italic);
                if (mine != null && mine.InH > 0.1)
                {
                    double k = bestPt / 100.0;
                    try
                    {
                        // The ink edge sits inside the object box. Scaling that gap by size/100
                        // keeps the ink, not the box, on the anchor's left and bottom: a gap of 5
                        // at 24 pt moves the text 1.2 left.
                        txt.LeftX  = anchor.L      -  (mine.InL - mine.ObjL)  * k;
                        txt.BottomY = anchor.Bottom -  (mine.InB - mine.ObjB) * k;
                    }
                    catch { }
                }

                // 色值 / 旋转：从锚点搬过来
                if (anchor.Rgb >= 0)
                {
                    try { txt.Fill.UniformColor.RGBValue = anchor.Rgb; } catch { }
                }
                if (Math.Abs(anchor.Rot) > 0.01)
                {
                    try { txt.Rotate(anchor.Rot); } catch { }
                }
            }
            catch (Exception ex)
            {
                message = "还原失败：" + ex.Message;
                return 0;
            }

            try { doc.ClearSelection(); txt.Selected = true; } catch { }

            // 原稿处理
            if (!keepOriginals)
            {
                // Each original is handled in its own try, so one failure does not stop the
                // others.
                foreach (var o in Roots)
                {
                    try
                    {
                        dynamic dyn = o;
                        if (HideOriginals) dyn.Visible = false; else dyn.Delete();
                    }
                    catch { }
                }
            }

            message = "已还原 1 段文字（用空格填充字距，字号 " + Math.Round(bestPt, 1) + "）";
            return 1;
        }
    }
}
