/*
 * Turns raw contours into glyphs and prepares per-character data for them. Contours are sorted
 * left to right and grouped into one glyph while each next contour starts no further than 16% of
 * the median contour height past the furthest right edge seen so far. Glyphs are then ordered by
 * row, higher vertical centre first, then left to right, and renumbered. Ink bounds come from a
 * temporary text object that is measured, converted to curves, measured again and deleted, with
 * results cached per font, style and character.
 */
using System;
using System.Collections.Generic;
using System.Windows;
namespace GalviVan
{
    public partial class Job
    {
        static List<Glyph> GroupByGeometry(List<RawContour> raw)
        {
            var items = new List<RawContour>(raw);
            items.Sort((a, b) => a.Cx.CompareTo(b.Cx));
            var hs = new List<double>();
            foreach (var c in items) if (c.Height > 0) hs.Add(c.Height);
            hs.Sort();
            // Upper median: heights 2, 4, 6, 8 give index 2, so 6; with no positive height it
            // falls back to 1.0.
            double med = hs.Count > 0 ? hs[hs.Count / 2] : 1.0;
            double gap = med * 0.16;
            var glyphs = new List<Glyph>();
            var group = new List<RawContour>();
            double maxR = double.MinValue;
            foreach (var c in items)
            {
                // maxR is never reset, so it covers every earlier contour, not only the current
                // group; with med 10 the gap is 1.6, so L 12.0 after maxR 10.0 starts a new glyph.
                if (group.Count > 0 && c.L - maxR > gap)
                {
                    glyphs.Add(MakeGlyph(group));
                    group = new List<RawContour>();
                }
                group.Add(c);
                if (c.R > maxR) maxR = c.R;
            }
            if (group.Count > 0) glyphs.Add(MakeGlyph(group));
            return glyphs;
        }

        static void SortGlyphs(List<Glyph> glyphs)
        {
            glyphs.Sort((a, b) =>
            {
                double rowH = Math.Max(a.Height, b.Height);
                if (rowH <= 0) rowH = 1.0;
                double dt = ((a.Top + a.Bottom) / 2.0) - ((b.Top + b.Bottom) / 2.0);
                // Centres more than 55% of the taller height apart count as different rows;
                // heights 10 and 8 give a threshold of 5.5.
                if (Math.Abs(dt) > rowH * 0.55) return dt > 0 ? -1 : 1;
                if (a.L < b.L) return -1;
                if (a.L > b.L) return 1;
                return 0;
            });
            // Index then matches the sorted position.
            for (int i = 0; i < glyphs.Count; i++) GlyphsIndex(glyphs, i);
        }

        static void GlyphsIndex(List<Glyph> glyphs, int i)
        {
            glyphs[i].Index = i;
        }

        /// <summary>
        /// Returns the most frequent non-empty font name, or an empty string when none is set; on a
        /// tie the first name reached keeps the lead.
        /// </summary>
        string MajorFont()
        {
            var cnt = new Dictionary<string, int>();
            foreach (var g in Glyphs)
            {
                if (string.IsNullOrEmpty(g.FontName)) continue;
                if (cnt.ContainsKey(g.FontName)) cnt[g.FontName]++; else cnt[g.FontName] = 1;
            }
            string best = "";
            int bestN = 0;
            foreach (var kv in cnt)
                if (kv.Value > bestN) { bestN = kv.Value; best = kv.Key; }
            return best;
        }

        static string GlyphChar(Glyph g, string clean, int i, bool byGlyph)
        {
            string ch = null;
            // A "?" in the cleaned text counts as unknown, so the glyph's own character is used
            // instead.
            if (!byGlyph && i < clean.Length) ch = clean.Substring(i, 1);
            if (ch == "?" || string.IsNullOrEmpty(ch))
                if (g.Char != null && g.Char.Length > 0 && g.Char != "?") ch = g.Char;
            if (string.IsNullOrEmpty(ch)) ch = "?";
            if (ch.Length > 1) ch = ch.Substring(0, 1);
            return ch;
        }

        static Ink InkMetrics(dynamic layer, string ch, string font, bool bold, bool italic)
        {
            if (string.IsNullOrEmpty(ch)) return null;
            // Example key: "Arial|b-|A".
            string key = font + "|" + (bold ? "b" : "-") + (italic ? "i" : "-") + "|" + ch;
            Ink cached;
            if (_inkCache.TryGetValue(key, out cached)) return cached;
            dynamic tmp = null;
            Ink ink = null;
            try
            {
                tmp = layer.CreateArtisticText(0, 0, ch);
                dynamic s = tmp.Text;
                dynamic t = s.Story;
                if (!string.IsNullOrEmpty(font)) { try { t.Font = font; } catch { } }
                try { if (bold) t.Bold = 1; } catch { }
                try { if (italic) t.Italic = 1; } catch { }
                try { t.Size = 100.0f; } catch { }
                ink = new Ink();
                ink.ObjL = (double)tmp.LeftX; ink.ObjB = (double)tmp.BottomY;
                ink.ObjR = (double)tmp.RightX; ink.ObjT = (double)tmp.TopY;
                // Up to two conversion attempts; if both fail, the second bounds are still read
                // from the text object.
                int tries = 0; while (tries < 2) { try { tmp.ConvertToCurves(); break; } catch { tries++; } }
                ink.InL = (double)tmp.LeftX; ink.InB = (double)tmp.BottomY;
                ink.InR = (double)tmp.RightX; ink.InT = (double)tmp.TopY;
                ink.InH = ink.InT - ink.InB;
            }
            catch { ink = null; }
            finally
            {
                if (tmp != null) { try { tmp.Delete(); } catch { } }
            }
            // Results with curve height of 0.1 or less are not cached and get measured again on
            // the next call.
            if (ink != null && ink.InH > 0.1) _inkCache[key] = ink;
            return ink;
        }
    }
}
