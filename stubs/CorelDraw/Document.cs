// Stand-in for CorelDRAW's automation objects (Application, Document, Page, Layer, shape collections):
// CorelDRAW is the host program and can't be had here. Only the members the add-in calls, plus
// AddPages / Activate for tests that lay out a document of several pages.
using System.Collections.Generic;

namespace CorelDraw
{
    public class Application
    {
        public bool Visible { get; set; }
        public Items<Document> Documents { get; } = new Items<Document>(new List<Document>());
        public Document ActiveDocument { get; internal set; }

        public Document CreateDocument()
        {
            var d = new Document(this);
            Documents.List.Add(d);
            ActiveDocument = d;
            return d;
        }
    }

    // A 1-based collection, as CorelDRAW's are.
    public class Items<T>
    {
        internal readonly List<T> List;
        internal Items(List<T> list) { List = list; }
        public int Count { get { return List.Count; } }
        public T Item(int index) { return List[index - 1]; }
    }

    public class Document
    {
        readonly Application _app;
        internal readonly List<Page> PageList = new List<Page>();
        internal readonly List<Shape> Selection = new List<Shape>();

        internal Document(Application app) { _app = app; ActivePage = AddPages(1); }

        public Page ActivePage { get; internal set; }
        public Layer ActiveLayer { get { return ActivePage.Layer; } }
        public Items<Page> Pages { get { return new Items<Page>(PageList); } }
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

    public class Shapes : Items<Shape>
    {
        internal Shapes() : base(new List<Shape>()) { }

        internal Shape Add(Shape s) { List.Add(s); s.Parent = this; return s; }
    }

    public class ShapeRange : Items<Shape>
    {
        readonly Document _doc;
        internal ShapeRange(Document doc, List<Shape> list) : base(list) { _doc = doc; }

        // The grouped shapes leave their parents; the new group goes on the first one's layer and becomes the selection.
        public Shape Group()
        {
            Shapes owner = List[0].Parent;
            var g = new Shape(_doc, null, 0, 0);
            foreach (Shape s in List) { s.Parent.List.Remove(s); g.Shapes.Add(s); }
            owner.Add(g);
            _doc.Selection.Clear();
            _doc.Selection.Add(g);
            return g;
        }
    }
}
