/*
 * Merges the enabled recognized lines of this job into one paragraph text object on the active
 * layer of the open document. RebuildParagraph takes the bounding box of the enabled lines, joins
 * their text, and estimates a point size from the median glyph-to-ink height ratio, using Skip to
 * leave out glyphs of disabled lines. Font, style, colour and rotation are copied from the first
 * line. Once the object exists it is selected, and the root shapes are hidden or deleted unless
 * the caller keeps them.
 */
using System;
using System.Collections.Generic;

namespace GalviVan
{
    public partial class Job
    {
        /// <summary>
        /// Returns true only when g, matched by reference, sits in a disabled line; a glyph in no
        /// line, or any glyph when Lines is null or empty, is kept.
        /// </summary>
        private bool Skip(Glyph g)
        {
            if (Lines == null || Lines.Count == 0)
            {
                return false;
            }

            foreach (TextLine item in Lines)
            {
                if (!item.Enabled)
                {
                    foreach (Glyph glyph in item.Glyphs)
                    {
                        if (ReferenceEquals(glyph, g))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns 1 on success and 0 on every failure, with message holding the status text in
        /// both cases.
        /// </summary>
        private int RebuildParagraph(bool keepOriginals, out string message)
        {
            message = "";
            if (Lines.Count == 0)
            {
                message = "请先识别";
                return 0;
            }

            dynamic doc = Cdr.Doc;
            if (doc == null)
            {
                message = "没有打开的文档";
                return 0;
            }

            dynamic layer = null;
            try
            {
                layer = doc.ActiveLayer;
            }
            catch
            {
            }

            if (layer == null)
            {
                message = "取不到当前图层";
                return 0;
            }

            // Each extreme starts at its opposite limit so the first enabled line sets it; top
            // takes the maximum and bottom the minimum.
            double left = double.MaxValue;
            double right = double.MinValue;
            double top = double.MinValue;
            double bottom = double.MaxValue;
            string text = "";
            int n = 0;
            for (int i = 0; i < Lines.Count; i++)
            {
                TextLine tl = Lines[i];
                if (!tl.Enabled)
                {
                    continue;
                }

                left = Math.Min(left, tl.L);
                right = Math.Max(right, tl.R);
                top = Math.Max(top, tl.Top);
                bottom = Math.Min(bottom, tl.Bottom);
                // The separator goes only between lines, so enabled lines "A" and "B" give "A\rB".
                text += ((n == 0) ? "" : "\r") + tl.Text;
                n++;
            }

            if (n == 0)
            {
                message = "没有勾选任何行";
                return 0;
            }

            // Font, style and later colour and rotation come from Lines[0] whether or not that
            // line is enabled.
            TextLine first = Lines[0];
            string font = first.FontName;
            if (string.IsNullOrEmpty(font))
            {
                font = MajorFont();
            }

            bool bold = first.Bold;
            bool italic = first.Italic;
            List<double> ratios = new List<double>();
            foreach (Glyph g in Glyphs)
            {
                if (Skip(g))
                {
                    continue;
                }

                // A glyph with no character is measured with a fixed fallback character so it can
                // still give a ratio.
                Ink ink = InkMetrics(layer, string.IsNullOrEmpty(g.Char) ? "国" : g.Char, font, bold, italic);
                if (ink != null && ink.InH > 0.1 && g.Height > 0.0)
                {
                    // For example a glyph 12 high whose ink height is 50 gives 100 × 12 / 50 = 24.
                    ratios.Add(100.0 * g.Height / ink.InH);
                }
            }

            ratios.Sort();
            // The median is taken as index Count/2, so for [20, 22, 24, 30] it picks 24; with no
            // ratios the size falls back to 24.
            double ptSize = (ratios.Count > 0) ? ratios[ratios.Count / 2] : 24.0;
            if (ptSize <= 0.0 || ptSize > 99999.0)
            {
                ptSize = 24.0;
            }

            dynamic res;
            try
            {
                // Width and height are kept at 1 or more so that a flat or empty box still gives a
                // frame with area.
                double width = Math.Max(1.0, right - left);
                double height = Math.Max(1.0, top - bottom);
                res = layer.CreateParagraphText(left, bottom, left + width, bottom + height, text);
                dynamic textObj = res.Text;
                dynamic range = textObj.Story;
                if (!string.IsNullOrEmpty(font))
                {
                    // Each property is set in its own try, so one that fails leaves the others
                    // applied.
                    try
                    {
                        range.Font = font;
                    }
                    catch
                    {
                    }

                    try
                    {
                        if (bold)
                        {
                            range.Bold = 1;
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        if (italic)
                        {
                            range.Italic = 1;
                        }
                    }
                    catch
                    {
                    }
                }

                try
                {
                    range.Size = (float)ptSize;
                }
                catch
                {
                }

                if (first.Glyphs.Count > 0)
                {
                    Glyph g2 = first.Glyphs[0];
                    // A negative Rgb is treated as no recorded colour and is left alone.
                    if (g2.Rgb >= 0)
                    {
                        try
                        {
                            res.Fill.UniformColor.RGBValue = g2.Rgb;
                        }
                        catch
                        {
                        }
                    }

                    // Angles of 0.01 or less count as no rotation.
                    if (Math.Abs(g2.Rot) > 0.01)
                    {
                        try
                        {
                            res.Rotate(g2.Rot);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Originals are removed only later, so a failure here leaves the source shapes
                // untouched.
                message = "合并段落失败：" + ex.Message;
                return 0;
            }

            // Selection failures are ignored and do not change the result.
            try
            {
                doc.ClearSelection();
                try
                {
                    res.Selected = true;
                }
                catch
                {
                }
            }
            catch
            {
            }

            // Each root is handled in its own try, so one that cannot be hidden or deleted does
            // not stop the rest.
            if (!keepOriginals)
            {
                foreach (dynamic item in Roots)
                {
                    try
                    {
                        if (HideOriginals)
                        {
                            item.Visible = false;
                        }
                        else
                        {
                            item.Delete();
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // The reported size is rounded to one decimal and the count is the number of enabled
            // lines.
            message = "已合成 " + n + " 行段落文字（字号 " + Math.Round(ptSize, 1) + "）";
            return 1;
        }
    }
}
