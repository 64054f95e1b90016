// Stand-in for CorelDRAW's Curve, SubPath, Segment and Node objects: CorelDRAW is the host program
// and can't be had here. A curve's subpaths are read from the shape's outline (lines and Béziers).
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace CorelDraw
{
    /// <summary>
    /// Walks a GraphicsPath's points by type: a start opens a subpath, a line point adds a line
    /// segment, Bézier points go three at a time into one curve segment, and a close flag closes
    /// the subpath, adding a line back to its start if needed.
    /// </summary>
    public class Curve
    {
        internal Curve(GraphicsPath path)
        {
            var list = new List<SubPath>();
            PointF[] pts = path.PointCount > 0 ? path.PathPoints : new PointF[0];
            byte[] types = path.PointCount > 0 ? path.PathTypes : new byte[0];
            SubPath cur = null;
            PointF start = PointF.Empty, last = PointF.Empty;
            for (int i = 0; i < pts.Length; i++)
            {
                int t = types[i] & 7;
                if (t == 0) { cur = new SubPath(); list.Add(cur); start = last = pts[i]; }
                else if (t == 1) { cur.Add(new Segment(last, last, pts[i], pts[i], 0)); last = pts[i]; }
                else { cur.Add(new Segment(last, pts[i], pts[i + 1], pts[i + 2], 1)); i += 2; last = pts[i]; }
                // A closed subpath ends on its first node.
                if ((types[i] & 0x80) != 0)
                {
                    cur.Closed = true;
                    if (last != start) cur.Add(new Segment(last, last, start, start, 0));
                    last = start;
                }
            }
            SubPaths = new Items<SubPath>(list);
        }

        public Items<SubPath> SubPaths { get; }
    }

    public class SubPath
    {
        readonly List<Segment> _segs = new List<Segment>();
        public bool Closed { get; internal set; }
        public Items<Segment> Segments { get { return new Items<Segment>(_segs); } }
        internal void Add(Segment s) { _segs.Add(s); }
    }

    // Type 1 is a Bézier curve, 0 a line.
    public class Segment
    {
        internal Segment(PointF a, PointF c1, PointF c2, PointF b, int type)
        {
            StartNode = new Node(a); EndNode = new Node(b); Type = type;
            StartingControlPointX = c1.X; StartingControlPointY = c1.Y;
            EndingControlPointX = c2.X; EndingControlPointY = c2.Y;
        }

        public int Type { get; }
        public Node StartNode { get; }
        public Node EndNode { get; }
        public double StartingControlPointX { get; }
        public double StartingControlPointY { get; }
        public double EndingControlPointX { get; }
        public double EndingControlPointY { get; }
    }

    public class Node
    {
        internal Node(PointF p) { PositionX = p.X; PositionY = p.Y; }
        public double PositionX { get; }
        public double PositionY { get; }
    }
}
