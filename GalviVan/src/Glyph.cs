/*
 * Plain data holders for glyph and text-line data. A Glyph stores polyline contours, box bounds,
 * style flags, a rectangle and centre on a strip image, and per-family scores. A TextLine groups
 * Glyphs with line-level text, font, style and enable flag, plus a list of LineFontCandidate
 * entries. The only logic is the two derived size properties of Glyph.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GalviVan
{
    // 单个字形的数据：轮廓 + 包围框 + 旋转与字体信息
    public class Glyph
    {
        public List<PointF[]> Contours = new List<PointF[]>();   // 字符轮廓（折线近似）
        public double L, R, Top, Bottom;                          // 包围框
        public double Rotation;                                   // 额外旋转
        /// <summary>
        /// Computed as R minus L on each read, so it goes negative if R is less than L.
        /// </summary>
        public double Width { get { return R - L; } }
        /// <summary>
        /// Computed as Top minus Bottom, so it is positive only when Top holds the larger value.
        /// </summary>
        public double Height { get { return Top - Bottom; } }
        public double Rot;
        public object Src;
        public int Index;
        public bool Bold;
        public bool Italic;
        public float Score;
        public bool FontMissing;
        // 该字在条带图上的矩形与中心
        public int StripX, StripY, StripW, StripH;
        public int StripCx, StripCy;
        /// <summary>
        /// Starts at -1 rather than 0 until a value is assigned.
        /// </summary>
        public int Rgb = -1;
        public string Char = "";
        public string FontName = "";
        public string UsedFontName = "";
        public Dictionary<string, float> FamilyScores = new Dictionary<string, float>();
    }

    // 单行候选字体
    public class LineFontCandidate
    {
        public string Key = "";
        public string Caption = "";
        public string Family = "";
        public bool Bold;
        public bool Italic;
        public float Score;
    }

    // 一个文字行：包围框、字符序列与行级字体设置
    public class TextLine
    {
        public List<Glyph> Glyphs = new List<Glyph>();   // 已排字素
        public double L, R, Top, Bottom;
        public string Text = "";
        public string FontName = "";

        /// <summary>
        /// Lines start enabled by default.
        /// </summary>
        public bool Enabled = true;
        public bool Bold, Italic, FontMissing;
        public float Score;

        public List<LineFontCandidate> Candidates = new List<LineFontCandidate>();
    }
}
