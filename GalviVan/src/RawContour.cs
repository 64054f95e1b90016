/*
 * Holds one outline read from a shape: its points, a y-up bounding box filled by ComputeBounds,
 * and the matching pixel box on the strip image.
 */
using System.Drawing;

namespace GalviVan
{
    // 一个形状的一圈轮廓（Job.CollectContours 读出）：点列 + 包围框 + 在条带图上的像素框
    public class RawContour
    {
        public PointF[] Pts;
        public object Src;                 // 它来自的那个形状
        public double Rot;
        public int Rgb = -1;
        public double L, R, B, T;          // 包围框，y 朝上
        public float Sx, SEx, Sy, SEy;     // 条带图上的像素框（Job.BuildStrip 写入）

        public double Cx { get { return (L + R) / 2; } }
        public double Cy { get { return (B + T) / 2; } }
        public double Height { get { return T - B; } }

        /// <summary>
        /// Must run after Pts is set, because Cx, Cy and Height read these fields; no points gives
        /// an all-zero box.
        /// </summary>
        public void ComputeBounds()
        {
            if (Pts == null || Pts.Length == 0) { L = R = B = T = 0; return; }
            L = B = double.MaxValue; R = T = double.MinValue;
            foreach (PointF p in Pts)
            {
                if (p.X < L) L = p.X; if (p.X > R) R = p.X;
                if (p.Y < B) B = p.Y; if (p.Y > T) T = p.Y;
            }
        }
    }
}
