// Stand-in for CorelDRAW's automation objects (Application, Document, Page, Layer, shape collections):
// CorelDRAW is the host program and can't be had here. Only the members the add-in calls, plus
// AddPages / Activate for tests that lay out a document of several pages.
using System.Collections.Generic;

namespace CorelDraw
{
    public class Application
    {
        public bool Visible { get; set; }
        public Documents Documents { get; } = new Documents();
        public Document ActiveDocument { get; internal set; }

        public Document CreateDocument()
        {
            var d = new Document(this);
            Documents.List.Add(d);
            ActiveDocument = d;
            return d;
        }
    }

    public class Documents
    {
        internal readonly List<Document> List = new List<Document>();
        public int Count { get { return List.Count; } }
    }

    public class Document
    {
        readonly Application _app;
        internal readonly List<Page> PageList = new List<Page>();
        internal readonly List<Shape> Selection = new List<Shape>();

        internal Document(Application app) { _app = app; ActivePage = AddPages(1); }

        public Page ActivePage { get; internal set; }
        public Layer ActiveLayer { get { return ActivePage.Layer; } }
        public Pages Pages { get { return new Pages(PageList); } }
        // A copy, as CorelDRAW's SelectionRange is: deleting a shape doesn't shift the others.
        public ShapeRange SelectionRange { get { return new ShapeRange(this, new List<Shape>(Selection)); } }

        public void ClearSelection() { Selection.Clear(); }

        public void Close()
        {
            _app.Documents.List.Remove(this);
            int n = _app.Documents.List.Count;
            _app.ActiveDocument = n > 0 ? _app.Documents.List[n - 1] : null;
        }

        // Adds pages at the end and returns the first one added.
        public Page AddPages(int count)
        {
            Page first = null;
            for (int i = 0; i < count; i++)
            {
                var p = new Page(this);
                PageList.Add(p);
                if (first == null) first = p;
            }
            return first;
        }
    }

    public class Pages
    {
        readonly List<Page> _list;
        internal Pages(List<Page> list) { _list = list; }
        public int Count { get { return _list.Count; } }
        public Page Item(int index) { return _list[index - 1]; }
    }

    public class Page
    {
        readonly Document _doc;
        internal readonly Layer Layer;
        internal Page(Document doc) { _doc = doc; Layer = new Layer(doc); }
        public Shapes Shapes { get { return Layer.Shapes; } }
        public void Activate() { _doc.ActivePage = this; }
    }

    public class Layer
    {
        readonly Document _doc;
        internal Layer(Document doc) { _doc = doc; }
        public Shapes Shapes { get; } = new Shapes();

        public Shape CreateArtisticText(double left, double bottom, string text)
        {
            return Shapes.Add(new Shape(_doc, new Text(text, null), left, bottom));
        }

        // The frame is the box between the two corners.
        public Shape CreateParagraphText(double x1, double y1, double x2, double y2, string text)
        {
            var frame = new System.Drawing.SizeF((float)System.Math.Abs(x2 - x1), (float)System.Math.Abs(y2 - y1));
            return Shapes.Add(new Shape(_doc, new Text(text, frame), System.Math.Min(x1, x2), System.Math.Min(y1, y2)));
        }
    }

    public class Shapes
    {
        internal readonly List<Shape> List = new List<Shape>();
        public int Count { get { return List.Count; } }
        public Shape Item(int index) { return List[index - 1]; }

        internal Shape Add(Shape s) { List.Add(s); s.Parent = this; return s; }
    }

    public class ShapeRange
    {
        readonly Document _doc;
        readonly List<Shape> _list;
        internal ShapeRange(Document doc, List<Shape> list) { _doc = doc; _list = list; }
        public int Count { get { return _list.Count; } }
        public Shape Item(int index) { return _list[index - 1]; }

        // The new group takes the grouped shapes' place on their layer and becomes the selection.
        public Shape Group()
        {
            Shapes owner = _list[0].Parent;
            var g = new Shape(_doc, null, 0, 0);
            foreach (Shape s in _list) { s.Parent.List.Remove(s); g.Shapes.Add(s); }
            owner.Add(g);
            _doc.Selection.Clear();
            _doc.Selection.Add(g);
            return g;
        }
    }
}
