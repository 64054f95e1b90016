using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using GalviVan;
using Xunit;

// The tests share Cdr's connection and the process environment (PATH, XDG_DATA_HOME): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalviVan.Tests
{
    static class Support
    {
        // A new temp folder as Mono's LocalApplicationData, so no test touches the user's own files.
        public static string FreshDataHome()
        {
            string d = Path.Combine(Path.GetTempPath(), "galvivan-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", d);
            return d;
        }

        // Hands the CorelDRAW stand-in to Cdr as a running CorelDRAW is found (there is no COM here).
        public static CorelDraw.Document NewDocument()
        {
            var app = new CorelDraw.Application();
            typeof(Cdr).GetField("_app", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, app);
            return app.CreateDocument();
        }

        // Text as a user has it on the canvas: converted to curves and selected.
        public static CorelDraw.Shape Curves(CorelDraw.Document doc, double left, double bottom, string text, string font, float size = 60)
        {
            CorelDraw.Shape s = Text(doc, left, bottom, text, font, size);
            s.ConvertToCurves();
            s.Selected = true;
            return s;
        }

        public static CorelDraw.Shape Text(CorelDraw.Document doc, double left, double bottom, string text, string font, float size = 60)
        {
            CorelDraw.Shape s = doc.ActiveLayer.CreateArtisticText(left, bottom, text);
            s.Text.Story.Font = font;
            s.Text.Story.Size = size;
            return s;
        }

        // Recognize ends in font matching, which reads cmap through WPF: under Mono that is the one
        // exception let through, after Text and Glyphs are set.
        public static void Recognize(Job job)
        {
            Exception ex = Record.Exception(() => job.Recognize());
            if (ex == null) return;
            Assert.All(Assert.IsType<AggregateException>(ex).Flatten().InnerExceptions,
                e => Assert.Contains("PresentationCore", Assert.IsType<FileNotFoundException>(e).FileName));
        }

        // Serves each request from handler on 127.0.0.1 until disposed.
        public sealed class Server : IDisposable
        {
            readonly HttpListener _l = new HttpListener();
            public readonly string Url;
            public int Hits;

            public Server(Func<string, byte[]> handler)
            {
                int port = 0;
                var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
                Url = "http://127.0.0.1:" + port + "/";
                _l.Prefixes.Add(Url);
                _l.Start();
                new Thread(() =>
                {
                    while (_l.IsListening)
                    {
                        HttpListenerContext c;
                        try { c = _l.GetContext(); } catch { return; }
                        Interlocked.Increment(ref Hits);
                        byte[] body = handler(c.Request.Url.AbsolutePath);
                        if (body == null) c.Response.StatusCode = 404;
                        else c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    }
                }) { IsBackground = true }.Start();
            }

            public void Dispose() { _l.Close(); }
        }
    }
}
