/*
 * Declares the state fields of the partial Job class: glyphs, roots, lines and text results,
 * private contour lists, and a static cache of ink bounds.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Web.Script.Serialization;
using Bitmap = System.Drawing.Bitmap;

namespace GalviVan {
  public partial class Job {
    public List<Glyph> Glyphs = new List<Glyph>();
    public List<object> Roots = new List<object>();
    /// <summary>
    /// These start as empty strings, not null.
    /// </summary>
    public string Text = "", OcrEngine = "", Message = "", OcrLang = "";
    public List<TextLine> Lines = new List<TextLine>();
    List<RawContour> _raw = new List<RawContour>();
    List<List<RawContour>> _rootRaw = new List<List<RawContour>>();
    class Ink { public double ObjL, ObjB, ObjR, ObjT, InL, InB, InR, InT, InH; }
    /// <summary>
    /// Static, so every Job instance shares this cache.
    /// </summary>
    static Dictionary<string, Ink> _inkCache = new Dictionary<string, Ink>();
  }
}
