/*
 * Part of Job that holds the user's option switches and collects curve outlines from CorelDRAW.
 * Clear empties the recognition results and disposes the strip image. RefreshSelection rebuilds
 * Roots (source objects), _rootRaw (one contour list per root) and _raw (all contours flattened)
 * from the selection, the active page or every page, depending on Scope. Message always ends up
 * describing the outcome.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace GalviVan
{
    public partial class Job
    {
        public bool OcrOk;           // 这次识字有没有成功（决定导出时有没有文字层可用）
        /// <summary>
        /// Clear disposes this bitmap and sets it to null, so any other reference to it is dead
        /// afterwards.
        /// </summary>
        public Bitmap Strip;
        public int Dir;              // 0 还不知道 1 竖排 2 横排
        public int Scope;            // 0 选中的对象 1 当前页面 2 整篇文档
        public bool ForceVertical;   // 左下角开关：往竖排靠
        public bool SingleFont;      // 左下角开关：所有字都用同一个字体
        public bool KeepSpaces;      // 左下角开关：字与字之间的间距留下来
        public bool CjkLatinSpace;   // 左下角开关：中文和英文 / 数字之间自动留空一格
        public int SpacingMode;      // 左下角开关：字间距 0=关闭  1=视深度分层  2=按红线位置
        public bool HideOriginals;   // 评估一下：导出的这份，照着原来那篇再出一份、把素材盖住
        public bool ParagraphMode;   // 左下角开关：段落模式（同段落所有行自动对齐到同一个字体大小）

        public void Clear()
        {
            Glyphs = new List<Glyph>();
            Roots = new List<object>();
            _raw = new List<RawContour>();
            _rootRaw = new List<List<RawContour>>();
            Lines = new List<TextLine>();
            Text = "";
            Message = "";
            Dir = 0;
            if (Strip != null) { Strip.Dispose(); Strip = null; }
        }

        // 重新去取一遍当前场景的文字，等于撤销所有手动改的细节（按这次选中的范围取）
        public bool RefreshSelection()
        {
            // Every early false return leaves the lists empty and only Message set.
            Message = "";
            Glyphs = new List<Glyph>();
            _raw = new List<RawContour>();
            Roots = new List<object>();
            _rootRaw = new List<List<RawContour>>();

            if (!Cdr.Connect()) { Message = "没有检测到 CorelDRAW"; return false; }
            dynamic doc = Cdr.Doc;
            if (doc == null) { Message = "没有打开的文档"; return false; }

            // Only 1 and 2 take the page path; 0 or any other value reads the selection.
            if (Scope == 1 || Scope == 2)
            {
                // Counts only pages actually collected, so skipped pages don't shift the index
                // passed to CollectPage.
                int pages = 0;
                if (Scope == 1)
                {
                    dynamic ap = null;
                    try { ap = doc.ActivePage; } catch { }
                    if (ap == null) { Message = "取不到当前页面"; return false; }
                    CollectPage(ap, 0);
                    pages = 1;
                }
                else
                {
                    // If the count can't be read it becomes 0, the loop is skipped, and the run
                    // ends with the no-curves message.
                    int cnt = Cdr.Try<int>(() => (int)doc.Pages.Count, 0);
                    for (int i = 1; i <= cnt; i++)
                    {
                        dynamic pg = null;
                        try { pg = doc.Pages.Item(i); } catch { continue; }
                        if (pg == null) continue;
                        CollectPage(pg, pages);
                        pages++;
                    }
                }
                // Flattened in root order, e.g. roots with 3 and 5 contours give 8 entries.
                _raw = new List<RawContour>();
                foreach (var rr in _rootRaw) _raw.AddRange(rr);
                if (_raw.Count == 0) { Message = "这个范围里没有可识别的转曲曲线"; return false; }
                Message = (Scope == 1 ? "当前页面" : ("整篇文档 " + pages + " 页")) + " · " + Roots.Count + " 个对象 / " + _raw.Count + " 条轮廓";
                return true;
            }
            dynamic sel = null;
            try { sel = doc.SelectionRange; } catch { }
            // COM collections are 1-based, hence i from 1 to n.
            int n = sel == null ? 0 : Cdr.Try<int>(() => (int)sel.Count, 0);
            if (n == 0) { Message = "请在画布上选中转曲的文字"; return false; }

            for (int i = 1; i <= n; i++)
            {
                dynamic s = null;
                try { s = sel.Item(i); } catch { continue; }
                if (s == null) continue;
                Roots.Add(s);
                var rl = new List<RawContour>();
                // Pointing _raw at a fresh list keeps this object's contours apart, so rl holds
                // only what was collected for s.
                _raw = rl;                          // 落在这个对象这份，给这个字用
                CollectContours(s, 0);
                _rootRaw.Add(rl);
            }

            // A new list, not rl, so AddRange doesn't grow the last root's own list.
            _raw = new List<RawContour>();
            foreach (var rr in _rootRaw) _raw.AddRange(rr);     // 全部合在一起，给识字看
            if (_raw.Count == 0) { Message = "选中的对象里没有可识别的曲线"; return false; }

            Message = "已选 " + Roots.Count + " 个对象 / " + _raw.Count + " 条轮廓";
            return true;
        }
    }
}
