/*
 * Turns the selected converted-to-curves shapes into recognized text and per-glyph font guesses.
 * CollectContours walks the shape tree and appends each leaf's outlines to _raw. Recognize either
 * runs RecognizeCore once, or, when there are several roots, swaps each root's contours into _raw,
 * recognizes them separately and joins the glyphs and text. RecognizeCore picks vertical reflow or
 * horizontal strip OCR, splits contours into glyphs, and falls back to geometric grouping with '?'
 * text on failure. MatchFonts then scores fonts per glyph and can force one shared font.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;

namespace GalviVan
{
    /// <summary>一个选中的标注范围（可以是多个独立文字对象）及匹配结果</summary>
    public partial class Job
    {
        // ---------------------------------------------------------------
        //  读取文档里的字形轮廓
        // ---------------------------------------------------------------
        void CollectContours(dynamic shp, int depth)
        {
            // Recursion stops below six levels of nesting, so outlines nested deeper are never
            // collected.
            if (depth > 6) return;
            // If the child count can't be read, the fallback 0 makes the shape be handled as a
            // leaf.
            int n = Cdr.Try(() => (int)shp.Shapes.Count, 0);
            if (n > 0)
            {
                for (int i = 1; i <= n; i++)
                {
                    dynamic child = null;
                    try { child = shp.Shapes.Item(i); } catch { continue; }
                    if (child != null) CollectContours(child, depth + 1);
                }
                // Group shapes add no outlines of their own; only leaves reach the contour reading
                // below.
                return;
            }
            // A shape whose Text reads as non-null is still live text, so it is skipped and only
            // curves are read.
            if (Cdr.Try<int>(() => shp.Text != null ? 1 : 0, 0) == 1) return;   // 还是文字对象（没转曲），跳过

            List<PointF[]> contours = Cdr.ReadContours(shp);
            if (contours.Count == 0) return;

            // 顺带记下旋转角度和填充颜色
            double rot = Cdr.Try(() => (double)shp.RotationAngle, 0.0);
            // -1 stands for no fill, both when Fill.Type is 0 and when the fill can't be read.
            int rgb = Cdr.Try(() =>
            {
                int t = (int)shp.Fill.Type;
                if (t == 0) return -1;                                  // 无填充
                return (int)shp.Fill.UniformColor.RGBValue;
            }, -1);
            foreach (var g in contours)
            {
                // Every contour from one shape shares that shape's source, rotation and fill
                // color; bounds are computed once, here.
                var rc = new RawContour { Pts = g, Src = shp, Rot = rot, Rgb = rgb };
                rc.ComputeBounds();
                _raw.Add(rc);
            }
        }

        public bool Recognize()
        {
            if (_raw.Count == 0) { Message = "请先选中转曲文字"; return false; }

            // 一个范围里含着几段独立文字（分属不同位置）时，分别识别再拼起来——
            // 不然 OCR 会把中间空出来的区域也吐成空格
            if (Roots.Count > 1)
            {
                var all = new List<Glyph>();
                var parts = new List<string>();
                bool anyOk = false;
                int okCount = 0, failCount = 0;
                for (int i = 0; i < Roots.Count; i++)
                {
                    // Roots without a matching _rootRaw entry are treated as empty and skipped.
                    var raw = i < _rootRaw.Count ? _rootRaw[i] : new List<RawContour>();
                    if (raw.Count == 0) continue;
                    // 这一段只认它自己的轮廓（RecognizeCore 读 Glyphs / Text / Message）
                    _raw = raw;
                    bool ok = false;
                    try { ok = RecognizeCore(); }
                    catch (Exception ex) { Message = "识别出错：" + ex.Message; }
                    // 失败的这一段单独略过，别牵连整组（选区里有描边线/图形也会产出少量轮廓）
                    if (!ok) { failCount++; continue; }
                    okCount++;
                    anyOk = true;
                    // Indexes are renumbered over the combined list, e.g. with 3 glyphs already
                    // kept, the next root's first glyph gets Index 3.
                    foreach (var gl in Glyphs) { gl.Index = all.Count; all.Add(gl); }
                    // Only successful roots add text, and segments are joined with no separator.
                    if (Text != null && Text.Length > 0) parts.Add(Text);
                }
                if (all.Count == 0)
                {
                    Message = "这个范围里没能识别出文字（" + failCount + " 个对象）";
                    return false;
                }
                Glyphs = all;
                Text = "";
                foreach (var pt in parts) Text += pt;
                BuildLines();
                Message = "识别完成 · " + okCount + " 段文字" + (failCount > 0 ? "（" + failCount + " 段失败）" : "");
                OcrOk = anyOk;
                return true;
            }
            return RecognizeCore();
        }

        bool RecognizeCore()
        {
            Message = "正在识别文字…";
            double rot = DominantRot(_raw);

            // 先拼字形单元，再按字形的朝向找排列方向
            var cells = Cells(_raw);
            bool tall = IsTall(cells, rot);

            // ── 竖排 ──
            if (ForceVertical || tall || Math.Abs(NormRot(rot)) > 45)
            {
                // This path is taken when vertical layout is forced, the cells are tall, or the
                // normalized rotation is beyond ±45; a rotation-only case passes false as the
                // third argument.
                try { return RecognizeReflow(cells, rot, ForceVertical || tall); }
                catch (Exception ex)
                {
                    Message = "竖排识别失败：" + ex.Message;
                    // The '?' fallback text has one character per geometric glyph, so Text and
                    // Glyphs keep the same length.
                    Glyphs = GroupByGeometry(_raw);
                    Text = new string('?', Glyphs.Count);
                    return false;
                }
            }

            // ── 横排：整段一起识别，识别结果的顺序就是阅读顺序 ──
            Dir = 0;
            try { Strip = BuildStrip(_raw); }
            catch (Exception ex) { Strip = null; Message = "渲染字形失败：" + ex.Message; }
            if (Strip == null) { Message = "渲染字形失败，选区里可能有异常对象"; return false; }

            OcrResult res;
            try { res = OcrClient.Recognize(Strip, OcrLang); }
            catch (Exception ex) { Message = "OCR 调用失败：" + ex.Message; return false; }
            // The OCR status and engine are stored even when the call failed.
            OcrOk = res.Ok; OcrEngine = res.Engine;
            if (!res.Ok || res.Words.Count == 0)
            {
                Message = res.Ok ? "没有识别到文字，请手动填写内容" : res.Error;
                Glyphs = GroupByGeometry(_raw);
                Text = new string('?', Glyphs.Count);
                return false;
            }

            try
            {
                // OCR word boxes decide how contours are split into glyphs; if that throws, the
                // geometric glyphs are used unsorted.
                Glyphs = GroupByWords(_raw, res.Words);
                SortGlyphs(Glyphs);
            }
            catch (Exception ex) { Message = "切分字形失败：" + ex.Message; Glyphs = GroupByGeometry(_raw); }

            // Space glyphs are inserted before Text is built, so spaces become part of the text.
            InsertSpaceGlyphs();

            // Each glyph adds exactly one character: an empty Char becomes '?', and a longer one
            // is cut to its first character.
            Text = ""; foreach (var gl in Glyphs) Text += gl.Char == null || gl.Char.Length == 0 ? "?" : gl.Char.Substring(0, 1);
            MatchFonts();
            BuildLines();
            Message = "识别完成";
            return true;
        }

        void MatchFonts()
        {
            Message = "正在比对字体…";
            // The per-glyph matches run in parallel; each iteration here changes only its own
            // glyph.
            System.Threading.Tasks.Parallel.For(0, Glyphs.Count, i =>
            {
                var g = Glyphs[i];
                // Blank, whitespace and '?' glyphs get no font match.
                if (string.IsNullOrEmpty(g.Char) || g.Char == "?" || g.Char.Trim().Length == 0) return;
                if (g.Char.Length > 1) g.Char = g.Char.Substring(0, 1);
                FontMatcher.Match(g);
            });
            // Parallel.For has returned by this point, so ResolveAll sees every glyph's match
            // result.
            FontMatcher.ResolveAll(Glyphs);

            if (SingleFont)
            {
                var votes = new Dictionary<string, int>();
                var scoreSum = new Dictionary<string, float>();
                foreach (var g in Glyphs)
                {
                    if (string.IsNullOrEmpty(g.Char) || g.Char.Trim().Length == 0 || string.IsNullOrEmpty(g.FontName)) continue;
                    votes[g.FontName] = (votes.ContainsKey(g.FontName) ? votes[g.FontName] : 0) + 1;
                    scoreSum[g.FontName] = (scoreSum.ContainsKey(g.FontName) ? scoreSum[g.FontName] : 0f) + g.Score;
                }
                string best = null; float bestAvg = -1f;
                foreach (var kv in votes)
                {
                    float avg = scoreSum[kv.Key] / kv.Value;
                    // The font with the most votes wins, and a tie goes to the higher average
                    // score, e.g. A with 3 votes at 0.7 against B with 3 votes at 0.8 picks B.
                    if (kv.Value > (best == null ? -1 : votes[best]) || (kv.Value == (best == null ? -1 : votes[best]) && avg > bestAvg)) { best = kv.Key; bestAvg = avg; }
                }
                if (!string.IsNullOrEmpty(best))
                {
                    bool bold = false, italic = false;
                    // Bold and italic are copied from the first glyph that already uses the
                    // winning font.
                    foreach (var g in Glyphs) if (g.FontName == best) { bold = g.Bold; italic = g.Italic; break; }
                    foreach (var g in Glyphs)
                        if (!string.IsNullOrEmpty(g.Char) && g.Char.Trim().Length != 0)
                        { g.FontName = best; g.Bold = bold; g.Italic = italic; }
                }
            }

            foreach (var g in Glyphs)
            {
                try { g.UsedFontName = FontMatcher.DescribeFont(g.FontName, g.Bold, g.Italic); }
                catch { }
                // A score below 0.6 marks the font as only the closest match, not a good one.
                g.FontMissing = g.Score < 0.6f;   // 没找到够像的字体，只是"最接近的"
            }
        }

        static bool IsCjkChar(char c)
        {
            // Any character at or above U+2E80 counts as CJK or full-width.
            return (c >= 0x2e80);   // CJK、日文、全角符号
        }
    }

}
