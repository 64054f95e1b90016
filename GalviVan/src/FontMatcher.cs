/*
 * Picks the installed or user-supplied font that best reproduces each scanned glyph, then settles
 * on one font per page. Candidate family/style pairs are built once under a lock. For each glyph,
 * Match renders the same character from every candidate whose cmap holds it, turns both outlines
 * into centered square bitmaps, and scores them by intersection-over-union: first at 18px for all
 * candidates, then at 56px for the best few. Match leaves a per-glyph font and a table of
 * candidate scores, which ResolveAll reads afterwards over a page's glyphs. All caches are static
 * and shared across threads, and Reset empties them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Threading.Tasks;

namespace GalviVan {
    /// <summary>
    /// Key has the form "family|styleInt". It is the key of FamilyScores and is split on '|' by
    /// ResolveAll, so a family name holding '|' would be split wrongly there.
    /// </summary>
    public class FontCandidate { public string Family; public FontStyle Style; public string Key; public override string ToString(){ return Family + "/" + Style; } }

    public static class FontMatcher {
        // 字体指纹：把候选字体的字形轮廓与扫描件的字形轮廓按同样方式归一化栅格化，再比较重叠度(IoU)。
        private const int COARSE = 18;
        /// <summary>
        /// These are the side lengths in pixels of the square fingerprints. The coarse size scores
        /// every candidate; the fine size rescoring is done only for the coarse leaders.
        /// </summary>
        private const int FINE = 56;
        /// <summary>
        /// This is how many coarse-ranked candidates Match rescans at FINE resolution.
        /// </summary>
        private const int REFINE_TOP = 18;
        /// <summary>
        /// Stays null until BuildCandidates publishes a finished list, and becomes null again after
        /// Reset.
        /// </summary>
        private static List<FontCandidate> _cands;
        /// <summary>
        /// Maps a family name to the GDI+ family that GlyphPath renders from. When names repeat,
        /// the first source found wins.
        /// </summary>
        private static Dictionary<string, FontFamily> _families;
        /// <summary>
        /// Keeps the collections of loaded font files alive while their families are in use for
        /// rendering. Reset disposes them.
        /// </summary>
        private static List<PrivateFontCollection> _private = new List<PrivateFontCollection>();
        // Font files of the private families: WPF finds those only in their own folder.
        private static ConcurrentDictionary<string, string> _fontFiles = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Keyed by "family|style|char". A null value records a failed render, so it is not
        /// retried.
        /// </summary>
        private static ConcurrentDictionary<string, GraphicsPath> _pathCache = new ConcurrentDictionary<string, GraphicsPath>();
        /// <summary>
        /// Guards both the candidate build and Reset.
        /// </summary>
        private static readonly object _lock = new object();
        // 每字体的字符覆盖度（cmap）：
        //  若目标字不在该字体里，渲染出来的是缺字方块(☐)，会造成误匹配。因此只有字体真含该字才参与评比。
        //  用 WPF Typeface.GlyphTypeface.CharacterToGlyphMap 读取，缓存到字典；取不到 cmap 的字体记录下来，不再重试。
        private static ConcurrentDictionary<string, IDictionary<int, ushort>> _cmapCache = new ConcurrentDictionary<string, IDictionary<int, ushort>>();
        /// <summary>
        /// Families whose cmap could not be read. Cmap then returns null at once instead of trying
        /// again.
        /// </summary>
        private static ConcurrentDictionary<string, object> _cmapDone = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Returns the cached map if there is one. Otherwise, for a family loaded from a file, it
        /// builds a WPF family from that file's URI with a "./#name" fragment; for an installed
        /// family it builds one by name. Two threads asking at once may both do the lookup.
        /// </summary>
        private static IDictionary<int, ushort> Cmap(string family) {
            IDictionary<int, ushort> m;
            if (_cmapCache.TryGetValue(family, out m)) return m;
            if (_cmapDone.ContainsKey(family)) return null;
            try {
                string file;
                var ff = _fontFiles.TryGetValue(family, out file)
                    ? new System.Windows.Media.FontFamily(new Uri(file), "./#" + family)
                    : new System.Windows.Media.FontFamily(family);
                // Regular style and weight are used for every lookup, so coverage is judged per
                // family, not per style.
                var tf = new System.Windows.Media.Typeface(ff, System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal);
                System.Windows.Media.GlyphTypeface gt;
                if (tf.TryGetGlyphTypeface(out gt) && gt != null) {
                    m = gt.CharacterToGlyphMap;
                    _cmapCache[family] = m;
                    return m;
                }
            } catch {}
            _cmapDone[family] = true;
            return null;
        }

        /// <summary>
        /// Only one UTF-16 unit is checked. A family with no readable cmap counts as lacking every
        /// character, so it never gets a score.
        /// </summary>
        private static bool HasChar(string family, char ch) {
            var m = Cmap(family);
            return m != null && m.ContainsKey((int)ch);
        }
        /// <summary>
        /// Reading the count forces the candidate list to be built.
        /// </summary>
        public static int CandidateCount { get { BuildCandidates(); return _cands.Count; } }

        /// <summary>
        /// Uses double-checked locking: the fast check outside the lock returns once the list
        /// exists, and the second check inside the lock stops two threads from building it twice.
        /// </summary>
        private static void BuildCandidates(){
            if (_cands != null) return;
            lock(_lock){
                if (_cands != null) return;
                var list = new List<FontCandidate>();
                var fams = new Dictionary<string, FontFamily>();
                FontFamily[] installed;
                // If enumerating the system fonts fails, only fonts from the folders below remain.
                try { installed = new InstalledFontCollection().Families; } catch { installed = new FontFamily[0]; }
                var styles = new[]{ FontStyle.Regular, FontStyle.Bold, FontStyle.Italic, FontStyle.Bold|FontStyle.Italic };
                foreach (var fam in installed){
                    // A name that fails IsCleanName drops the whole family, with all of its
                    // styles.
                    var name = fam.Name; if (string.IsNullOrEmpty(name) || !IsCleanName(name)) continue;
                    fams[name] = fam;
                    foreach (var st in styles){
                        bool ok = false; try { ok = fam.IsStyleAvailable(st); } catch { ok = false; }
                        if (!ok) continue;
                        // Each family yields up to four candidates, one for each of the four
                        // styles it reports as available.
                        list.Add(new FontCandidate { Family = name, Style = st, Key = name + "|" + (int)st });
                    }
                }
                // 用户导入及缓存目录中的字体文件同样参与匹配
                try {
                    var dirs = new List<string>();
                    dirs.Add(FontPack.UserFontDir());
                    dirs.Add(FontPack.CacheDir());
                    foreach (var dir in dirs) {
                        if (!System.IO.Directory.Exists(dir)) continue;
                        // The user folder is scanned before the cache folder, so on a repeated
                        // family name the user's file wins.
                        foreach (var f in System.IO.Directory.GetFiles(dir)) {
                            var ext = System.IO.Path.GetExtension(f).ToLowerInvariant();
                            if (ext != ".ttf" && ext != ".otf" && ext != ".ttc") continue;
                            // A file that fails to load is skipped on its own, without stopping
                            // the scan.
                            try {
                                var pfc = new PrivateFontCollection();
                                pfc.AddFontFile(f);
                                foreach (var fam in pfc.Families) {
                                    var name = fam.Name;
                                    if (string.IsNullOrEmpty(name) || !IsCleanName(name)) continue;
                                    // An installed family, or one already taken from an earlier
                                    // file, keeps precedence over a later file with the same name.
                                    if (fams.ContainsKey(name)) continue;
                                    fams[name] = fam;
                                    // Remembered so that Cmap can open this private family from
                                    // its own file.
                                    _fontFiles[name] = f;
                                    foreach (var st in styles) {
                                        bool ok = false; try { ok = fam.IsStyleAvailable(st); } catch { ok = false; }
                                        if (!ok) continue;
                                        list.Add(new FontCandidate { Family = name, Style = st, Key = name + "|" + (int)st });
                                    }
                                }
                                // The collection is kept even when every family in it was skipped.
                                _private.Add(pfc);
                            } catch {}
                        }
                    }
                } catch {}
                // Published only when complete, so the lock-free check never sees a list still
                // being filled.
                _families = fams;
                _cands = list;
            }
        }
        // 过滤损坏/畸形字体条目(含控制字符或异常字符的名字)
        private static bool IsCleanName(string name){
            // Allowed characters are printable ASCII, CJK ideographs 4E00–9FFF, CJK punctuation,
            // fullwidth forms, Latin letters C0–24F, and the four listed symbols. Any other
            // character rejects the name. For example, "Arial" passes, while a name holding a tab
            // (0x09) fails at the first check.
            foreach (var ch in name){
                if (ch < 0x20) return false;
                if (ch < 0x7F || (ch >= 0x4E00 && ch <= 0x9FFF) || (ch >= 0x3000 && ch <= 0x303F)
                    || (ch >= 0xFF00 && ch <= 0xFFEF) || ch=='©' || ch=='®' || ch=='°' || ch=='·' || (ch>=0xC0 && ch<=0x24F)) { continue; }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Clears every cache and disposes the cached paths and loaded collections. The next call
        /// to any method rebuilds everything lazily.
        /// </summary>
        public static void Reset() { lock(_lock){ _cands=null; _families=null; foreach (var p in _private) p.Dispose(); _private.Clear(); foreach (var gp in _pathCache.Values) if (gp != null) gp.Dispose(); _pathCache.Clear(); _fontFiles.Clear(); _cmapCache.Clear(); _cmapDone.Clear(); } }
        /// <summary>
        /// Builds the candidates and prefills the cmaps of installed families in parallel, so the
        /// first Match skips those WPF lookups. Families loaded from files are not prefilled here.
        /// </summary>
        public static void WarmUp() {
            BuildCandidates();
            try {
                FontFamily[] fams;
                try { fams = new InstalledFontCollection().Families; } catch { return; }
                // Any failure during the parallel prefill is swallowed.
                Parallel.For(0, fams.Length, i => {
                    string name = null;
                    try { name = fams[i].Name; } catch {}
                    if (!string.IsNullOrEmpty(name)) Cmap(name); // 预填该字体的 cmap（线程并发安全的 ConcurrentDictionary）
                    try { Cmap(fams[i].Name); } catch {}
                });
            } catch {}
        }

        // 该字体对某一字符的字形轮廓（复用缓存），用于逐字匹配
        private static GraphicsPath GlyphPath(string family, FontStyle style, char ch) {
            // The character is part of the key, because each glyph outline is cached separately.
            var key = family + "|" + (int)style + "|" + ch;
            GraphicsPath gp;
            if (_pathCache.TryGetValue(key, out gp)) return gp;
            gp = new GraphicsPath();
            try {
                // A family missing from _families throws here. The catch then caches null for this
                // key.
                var ff = _families[family];
                gp.FillMode = FillMode.Alternate;
                // 以 em=100 的字号在原点生成字形轮廓
                gp.AddString(ch.ToString(), ff, (int)style, 100f, new PointF(0f, 0f), StringFormat.GenericTypographic);
                gp.Flatten(new Matrix(), 0.4f);   // 曲线展平，容差 0.4
            } catch { gp.Dispose(); gp = null; }
            // Once the cache passes 6000 entries it is emptied all at once, before the new entry
            // is stored.
            if (_pathCache.Count > 6000) _pathCache.Clear(); // 简易容量控制
            _pathCache[key] = gp;
            return gp;
        }

        // 匹配：粗扫全部候选(18px 指纹)→细化复核(56px)→选字体
        // g.FamilyScores 存每个候选字体的指纹相似度，供 ResolveAll 做页面级字体共识
        public static void Match(Glyph g) {
            // Builds candidates before anything else, because _cands must be non-null below.
            BuildCandidates();
            // Leaves the glyph untouched when there is no character or it is "?". FamilyScores
            // then keeps whatever it held before.
            if (g.Char == null || g.Char.Length == 0 || g.Char == "?") return;
            // Null when the source contours have no extent, which ends the match.
            var srcCoarse = RasterizeGlyph(g, COARSE); if (srcCoarse == null) return;
            var cands = _cands.ToArray();
            var scores = new float[cands.Length];
            // Only the first UTF-16 unit of the text is matched.
            char ch = g.Char[0];
            Parallel.For(0, cands.Length, i => {
                // -1 marks a candidate as excluded, which keeps it apart from a real IoU of 0.
                scores[i] = -1f;
                if (!HasChar(cands[i].Family, ch)) return; // 该字体无此字符：避免渲染成"☐"缺字方块导致误匹配
                var gp = GlyphPath(cands[i].Family, cands[i].Style, ch);
                if (gp == null || gp.PointCount == 0) return;
                var cand = RasterizePath(gp, COARSE); if (cand == null) return;
                var iou = Iou(srcCoarse, cand); scores[i] = iou;
            });
            // 按粗扫分数排序，取前 REFINE_TOP 个候选细化复核
            var order = new List<int>();
            for (int i = 0; i < scores.Length; i++) { if (scores[i] >= 0) order.Add(i); }
            if (order.Count == 0) return;
            // Sorts descending by coarse IoU, so order[0] is the best coarse candidate.
            order.Sort((a,b) => scores[b].CompareTo(scores[a]));
            // ---- 细化：仅对粗扫 top-N 做高倍率复核 ----
            var srcFine = RasterizeGlyph(g, FINE);
            float bestScore = -1f; FontCandidate bestCand = null;
            // 收集 per-family 分数表(>=0.55)：供页面级字体共识使用。
            g.FamilyScores = new Dictionary<string, float>();
            int topN = Math.Min(REFINE_TOP, order.Count);
            for (int t = 0; t < topN; t++){
                int i = order[t];
                var gp = GlyphPath(cands[i].Family, cands[i].Style, ch);
                if (gp == null) continue;
                var cand = RasterizePath(gp, FINE); if (cand == null) continue;
                var fineScore = Iou(srcFine, cand);
                // The comparison is strict, so on equal fine scores the candidate that ranked
                // higher in the coarse pass is kept.
                if (fineScore > bestScore){ bestScore = fineScore; bestCand = cands[i]; }
                if (fineScore >= 0.55f) g.FamilyScores[cands[i].Key] = fineScore;
            }
            // When no candidate gave a fine score, the coarse leader and its coarse score are used
            // instead.
            if (bestCand == null){ bestCand = cands[order[0]]; bestScore = scores[order[0]]; }
            // Font and style are written only at a score of 0.62 or above. Score is written either
            // way, floored at 0.
            if (bestScore >= 0.62f){
                g.FontName = NormalizeFamily(bestCand.Family);
                g.Bold = (bestCand.Style & FontStyle.Bold) != 0;
                g.Italic = (bestCand.Style & FontStyle.Italic) != 0;
            }
            g.Score = bestScore<0?0f:bestScore;
            // 补上粗扫指纹(细化已有的不覆盖)
            for (int i = 0; i < cands.Length; i++) {
                if (scores[i] < 0.55f) continue;
                if (g.FamilyScores.ContainsKey(cands[i].Key)) continue; // 细化的更可靠
                g.FamilyScores[cands[i].Key] = scores[i];
            }
        }

        // 页面级字体共识：汇总所有字符对每个字体的指纹分数，
        // 按分数加权并结合命中次数，选出整页得分最高的字体，
        // 写回 g.FontName/Bold/Italic。
        public static void ResolveAll(List<Glyph> glyphs) {
            // Relies on every glyph having FamilyScores set by Match, since it is read without a
            // null check.
            if (glyphs.Count == 0) return;
            var tally = new Dictionary<string, double>();   // family|style -> 共识得分
            var hits  = new Dictionary<string, int>();
            foreach (var g in glyphs) {
                // The weight grows with the square of the distance above 0.5, and scores over 0.9
                // get 1.5 extra. For example, 0.95 gives 0.45²×100+1.5 = 21.75, 0.6 gives 1.0, and
                // 0.55 gives 0.25.
                foreach (var kv in g.FamilyScores) {
                    // 分数越高权重增长越快；>=0.90 额外加成。
                    double w = (kv.Value - 0.5) * (kv.Value - 0.5) * 100.0   // 0.5→0, 0.9→16
                             + (kv.Value - 0.9 > 0 ? 1.5 : 0);               // ≥0.90 额外加成
                    if (tally.ContainsKey(kv.Key)) tally[kv.Key] += w; else tally[kv.Key] = w;
                    if (hits.ContainsKey(kv.Key)) hits[kv.Key]++; else hits[kv.Key] = 1;
                }
            }
            if (tally.Count == 0) return;
            // 共识得分 = 评分和 × (1 + 0.35 × (命中次数 - 1)) / 字符数
            var ranked = new List<KeyValuePair<string, double>>();
            foreach (var kv in tally) {
                int h = hits.ContainsKey(kv.Key) ? hits[kv.Key] : 1;
                // Each extra hit adds 35 percent. For example, a weight sum of 40 over 3 hits
                // becomes 40×1.7 = 68, and on a page of 10 glyphs that is 6.8. Dividing by the
                // glyph count scales every key equally, so it does not change the ranking.
                double adj = kv.Value * (1.0 + 0.35 * (h - 1));
                double s = adj / glyphs.Count;
                ranked.Add(new KeyValuePair<string, double>(kv.Key, s));
            }
            ranked.Sort((a,b) => b.Value.CompareTo(a.Value));
            if (ranked.Count == 0) return;
            var best = ranked[0].Key;
            double bestS = ranked[0].Value;
            // 近似同分（≥ 最高分 98.5%）时优先带中文名的字体
            double tie = bestS * 0.985;
            // Walks the ranking while scores stay within 98.5% of the top; for a top score of 10.0
            // that means down to 9.85. The first family whose name holds a CJK ideograph replaces
            // the top one. Otherwise the top one stays.
            foreach (var s in ranked) {
                if (s.Value < tie) break;
                var fam = s.Key.Split('|')[0];
                if (HasCJKName(fam)) { best = s.Key; break; }
            }
            var parts = best.Split('|'); var family = parts[0];
            // The number after '|' is the FontStyle value, where Bold is 1 and Italic is 2.
            int style = parts.Length > 1 ? int.Parse(parts[1]) : 0;
            foreach (var g in glyphs) {
                float sc;
                // Only glyphs whose own score for the chosen key is at least 0.62 are rewritten.
                // All others keep their result from Match.
                if (g.FamilyScores.TryGetValue(best, out sc) && sc >= 0.62f) {
                    g.FontName = NormalizeFamily(family);
                    g.Bold = (style & 1) != 0;
                    g.Italic = (style & 2) != 0;
                    g.Score = sc;
                }
            }
        }

        // 英文族名 -> 中文显示名
        private static string NormalizeFamily(string f){
            // Turns a known English family name into the Chinese display name stored in FontName.
            // Any other name passes through unchanged.
            switch (f) {
                case "Microsoft YaHei UI": return "微软雅黑";
                case "Microsoft YaHei": return "微软雅黑";
                case "Microsoft YaHei UI Light": return "微软雅黑 Light";
                case "SimSun": case "NSimSun": return "宋体";
                case "SimHei": return "黑体";
                case "DengXian": return "等线";
                case "FangSong": return "仿宋";
                case "KaiTi": return "楷体";
                case "Microsoft JhengHei UI": case "Microsoft JhengHei": return "微软正黑体";
                default: return f;
            }
        }
        /// <summary>
        /// Only the CJK Unified Ideographs range 4E00–9FFF counts here.
        /// </summary>
        private static bool HasCJKName(string family){
            if (string.IsNullOrEmpty(family)) return false;
            foreach (var ch in family) { if (ch >= 0x4E00 && ch <= 0x9FFF) return true; }
            return false;
        }

        /// <summary>
        /// A cell counts as set when its value is above 0.5. Arrays of different lengths are
        /// compared over the shorter one, and an empty union gives 0. For example, 30 shared cells
        /// out of a union of 40 give 0.75.
        /// </summary>
        private static float Iou(float[] a, float[] b){
            int inter = 0, uni = 0, n = Math.Min(a.Length, b.Length);
            for (int i=0;i<n;i++){ bool pa=a[i]>0.5f, pb=b[i]>0.5f; if(pa||pb)uni++; if(pa&&pb)inter++; }
            return uni==0?0f:(float)inter/uni;
        }

        /// <summary>
        /// Builds the scanned glyph's outline in the same form GlyphPath gives, so the two can be
        /// compared. Contours with fewer than three points are dropped.
        /// </summary>
        private static GraphicsPath BuildSourcePath(Glyph g){
            var gp = new GraphicsPath();
            gp.FillMode = FillMode.Alternate;
            // Brings the rotation into the range -180 to 180. For example, 350 becomes -10, and
            // -200 becomes 160. Turns under 0.5° are ignored; larger ones are undone about the
            // center of the glyph's box.
            double rot = g.Rot % 360.0; if (rot > 180) rot -= 360; if (rot < -180) rot += 360;
            bool hasRot = Math.Abs(rot)>0.5;
            double a = -rot * Math.PI/180.0; double cs=Math.Cos(a), sn=Math.Sin(a);
            double pcx=(g.L+g.R)/2, pcy=(g.Top+g.Bottom)/2;
            foreach (var contour in g.Contours){
                if (contour==null || contour.Length<3) continue;
                var pts = new PointF[contour.Length];
                for (int i=0;i<contour.Length;i++){
                    double x=contour[i].X, y=contour[i].Y;
                    if (hasRot){ double dx=x-pcx, dy=y-pcy; x=pcx + dx*cs - dy*sn; y=pcy + dx*sn + dy*cs; }
                    // Negating Y puts the contours in the same downward-growing orientation as the
                    // GDI+ outlines, so the fingerprints are not mirrored.
                    pts[i]=new PointF((float)x, (float)-y); // y 翻转成向上
                }
                try { gp.AddPolygon(pts); } catch {}
            }
            return gp;
        }

        /// <summary>
        /// The temporary path is disposed once it has been rasterized.
        /// </summary>
        private static float[] RasterizeGlyph(Glyph g, int size){
            var gp = BuildSourcePath(g);
            var arr = RasterizePath(gp, size);
            gp.Dispose();
            return arr;
        }

        // 将矢量路径按居中归一化栅格化为 size×size 指纹(笔画黑=1，背景白=0)
        private static float[] RasterizePath(GraphicsPath gp, int size){
            // Scales the longer side of the outline to 94% of the canvas and centers it. This way
            // only shape and aspect ratio are compared, not position or size. For example, 50×100
            // bounds at size 18 scale by 0.1692, giving about 8.5×16.9 px.
            try {
                var bounds = gp.GetBounds();
                // Returns null for an empty outline, and Match treats that as "no score".
                if (bounds.Width<=0 && bounds.Height<=0) return null;
                float s = Math.Max(bounds.Width, bounds.Height);
                if (s<=0) return null;
                float scale = size * 0.94f / s;   // 字形在画布中 94% 居中(近满铺)
                float ox = size/2f - (bounds.X + bounds.Width/2f)*scale;
                float oy = size/2f - (bounds.Y + bounds.Height/2f)*scale;
                var trg = new GraphicsPath();
                trg.FillMode = gp.FillMode;
                var m = new Matrix(scale,0,0,scale,ox,oy);
                trg.AddPath(gp, false);
                trg.Transform(m); m.Dispose();
                using (var bmp = new Bitmap(size,size,PixelFormat.Format32bppArgb)) {
                    using (var gr = Graphics.FromImage(bmp)){
                        gr.Clear(Color.White);
                        gr.SmoothingMode = SmoothingMode.AntiAlias;
                        // Half-pixel offset places pixel centers at .5, so the anti-aliased fill
                        // lines up with the grid cells.
                        gr.PixelOffsetMode = PixelOffsetMode.Half;
                        using (var b = new SolidBrush(Color.Black)) gr.FillPath(b, trg);
                    }
                    trg.Dispose();
                    var arr = new float[size*size];
                    var data = bmp.LockBits(new Rectangle(0,0,size,size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try {
                        unsafe {
                            byte* root=(byte*)data.Scan0;
                            for (int y=0;y<size;y++){ byte* row=root+y*data.Stride;
                                // Reads the red byte, at offset 2 in GDI+'s BGRA layout. A pixel
                                // counts as ink when its darkness, 255−v, is above 110, that is,
                                // when red is below 145. Partly covered edge pixels can fall on
                                // either side.
                                for (int x=0;x<size;x++){ int v=*(row+x*4+2); arr[y*size+x]=(255-v)>110?1f:0f; } }
                        }
                    } finally {
                        bmp.UnlockBits(data);
                    }
                    return arr;
                }
            } catch { return null; }
        }

        /// <summary>
        /// Appends " Bold" and/or " Italic" to the family name. For example, ("SimSun", true,
        /// false) gives "SimSun Bold". An empty family gives the fixed unknown-font label.
        /// </summary>
        public static string DescribeFont(string family, bool bold, bool italic) {
            if (string.IsNullOrEmpty(family)) return "未知字体";
            var name = family; if (bold) name += " Bold"; if (italic) name += " Italic"; return name;
        }
    }
}
