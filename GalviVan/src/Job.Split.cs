/*
 * Splits each selected text shape into one artistic-text object per character, placed at x
 * positions from CharPositions on the source's bottom edge and given its font, size and fill
 * colour when those can be read. A source that yields at least one letter is then hidden or
 * deleted, depending on HideOriginals. The new shapes become the selection and are grouped when
 * there are several. The return value is a status message, and count holds the letters made.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Web.Script.Serialization;

namespace GalviVan
{
    public partial class Job
    {
        public string SplitSelected(out int count)
        {
            count = 0;
            dynamic doc = Cdr.Doc;
            if (doc == null) return "没有打开的文档";
            dynamic sel = null;
            try { sel = doc.SelectionRange; } catch { }
            // Selection items are indexed from 1, so the loop below runs 1..selCount.
            int selCount = (sel == null) ? 0 : Cdr.Try(() => (int)sel.Count, 0);
            if (selCount < 1) return "请先选中一段可编辑文字";
            dynamic layer = null;
            try { layer = doc.ActiveLayer; } catch { }
            if (layer == null) return "取不到当前图层";
            List<object> created = new List<object>();
            for (int idx = 1; idx <= selCount; idx++)
            {
                dynamic shp = null;
                try { shp = sel.Item(idx); } catch { continue; }
                if (shp == null) continue;
                string text = "";
                try { text = Convert.ToString(shp.Text.Story.Text); } catch { continue; }
                if (text == null) continue;
                // Line breaks are stripped before the length check and before positions are
                // computed, so positions[k] lines up with text[k]; a single-character shape is
                // skipped.
                text = text.Replace("\r", "").Replace("\n", "");
                if (text.Length < 2) continue;
                string fontName = "";
                float fontSize = 24f;
                // -1 marks an unread colour and is never applied (see the check before setting
                // RGBValue).
                int color = -1;
                try { fontName = Convert.ToString(shp.Text.Story.Font); } catch { }
                try { fontSize = Cdr.Try(() => (float)shp.Text.Story.Size, 24f); } catch { }
                try { color = Cdr.Try(() => (int)shp.Fill.UniformColor.RGBValue, -1); } catch { }
                double left = 0, bottom = 0, right = 0;
                try
                {
                    left = (double)shp.LeftX;
                    bottom = (double)shp.BottomY;
                    right = (double)shp.RightX;
                }
                catch { }
                double[] positions = CharPositions(text, fontName, fontSize, left, right);
                int made = 0;
                for (int k = 0; k < text.Length; k++)
                {
                    string letter = text.Substring(k, 1);
                    // Spaces and tabs create nothing but keep their index, so "A B" places letters
                    // at positions[0] and positions[2].
                    if (letter == " " || letter == "\t") continue;
                    try
                    {
                        dynamic shape = layer.CreateArtisticText(positions[k], bottom, letter);
                        dynamic story = shape.Text.Story;
                        if (!string.IsNullOrEmpty(fontName)) { try { story.Font = fontName; } catch { } }
                        try { story.Size = fontSize; } catch { }
                        if (color >= 0) { try { shape.Fill.UniformColor.RGBValue = color; } catch { } }
                        created.Add(shape);
                        made++;
                    }
                    catch { }
                }
                // Originals are kept untouched when no letter was created, so a failed split loses
                // no text.
                if (made <= 0) continue;
                try { if (HideOriginals) { shp.Visible = false; } else { shp.Delete(); } } catch { }
                count += made;
            }
            if (count == 0) return "没拆出字来（请确认选中的是可编辑文字）";
            try
            {
                doc.ClearSelection();
                foreach (object item in created) { try { dynamic obj = item; obj.Selected = true; } catch { } }
                // Only more than one created shape is grouped.
                if (created.Count > 1) doc.SelectionRange.Group();
            }
            catch { }
            return "已拆成 " + count + " 个单字对象";
        }
    }
}
