/*
 * Walks a page's shapes by 1-based index, skipping unreadable or invisible ones; each kept shape
 * goes into Roots with a fresh contour list in _rootRaw, keeping both lists index-aligned.
 */
using System;
using System.Collections.Generic;

namespace GalviVan
{
    public partial class Job
    {
        void CollectPage(dynamic page, int pageIndex)
        {
            dynamic shapes = null;
            try { shapes = page.Shapes; }
            catch { return; }
            int n = Cdr.Try(() => (int)shapes.Count, 0);
            for (int i = 1; i <= n; i++)
            {
                dynamic shp = null;
                try { shp = shapes.Item(i); }
                catch { continue; }
                if (shp == null) continue;
                // If Visible cannot be read, the shape is kept rather than skipped.
                try { if (!(bool)shp.Visible) continue; } catch { }
                Roots.Add(shp);
                var raws = new List<RawContour>();
                _raw = raws;
                CollectContours(shp, 0);
                _rootRaw.Add(raws);
            }
        }
    }
}
