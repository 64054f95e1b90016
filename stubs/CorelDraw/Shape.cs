// Stand-in for CorelDRAW's Shape, Text / Story, Fill and Color objects: CorelDRAW is the host program
// and can't be had here. The geometry is real: text is laid out from its story with System.Drawing
// (the size in points is the document unit, y grows upward), its box is the layout box and its ink
// the glyph outlines; ConvertToCurves keeps those outlines as curves.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace CorelDraw
{
    public class Shape
    {
        readonly Document _doc;
        internal Shapes Parent;
        Text _text;
        GraphicsPath _outline = new GraphicsPath();   // local outline, y up
        RectangleF? _box;                             // local layout box of a text
        readonly Matrix _m = new Matrix();            // local → document

        internal Shape(Document doc, Text text, double left, double bottom)
        {
            _doc = doc;
            _m.Translate((float)left, (float)bottom);
            if (text != null) { _text = text; text.Story.Owner = this; Relayout(); }
        }

        public Shapes Shapes { get; } = new Shapes();
        // cdrCurveShape 3, cdrTextShape 6, cdrGroupShape 7
        public int Type { get { return Shapes.Count > 0 ? 7 : (_text != null ? 6 : 3); } }
        public Text Text { get { return _text; } }
        public Curve Curve { get { return _text == null && Shapes.Count == 0 ? new Curve(Outline()) : null; } }
        public Fill Fill { get; } = new Fill();
        public bool Visible { get; set; } = true;
        public double RotationAngle { get; private set; }

        public bool Selected
        {
            get { return _doc.Selection.Contains(this); }
            set { _doc.Selection.Remove(this); if (value) _doc.Selection.Add(this); }
        }

        public double LeftX { get { return Bounds().Left; } set { Transform(new Matrix(1, 0, 0, 1, (float)(value - LeftX), 0)); } }
        public double RightX { get { return Bounds().Right; } }
        public double BottomY { get { return Bounds().Top; } set { Transform(new Matrix(1, 0, 0, 1, 0, (float)(value - BottomY))); } }
        public double TopY { get { return Bounds().Bottom; } }

        // Turns the shape counter-clockwise about the centre of its box.
        public void Rotate(double angle)
        {
            RectangleF b = Bounds();
            var r = new Matrix();
            r.RotateAt((float)angle, new PointF(b.X + b.Width / 2, b.Y + b.Height / 2));
            Transform(r);
            RotationAngle = ((RotationAngle + angle) % 360 + 360) % 360;
        }

        public void Delete()
        {
            if (Parent != null) Parent.List.Remove(this);
            _doc.Selection.Remove(this);
        }

        public void ConvertToCurves()
        {
            _text = null;
            _box = null;
        }

        internal void Relayout()
        {
            RectangleF box;
            _outline = _text.Story.Layout(out box);
            _box = box;
        }

        void Transform(Matrix t)
        {
            if (Shapes.Count > 0) { foreach (Shape s in Shapes.List) s.Transform(t); return; }
            _m.Multiply(t, MatrixOrder.Append);
        }

        // The outline in document coordinates.
        GraphicsPath Outline()
        {
            var p = (GraphicsPath)_outline.Clone();
            p.Transform(_m);
            return p;
        }

        // A text's bounds are its layout box, a curve's the extent of its outline; y grows upward,
        // so Top of the RectangleF is the bottom edge.
        RectangleF Bounds()
        {
            if (Shapes.Count > 0)
            {
                RectangleF u = Shapes.List[0].Bounds();
                foreach (Shape s in Shapes.List) u = RectangleF.Union(u, s.Bounds());
                return u;
            }
            PointF[] pts;
            if (_box != null)
            {
                RectangleF b = _box.Value;
                pts = new[] { new PointF(b.Left, b.Top), new PointF(b.Right, b.Top), new PointF(b.Right, b.Bottom), new PointF(b.Left, b.Bottom) };
                _m.TransformPoints(pts);
            }
            else
            {
                using (GraphicsPath p = Outline()) { p.Flatten(null, 0.05f); pts = p.PointCount > 0 ? p.PathPoints : new PointF[1]; }
            }
            float l = float.MaxValue, r = float.MinValue, bt = float.MaxValue, t = float.MinValue;
            foreach (PointF q in pts) { l = Math.Min(l, q.X); r = Math.Max(r, q.X); bt = Math.Min(bt, q.Y); t = Math.Max(t, q.Y); }
            return RectangleF.FromLTRB(l, bt, r, t);
        }
    }

    public class Text
    {
        internal Text(string text, SizeF? frame) { Story = new Story { Text = text ?? "", Frame = frame }; }
        public Story Story { get; }
    }

    // The text's characters and their font; setting any of them lays the text out again in place.
    public class Story
    {
        internal Shape Owner;
        internal SizeF? Frame;   // a paragraph text's frame; null for artistic text
        string _text = "", _font = "Arial";
        float _size = 24;
        int _bold, _italic;

        public string Text { get { return _text; } set { _text = value ?? ""; Changed(); } }
        public string Font { get { return _font; } set { _font = value; Changed(); } }
        public float Size { get { return _size; } set { _size = value; Changed(); } }
        public int Bold { get { return _bold; } set { _bold = value; Changed(); } }
        public int Italic { get { return _italic; } set { _italic = value; Changed(); } }

        void Changed() { if (Owner != null) Owner.Relayout(); }

        // Glyph outlines with the box's bottom-left at the origin, y up. A family that isn't
        // installed falls back to an installed one, as CorelDRAW substitutes.
        internal GraphicsPath Layout(out RectangleF box)
        {
            FontFamily fam;
            try { fam = new FontFamily(_font); } catch (ArgumentException) { fam = FontFamily.GenericSansSerif; }
            FontStyle st = (_bold != 0 ? FontStyle.Bold : 0) | (_italic != 0 ? FontStyle.Italic : 0);
            if (!fam.IsStyleAvailable(st)) st = FontStyle.Regular;
            string s = _text.Replace("\r\n", "\n").Replace('\r', '\n');
            StringFormat fmt = StringFormat.GenericTypographic;
            var path = new GraphicsPath(FillMode.Alternate);
            float w, h;
            if (Frame != null)
            {
                w = Frame.Value.Width; h = Frame.Value.Height;
                path.AddString(s, fam, (int)st, _size, new RectangleF(0, 0, w, float.MaxValue / 4), fmt);
            }
            else
            {
                string[] lines = s.Split('\n');
                h = lines.Length * _size * fam.GetLineSpacing(st) / fam.GetEmHeight(st);
                w = 0;
                using (var bmp = new Bitmap(1, 1))
                using (Graphics g = Graphics.FromImage(bmp))
                using (var f = new System.Drawing.Font(fam, _size, st, GraphicsUnit.Pixel))
                {
                    g.PageUnit = GraphicsUnit.Pixel;
                    foreach (string ln in lines) w = Math.Max(w, g.MeasureString(ln, f, PointF.Empty, fmt).Width);
                }
                path.AddString(s, fam, (int)st, _size, PointF.Empty, fmt);
            }
            path.Transform(new Matrix(1, 0, 0, -1, 0, h));
            box = new RectangleF(0, 0, w, h);
            return path;
        }
    }

    public class Fill
    {
        public Fill() { UniformColor = new Color(this); }
        // 0 none, 1 uniform; a new shape is filled black
        public int Type { get; internal set; } = 1;
        public Color UniformColor { get; }
        public void ApplyUniformFill(Color color) { UniformColor.RGBValue = color.RGBValue; }
    }

    public class Color
    {
        readonly Fill _fill;
        int _rgb;
        internal Color(Fill fill) { _fill = fill; }
        public int RGBValue { get { return _rgb; } set { _rgb = value; _fill.Type = 1; } }
    }
}
