/*
 * Merges the selected text shapes of the open document into one artistic text object. It reads
 * each selected item's story text and coordinates, sorts them into rows top to bottom and left to
 * right, and joins their texts. The new text goes on the active layer with the first shape's font,
 * size and uniform fill, and then the originals are hidden or deleted. The returned string is a
 * status message, and merged becomes 1 only once the new text exists.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GalviVan {
    public partial class Job {
        /// <summary>
        /// 合并所选 —— 把选中的多段文字按从上到下、从左到右的顺序合并为一段美术字。
        /// </summary>
        public string MergeSelected(out int merged) {
            merged = 0;
            dynamic doc = Cdr.Doc;
            if (doc == null) return "没有打开的文档";
            dynamic sel = null;
            try { sel = doc.SelectionRange; } catch {}
            // Selection items are 1-based, so Count is also the last valid index.
            int count = sel == null ? 0 : Cdr.Try(() => (int)sel.Count, 0);
            if (count < 2) return "请选中至少两段可编辑文字";

            // 收集：文字对象 + 文本 + 坐标（按下标 1..Count，1 基）
            var shapes = new List<object>();
            var texts = new List<string>();
            var topYs = new List<double>();
            var leftXs = new List<double>();
            var botYs = new List<double>();
            for (int i = 1; i <= count; i++) {
                dynamic s = null;
                try { s = sel.Item(i); } catch { continue; }
                if (s == null) continue;
                string t = "";
                // 取 Text.Story.Text；取不到就不是文字对象
                try { t = Convert.ToString(s.Text.Story.Text); } catch { continue; }
                double ty = 0, lx = 0, by = 0;
                try {
                    ty = (double)s.TopY;
                    lx = (double)s.LeftX;
                    by = (double)s.BottomY;
                } catch {}
                shapes.Add(s);
                // Line breaks are removed so the merged result is a single line, and null text
                // becomes empty.
                texts.Add((t ?? "").Replace("\r", "").Replace("\n", ""));
                topYs.Add(ty); leftXs.Add(lx); botYs.Add(by);
            }
            // Checked again because skipped items can leave fewer than two texts.
            if (shapes.Count < 2) return "选中的对象里只有一段文字";

            // 排序：从上往下；顶边相差超过 0.5 = 另一行；同一行从左往右
            for (int i = 0; i < shapes.Count; i++) {
                for (int j = i + 1; j < shapes.Count; j++) {
                    bool swap;
                    // Tops within 0.5 count as one row. For example, tops 10.0 and 10.3 are
                    // ordered by LeftX, while tops 10 and 12 put the larger TopY, 12, first.
                    if (Math.Abs(topYs[i] - topYs[j]) > 0.5) {
                        swap = topYs[j] > topYs[i];
                    } else {
                        swap = leftXs[j] < leftXs[i];
                    }
                    if (swap) {
                        // All five lists swap together so each index keeps describing the same
                        // shape.
                        object ts = shapes[i]; shapes[i] = shapes[j]; shapes[j] = ts;
                        string tt = texts[i]; texts[i] = texts[j]; texts[j] = tt;
                        double u = topYs[i]; topYs[i] = topYs[j]; topYs[j] = u;
                        u = leftXs[i]; leftXs[i] = leftXs[j]; leftXs[j] = u;
                        u = botYs[i]; botYs[i] = botYs[j]; botYs[j] = u;
                    }
                }
            }

            // 拼合文字
            string combined = "";
            // Texts are joined with no separator.
            foreach (string t in texts) combined += t;

            // 字体、字号取最上面那段的
            dynamic tr = shapes[0];
            string font = "";
            float fontSize = 24f;
            try { font = Convert.ToString(tr.Text.Story.Font); } catch {}
            // The size falls back to 24 when it cannot be read.
            try { fontSize = Cdr.Try(() => (float)tr.Text.Story.Size, 24f); } catch {}

            // 当前图层
            dynamic lay = null;
            try { lay = doc.ActiveLayer; } catch {}
            if (lay == null) return "取不到当前图层";

            dynamic merged0 = null;
            try {
                // 在首段的左下角新建美术字，再设字体和字号
                merged0 = lay.CreateArtisticText(leftXs[0], botYs[0], combined);
                dynamic story = merged0.Text.Story;
                if (!string.IsNullOrEmpty(font)) { try { story.Font = font; } catch {} }
                try { story.Size = fontSize; } catch {}

                // 填充：沿用首段的均匀填充色
                try {
                    dynamic donor = tr.Fill;
                    merged0.Fill.ApplyUniformFill(donor.UniformColor);
                } catch {}
            } catch (Exception ex) {
                // Returning here leaves all the original shapes untouched.
                return "合并失败：" + ex.Message;
            }

            // 旧文字藏起来 / 删掉
            try {
                foreach (object s in shapes) {
                    try {
                        dynamic oo = s;
                        // Errors are caught per shape, so one failure does not stop the rest from
                        // being hidden or deleted.
                        if (HideOriginals) oo.Visible = false;
                        else oo.Delete();
                    } catch {}
                }
                doc.ClearSelection();
                // 选中合并后的对象
                try { merged0.Selected = true; } catch {}
            } catch {}
            // Set even if hiding, deleting or reselecting failed.
            merged = 1;
            return "已把 " + shapes.Count + " 段合并为 1 段文字";
        }
    }
}
