/*
 * Connects to CorelDRAW over COM and turns the shapes in the current selection into Glyph objects
 * that hold flattened outline points. ReadSelection walks the selection and ReadShape recurses
 * into groups. For each leaf shape, ReadGlyph collects its subpaths through FlattenSubPath and
 * fills in bounds, rotation and fill colour. The glyphs are then sorted into reading order and
 * numbered. Every member shares the cached application object, which App connects on first use,
 * and almost every COM access falls back to a default or skips the item instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace GalviVan {
    // 通过 CorelDRAW 的自动化接口读取选区里的轮廓点。
    public static class Cdr {
        /// <summary>
        /// Cached COM application object; Connect clears it when the liveness probe fails.
        /// </summary>
        private static object _app;
        public static bool IsConnected { get { return _app != null && Alive(_app); } }

        public static dynamic App {
            get {
                if (_app == null) Connect();
                // May still be null if Connect found nothing; this getter only checks for null,
                // not liveness.
                return _app;
            }
        }

        /// <summary>
        /// Reading Documents.Count forces a round trip to the COM server, and any exception, for
        /// example after the program has closed, counts as dead.
        /// </summary>
        private static bool Alive(dynamic app) {
            try { return (int)app.Documents.Count >= 0; } catch { return false; }
        }

        public static bool Connect() {
            if (_app != null && Alive(_app)) return true;
            _app = null;
            // Tried in order; the first entry that attaches or starts and then answers
            // Documents.Count becomes the cached application.
            string[] progs = { "CorelDRAW.Application.27", "CorelDRAW.Application.26", "CorelDRAW.Application.25",
                               "CorelDRAW.Application.24", "CorelDRAW.Application.23", "CorelDRAW.Application.22",
                               "CorelDRAW.Application.21", "CorelDRAW.Application" };
            foreach (string p in progs) {
                object o = null;
                // A running instance is preferred, and only if attaching fails is a new one
                // created; throwOnError true sends an unregistered ProgID into the catch.
                try { o = Marshal.GetActiveObject(p); } catch { o = null; }
                if (o == null) {
                    try {
                        Type t = Type.GetTypeFromProgID(p, true);
                        if (t != null) o = Activator.CreateInstance(t);
                    } catch { o = null; }
                }
                if (o != null) {
                    try {
                        dynamic d = o;
                        d.Visible = true;
                        if ((int)d.Documents.Count >= 0) { _app = o; return true; }
                    } catch { }
                }
            }
            // Every candidate failed, so _app stays null.
            return false;
        }

        public static dynamic Doc {
            get {
                try {
                    // When App is null or has no active document, the exception is caught and the
                    // property yields null.
                    dynamic d = App.ActiveDocument;
                    if (d != null) return d;
                } catch { }
                return null;
            }
        }

        /// <summary>
        /// Returns f() or dflt if f throws anything.
        /// </summary>
        public static T Try<T>(Func<T> f, T dflt) {
            try { return f(); } catch { return dflt; }
        }

        // 读取 CorelDRAW 选区里转曲后的文字（递归处理组合里的子图形）
        public static List<Glyph> ReadSelection(out string message) {
            var glyphs = new List<Glyph>();
            message = "";
            dynamic doc = Doc;
            if (doc == null) { message = "没有打开的文档"; return glyphs; }
            dynamic sel = null;
            try { sel = doc.SelectionRange; } catch { }
            if (sel == null) { message = "请在画布上选中转曲文字"; return glyphs; }
            // COM collections are indexed from 1 to Count inclusive.
            int n = (int)sel.Count;
            if (n == 0) { message = "请在画布上选中转曲文字"; return glyphs; }
            for (int i = 1; i <= n; i++) {
                dynamic shp = null;
                try { shp = sel.Item(i); } catch { continue; }
                if (shp != null) ReadShape(shp, glyphs, 0);
            }
            if (glyphs.Count == 0) { message = "选中的对象里没有可识别的曲线"; return glyphs; }
            // Glyphs whose vertical centres differ by at most 0.55 of the taller height count as
            // one line and are ordered by L; otherwise the larger centre Y comes first. Example:
            // heights 10 and 8, centres 50 and 45: dy 5 <= 5.5, same line, so ordered left to
            // right; centres 50 and 40: dy 10 > 5.5, the one at 50 sorts first.
            glyphs.Sort((a, b) => {
                double dy = (a.Top + a.Bottom) / 2 - (b.Top + b.Bottom) / 2;
                if (Math.Abs(dy) <= Math.Max(a.Height, b.Height) * 0.55) {
                    double dx = a.L - b.L;
                    return dx < 0 ? -1 : (dx > 0 ? 1 : 0);
                }
                return dy > 0 ? -1 : 1;
            });
            // Index records the position after sorting.
            for (int k = 0; k < glyphs.Count; k++) glyphs[k].Index = k;
            message = "";
            return glyphs;
        }

        public static void ReadShape(dynamic shp, List<Glyph> glyphs, int depth) {
            // Depth starts at 0 from ReadSelection, so anything nested deeper than this is
            // silently dropped.
            if (depth > 6) return;
            // 组合 / 图层内的图形：递归
            int children = Try<int>(() => (int)shp.Shapes.Count, 0);
            // A failed Shapes.Count counts as no children, so the shape is read as a leaf; a shape
            // that has children is never read as a glyph itself.
            if (children > 0) {
                for (int i = 1; i <= children; i++) {
                    dynamic ch = null;
                    try { ch = shp.Shapes.Item(i); } catch { continue; }
                    if (ch != null) ReadShape(ch, glyphs, depth + 1);
                }
                return;
            }
            // 未转曲的文字对象跳过
            if (Try<int>(() => shp.Text == null ? 0 : 1, 0) == 1) return;
            // If reading Text threw, Try returned 0 and the shape still reaches this point.
            Glyph g = ReadGlyph(shp);
            if (g != null) glyphs.Add(g);
        }

        // 提取一个（转曲后的）字形的轮廓
        public static List<PointF[]> ReadContours(dynamic shp) {
            // Same subpath loop as ReadGlyph, but failures give an empty or partial list instead
            // of null; subpaths with fewer than three points are dropped.
            var contours = new List<PointF[]>();
            try {
                dynamic cu = shp.Curve;
                int n = (int)cu.SubPaths.Count;
                for (int s = 1; s <= n; s++) {
                    dynamic sp = null;
                    try { sp = cu.SubPaths.Item(s); } catch { continue; }
                    PointF[] pts = FlattenSubPath(sp);
                    if (pts != null && pts.Length >= 3) contours.Add(pts);
                }
            } catch { return contours; }
            return contours;
        }

        private static Glyph ReadGlyph(dynamic shp) {
            var contours = new List<PointF[]>();
            try {
                dynamic cu = shp.Curve;
                int n = (int)cu.SubPaths.Count;
                // A shape with no Curve throws inside this try and yields null, so it is skipped.
                if (n <= 0) return null;
                for (int s = 1; s <= n; s++) {
                    dynamic sp = null;
                    try { sp = cu.SubPaths.Item(s); } catch { continue; }
                    PointF[] pts = FlattenSubPath(sp);
                    if (pts != null && pts.Length >= 3) contours.Add(pts);
                }
            } catch { return null; }
            if (contours.Count == 0) return null;

            var g = new Glyph();
            g.Contours = contours;
            g.Src = shp;
            // Sentinel defaults mark failed reads; any sentinel, or a non-positive Width or
            // Height, replaces all four bounds with the extent of the contour points.
            g.L = Try<double>(() => (double)shp.LeftX, double.MaxValue);
            g.R = Try<double>(() => (double)shp.RightX, double.MinValue);
            g.Top = Try<double>(() => (double)shp.TopY, double.MinValue);
            g.Bottom = Try<double>(() => (double)shp.BottomY, double.MaxValue);
            g.Rotation = Try<double>(() => (double)shp.RotationAngle, 0.0);
            // 用轮廓点坐标兜底
            double bl = double.MaxValue, br = double.MinValue, bb = double.MaxValue, bt = double.MinValue;
            foreach (var c in contours)
                foreach (var p in c) {
                    if (p.X < bl) bl = p.X; if (p.X > br) br = p.X;
                    if (p.Y < bb) bb = p.Y; if (p.Y > bt) bt = p.Y;
                }
            if (g.L == double.MaxValue || g.R == double.MinValue || g.Top == double.MinValue || g.Bottom == double.MaxValue ||
                g.Width <= 0 || g.Height <= 0) {
                g.L = bl; g.R = br; g.Bottom = bb; g.Top = bt;
            }
            // A fill type of 0 or any read failure gives -1; otherwise the uniform colour's
            // RGBValue.
            g.Rgb = Try<int>(() => { if ((int)shp.Fill.Type == 0) return -1; return (int)shp.Fill.UniformColor.RGBValue; }, -1);
            return g;
        }

        /// <summary>
        /// Throws when a position cannot be read; NodePosSafe handles that.
        /// </summary>
        private static PointF NodePos(dynamic node) {
            double x = (double)node.PositionX;
            double y = (double)node.PositionY;
            return new PointF((float)x, (float)y);
        }

        // 把一个 SubPath（线段链）近似成折线点列
        private static PointF[] FlattenSubPath(dynamic sp) {
            var pts = new List<PointF>();
            try {
                int segCount = (int)sp.Segments.Count;
                // NaN means there is no previous end yet; after that, each segment's start reuses
                // the previous end, which keeps the chain continuous.
                PointF last = new PointF(float.NaN, float.NaN);
                for (int si = 1; si <= segCount; si++) {
                    dynamic seg = null;
                    try { seg = sp.Segments.Item(si); } catch { continue; }
                    // If Type cannot be read, the default 2 sends the segment down the
                    // straight-line branch.
                    int sType = Try<int>(() => (int)seg.Type, 2); // 1=curve
                    PointF start = !float.IsNaN(last.X) ? last : NodePosSafe(seg.StartNode);
                    PointF end = NodePosSafe(seg.EndNode);
                    last = end;
                    // The start point is added only before the first segment, since every later
                    // start is the previous end already in the list.
                    if (pts.Count == 0) AddIfFinite(pts, start);
                    if (sType == 1) {
                        // A missing control point defaults to its segment end, which flattens the
                        // curve toward a straight line.
                        double c1x = Try<double>(() => (double)seg.StartingControlPointX, start.X);
                        double c1y = Try<double>(() => (double)seg.StartingControlPointY, start.Y);
                        double c2x = Try<double>(() => (double)seg.EndingControlPointX, end.X);
                        double c2y = Try<double>(() => (double)seg.EndingControlPointY, end.Y);
                        PointF ctl1 = new PointF((float)c1x, (float)c1y);
                        PointF ctl2 = new PointF((float)c2x, (float)c2y);
                        // Samples t = 0.1 to 1.0, skipping t = 0 because the start is already
                        // present; at t = 1, mt is 0, so the tenth point equals end exactly.
                        const int steps = 10;
                        for (int k = 1; k <= steps; k++) {
                            float t = k / (float)steps;
                            float mt = 1 - t;
                            float bx = mt * mt * mt * start.X + 3 * mt * mt * t * ctl1.X + 3 * mt * t * t * ctl2.X + t * t * t * end.X;
                            float by = mt * mt * mt * start.Y + 3 * mt * mt * t * ctl1.Y + 3 * mt * t * t * ctl2.Y + t * t * t * end.Y;
                            AddIfFinite(pts, new PointF(bx, by));
                        }
                    } else {
                        AddIfFinite(pts, end);
                    }
                }
                // For a closed subpath, a final point within 1e-6 of the first is removed so the
                // closing vertex appears once.
                bool closed = Try<bool>(() => (bool)sp.Closed, false);
                if (pts.Count > 2 && closed) {
                    PointF first = pts[0];
                    PointF lastPt = pts[pts.Count - 1];
                    if (Math.Abs(first.X - lastPt.X) < 1e-6 && Math.Abs(first.Y - lastPt.Y) < 1e-6) pts.RemoveAt(pts.Count - 1);
                }
            } catch { }
            // If an exception occurs partway through, the points gathered so far are still
            // returned.
            return pts.ToArray();
        }

        private static void AddIfFinite(List<PointF> pts, PointF p) {
            if (float.IsNaN(p.X) || float.IsNaN(p.Y) || float.IsInfinity(p.X) || float.IsInfinity(p.Y)) return;
            // Besides NaN and infinities, coordinates beyond 1e7 in magnitude are also skipped.
            if (Math.Abs(p.X) > 1e7 || Math.Abs(p.Y) > 1e7) return;
            pts.Add(p);
        }
        private static PointF NodePosSafe(dynamic node) {
            // An unreadable node becomes the origin, which is then used as a real point.
            try { return NodePos(node); } catch { return new PointF(0, 0); }
        }
    }
}
