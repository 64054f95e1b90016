/*
 * Drives Job and Cdr on documents built with Support. The tests cover selection scopes,
 * recognition of text converted to curves, rebuilding glyphs as editable text, merging and
 * splitting text, reading order and font changes. Support.Curves leaves the new shape selected.
 * Most tests then refresh the selection and recognise before the step under test, which Recognized
 * bundles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CorelDraw;
using Xunit;

namespace GalviVan.Tests
{
    // The jobs on the drawing, through Job and Cdr on the CorelDRAW stand-in.
    public class DrawingJobTests
    {
        // DejaVu Serif: the gap rule of InsertSpaceGlyphs reads the narrow "ll" of sans fonts as spaced.
        const string Serif = "DejaVu Serif", Sans = "DejaVu Sans", Cjk = "WenQuanYi Micro Hei";

        /// <summary>
        /// Fails with the job's message when nothing usable is collected, then recognises; it
        /// returns the same job so a test can build and recognise in one expression.
        /// </summary>
        static Job Recognized(Job job)
        {
            Assert.True(job.RefreshSelection(), job.Message);
            Support.Recognize(job);
            return job;
        }

        [Fact]
        public void Recognize_reads_selected_converted_text()
        {
            var doc = Support.NewDocument();
            Support.Curves(doc, 100, 300, "Hello 2026", Serif);
            // KeepSpaces keeps the space as a glyph: nine letters and digits plus one space give
            // the 10 glyphs checked below.
            var job = new Job { KeepSpaces = true };
            Assert.True(job.RefreshSelection(), job.Message);
            // The contour count depends on the font's outlines, so only the shape of the message
            // is checked.
            Assert.Matches("^已选 1 个对象 / [0-9]+ 条轮廓$", job.Message);
            Support.Recognize(job);
            Assert.Equal("Hello 2026", job.Text);
            Assert.Equal(10, job.Glyphs.Count);
            Assert.Equal(0, job.Dir);

            doc = Support.NewDocument();
            Support.Curves(doc, 100, 300, "冬季促销", Cjk);
            // Default settings on Chinese text give one glyph per character.
            job = Recognized(new Job());
            Assert.Equal("冬季促销", job.Text);
            Assert.Equal(4, job.Glyphs.Count);
        }

        [Fact]
        public void Recognize_reflows_a_tall_column_top_to_bottom()
        {
            var doc = Support.NewDocument();
            // The \r breaks stack the four letters into one tall column.
            Support.Curves(doc, 100, 300, "A\rB\rC\rD", Serif);
            var job = new Job();
            Assert.True(job.RefreshSelection(), job.Message);
            job.Recognize();
            Assert.Equal(1, job.Dir);
            // The strip built for the column reads as one run, ABCD, top letter first.
            Assert.Equal("ABCD", OcrClient.Recognize(job.Strip, "").Text);
            // The reflow catches font matching's failure under Mono and falls back to shapes.
            Assert.StartsWith("竖排识别失败：", job.Message);
            Assert.Contains("PresentationCore", job.Message);
        }

        [Fact]
        public void RefreshSelection_collects_the_page_or_the_document()
        {
            var doc = Support.NewDocument();
            int contours = 0;
            // Each text's y is raised ten units per contour already drawn, so C sits above AB;
            // contours ends as the page's total outline count.
            foreach (string t in new[] { "AB", "C" }) contours += Support.Curves(doc, 100, 300 + contours * 10, t, Serif).Curve.SubPaths.Count;
            // The hidden shape is left out of every count below, so the page reports 2 objects,
            // not 3.
            Support.Curves(doc, 100, 100, "HIDDEN", Serif).Visible = false;
            doc.ClearSelection();
            doc.AddPages(1).Activate();
            // D goes on a second page, so only the document scope sees it.
            int second = Support.Curves(doc, 100, 300, "D", Serif).Curve.SubPaths.Count;
            doc.Pages.Item(1).Activate();
            doc.ClearSelection();

            var job = new Job();
            // With the default scope and nothing selected, the refresh fails.
            Assert.False(job.RefreshSelection());
            Assert.Equal("请在画布上选中转曲的文字", job.Message);

            job = new Job { Scope = 1 };
            for (int refresh = 0; refresh < 2; refresh++)   // a refresh takes the page afresh
            {
                Assert.True(job.RefreshSelection(), job.Message);
                Assert.Equal("当前页面 · 2 个对象 / " + contours + " 条轮廓", job.Message);
            }

            job = new Job { Scope = 2 };
            Assert.True(job.RefreshSelection(), job.Message);
            // Scope 2 spans both pages: AB, C and D, with the hidden shape still left out.
            Assert.Equal("整篇文档 2 页 · 3 个对象 / " + (contours + second) + " 条轮廓", job.Message);

            doc.Close();
            // Once the document is closed, the refresh fails even though a scope is set.
            Assert.False(job.RefreshSelection());
            Assert.Equal("没有打开的文档", job.Message);
        }

        [Fact]
        public void Rebuild_puts_one_text_per_glyph_on_the_glyph()
        {
            var doc = Support.NewDocument();
            Shape src = Support.Curves(doc, 100, 300, "OCR\r2026", Serif);
            Job job = Recognized(new Job());
            Assert.Equal("OCR2026", job.Text);
            // BuildLines forms the two lines checked below; ApplyAllFont's last two arguments are
            // bold and italic, as the last test shows.
            job.BuildLines();   // what Recognize does after font matching
            job.ApplyAllFont(Serif, false, false);
            Assert.Equal(2, job.Lines.Count);

            string msg;
            // One text per glyph gives 7 for OCR and 2026; the source stays visible because
            // HideOriginals is off.
            Assert.Equal(7, job.Rebuild(job.Text, true, out msg));
            Assert.Equal("已还原 7 个字", msg);
            Assert.True(src.Visible);
            Assert.Equal(1, doc.SelectionRange.Count);
            // The texts come back as a single selected group, in the order of job.Glyphs.
            Shape group = doc.SelectionRange.Item(1);
            Assert.Equal(7, group.Shapes.Count);
            for (int i = 0; i < 7; i++)
            {
                Shape t = group.Shapes.Item(i + 1);
                Glyph g = job.Glyphs[i];
                Assert.Equal(g.Char, t.Text.Story.Text);
                Assert.Equal(Serif, t.Text.Story.Font);
                t.ConvertToCurves();   // its ink
                // Each edge of the converted text must sit within half a unit of the glyph's box.
                Assert.InRange(t.LeftX - g.L, -0.5, 0.5);
                Assert.InRange(t.BottomY - g.Bottom, -0.5, 0.5);
                Assert.InRange(t.TopY - t.BottomY - g.Height, -0.5, 0.5);
            }

            job.HideOriginals = true;
            // Disabling the second line leaves only O, C and R, and HideOriginals hides the
            // source.
            job.Lines[1].Enabled = false;
            Assert.Equal(3, job.Rebuild(job.Text, false, out msg));
            Assert.Equal(new[] { "O", "C", "R" }, Enumerable.Range(1, 3).Select(i => doc.SelectionRange.Item(1).Shapes.Item(i).Text.Story.Text));
            Assert.False(src.Visible);

            job.HideOriginals = false;
            // The second line is still disabled; with HideOriginals off and the second argument
            // false, the source is no longer on the active layer at all.
            job.Rebuild(job.Text, false, out msg);
            Assert.DoesNotContain(src, Enumerable.Range(1, doc.ActiveLayer.Shapes.Count).Select(i => doc.ActiveLayer.Shapes.Item(i)));
        }

        [Fact]
        public void Rebuild_as_one_run_or_one_paragraph()
        {
            var doc = Support.NewDocument();
            Support.Curves(doc, 100, 300, "OCR\r2026", Serif);
            // With SpacingMode 1 the whole recognised text becomes one shape, with no break
            // between the lines.
            Job job = Recognized(new Job { SpacingMode = 1 });
            job.BuildLines();
            job.ApplyAllFont(Serif, false, false);
            string msg;
            Assert.Equal(1, job.Rebuild(job.Text, true, out msg));
            Shape run = doc.SelectionRange.Item(1);
            Assert.Equal(6, run.Type);
            Assert.Equal("OCR2026", run.Text.Story.Text);
            run.ConvertToCurves();
            // The single shape starts at the first glyph's left edge.
            Assert.InRange(run.LeftX - job.Glyphs[0].L, -0.5, 0.5);

            job.ParagraphMode = true;
            // ParagraphMode gives one paragraph text instead, with the lines separated by \r.
            Assert.Equal(1, job.Rebuild(job.Text, true, out msg));
            Assert.StartsWith("已合成 2 行段落文字", msg);
            Shape para = doc.SelectionRange.Item(1);
            Assert.Equal("OCR\r2026", para.Text.Story.Text);
            Assert.Equal(Serif, para.Text.Story.Font);

            // An unchecked line takes no part in the frame or the size: 2026 at 30 pt over OCR at 60 pt.
            doc = Support.NewDocument();
            Support.Curves(doc, 100, 400, "2026", Serif, 30);
            Support.Curves(doc, 100, 300, "OCR", Serif);
            // The two shapes become one selected group, so one recognition sees both; lines come
            // top first, 2026 above OCR.
            doc.SelectionRange.Group();
            job = Recognized(new Job { ParagraphMode = true });
            job.BuildLines();
            job.ApplyAllFont(Serif, false, false);
            Assert.Equal(new[] { "2026", "OCR" }, job.Lines.Select(l => l.Text));
            job.Lines[0].Enabled = false;
            Assert.Equal(1, job.Rebuild(job.Text, true, out msg));
            para = doc.SelectionRange.Item(1);
            Assert.Equal("OCR", para.Text.Story.Text);
            Assert.InRange(para.Text.Story.Size, 55, 65);
            TextLine ocr = job.Lines[1];
            // Each frame edge matches the OCR line's box within half a unit.
            Assert.Equal(ocr.L, para.LeftX, 0.5);
            Assert.Equal(ocr.R, para.RightX, 0.5);
            Assert.Equal(ocr.Bottom, para.BottomY, 0.5);
            Assert.Equal(ocr.Top, para.TopY, 0.5);
        }

        [Fact]
        public void MergeSelected_joins_texts_in_reading_order()
        {
            var doc = Support.NewDocument();
            Shape ab = Support.Text(doc, 100, 400, "AB", Serif, 30);
            Shape ef = Support.Text(doc, 100, 300, "EF", Sans, 20);
            Shape cd = Support.Text(doc, 300, 400, "CD", Serif, 30);
            // Selecting ef and cd, then dropping cd, leaves one text selected, below the two-text
            // minimum.
            ef.Selected = true; cd.Selected = true;
            int merged;
            cd.Selected = false;
            Assert.Equal("请选中至少两段可编辑文字", new Job().MergeSelected(out merged));
            // AB is selected last, so the merged order cannot come from selection order.
            cd.Selected = true; ab.Selected = true;

            Assert.Equal("已把 3 段合并为 1 段文字", new Job().MergeSelected(out merged));
            Assert.Equal(1, merged);
            Shape m = doc.SelectionRange.Item(1);
            // This is reading order: the top row AB then CD, left to right, then EF below.
            Assert.Equal("ABCDEF", m.Text.Story.Text);
            // Font and size match the top row's Serif at 30 pt, not EF's Sans at 20.
            Assert.Equal(Serif, m.Text.Story.Font);
            Assert.Equal(30f, m.Text.Story.Size);
            Assert.Equal(ab.LeftX, m.LeftX, 3);
            // The three sources are replaced by the merged text, leaving one shape on the layer.
            Assert.Equal(1, doc.ActiveLayer.Shapes.Count);
        }

        [Fact]
        public void SplitSelected_makes_one_object_per_letter()
        {
            var doc = Support.NewDocument();
            Support.Text(doc, 100, 300, "A", Sans).Selected = true;
            int count;
            // A single letter gives nothing to split.
            Assert.Equal("没拆出字来（请确认选中的是可编辑文字）", new Job().SplitSelected(out count));

            doc.ClearSelection();
            Support.Text(doc, 100, 200, "AB C", Sans).Selected = true;
            // The space makes no object of its own, so four characters give three objects in one
            // group.
            Assert.Equal("已拆成 3 个单字对象", new Job().SplitSelected(out count));
            Shape group = doc.SelectionRange.Item(1);
            Assert.Equal(3, group.Shapes.Count);
            Shape a = group.Shapes.Item(1), b = group.Shapes.Item(2), c = group.Shapes.Item(3);
            Assert.Equal("ABC", a.Text.Story.Text + b.Text.Story.Text + c.Text.Story.Text);
            Assert.True(a.LeftX < b.LeftX && b.LeftX < c.LeftX);
            Assert.InRange(c.LeftX - b.RightX, 10, 30);   // the space, about a third of 60 pt
        }

        [Fact]
        public void ReadSelection_gives_curves_in_reading_order()
        {
            var doc = Support.NewDocument();
            string message;
            // An empty document gives an empty list and a message.
            Assert.Empty(Cdr.ReadSelection(out message));
            Assert.Equal("请在画布上选中转曲文字", message);

            Shape c = Support.Curves(doc, 100, 300, "C", Serif);
            Shape b = Support.Curves(doc, 150, 400, "B", Serif);
            // The shapes are created in the order C, B, A, so the order below cannot come from
            // creation order.
            Shape a = Support.Curves(doc, 100, 400, "A", Serif);
            List<Glyph> glyphs = Cdr.ReadSelection(out message);
            Assert.Equal("", message);
            // The top row comes first, left to right (A at x 100, B at x 150), then C below; Index
            // numbers them in that order, and the message is empty on success.
            Assert.Equal(new object[] { a, b, c }, glyphs.Select(g => g.Src));
            Assert.Equal(new[] { 0, 1, 2 }, glyphs.Select(g => g.Index));
        }

        [Fact]
        public void Line_fonts_change_the_letters_and_leave_spaces()
        {
            var doc = Support.NewDocument();
            Support.Curves(doc, 100, 300, "Hello 2026", Serif);
            Job job = Recognized(new Job { KeepSpaces = true });
            job.BuildLines();
            // Single fails unless exactly one space glyph exists, which KeepSpaces provides.
            Glyph space = job.Glyphs.Single(g => g.Char == " ");
            job.ApplyLineFont(0, "黑体", true, false);
            Assert.All(job.Glyphs.Where(g => g != space), g => Assert.True(g.FontName == "黑体" && g.Bold));
            // Applying a font to all lines replaces both flags as well as the font: bold off,
            // italic on.
            job.ApplyAllFont("宋体", false, true);
            Assert.All(job.Glyphs.Where(g => g != space), g => Assert.True(g.FontName == "宋体" && !g.Bold && g.Italic));
            // The space keeps an empty font name through both changes.
            Assert.Equal("", space.FontName);
        }
    }
}
