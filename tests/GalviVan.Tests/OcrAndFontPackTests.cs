/*
 * Checks OcrClient.Recognize against an installed Tesseract on rendered text, and its message when
 * Tesseract is missing. It also runs FontPack.InstallPack against a local Support.Server. The
 * tests need the WenQuanYi Micro Hei and DejaVu Sans fonts on the machine.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using Xunit;

namespace GalviVan.Tests
{
    public class OcrAndFontPackTests
    {
        /// <summary>
        /// Renders text as a filled, anti-aliased black path with a 100-pixel em on white, so the
        /// ink is far taller than InkRows and Recognize must shrink it.
        /// </summary>
        static Bitmap Draw(string text)
        {
            var bmp = new Bitmap(1100, 200);
            using (Graphics g = Graphics.FromImage(bmp))
            using (var path = new GraphicsPath())
            {
                g.Clear(Color.White);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                path.AddString(text, new FontFamily("WenQuanYi Micro Hei"), 0, 100f, new PointF(26, 26), StringFormat.GenericTypographic);
                g.FillPath(Brushes.Black, path);
            }
            return bmp;
        }

        [Fact]
        public void Recognize_reads_the_strip_with_boxes_in_reading_order()
        {
            using (Bitmap bmp = Draw("秋季新品 OCR 2026"))
            {
                OcrResult r = OcrClient.Recognize(bmp, "");
                Assert.True(r.Ok, r.Error);
                Assert.Equal("Tesseract", r.Engine);
                // Whitespace is dropped before comparing because Recognize puts spaces between
                // hOCR words; Words holds single characters with no spaces.
                Assert.Equal("秋季新品OCR2026", string.Concat(r.Text.Where(c => !char.IsWhiteSpace(c))));
                Assert.Equal("秋季新品OCR2026", string.Concat(r.Words.Select(w => w.Text)));
                foreach (OcrWord w in r.Words)
                    Assert.True(w.X >= 0 && w.Y >= 0 && w.X + w.W <= bmp.Width && w.Y + w.H <= bmp.Height && w.W > 0 && w.H > 0);
                // Centres increase strictly, so the characters come back left to right.
                for (int i = 1; i < r.Words.Count; i++) Assert.True(r.Words[i].Cx > r.Words[i - 1].Cx);
            }
        }

        [Fact]
        public void Recognize_without_tesseract_says_so()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // With PATH pointing at the temp folder, tesseract cannot be found and Process.Start
            // throws; PATH is restored in finally.
            Environment.SetEnvironmentVariable("PATH", Path.GetTempPath());
            try
            {
                using (Bitmap bmp = Draw("OCR"))
                {
                    OcrResult r = OcrClient.Recognize(bmp, "en-US");
                    Assert.False(r.Ok);
                    Assert.Contains("Tesseract", r.Error);
                }
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [Fact]
        public void InstallPack_falls_back_to_the_next_url_and_keeps_what_it_has()
        {
            Support.FreshDataHome();
            byte[] font = File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
            string addon = Path.Combine(Path.GetTempPath(), "galvivan-addon-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(addon);
            // An empty add-in folder has no list.
            Assert.Contains("没有找到字体清单", FontPack.InstallPack(addon, null));

            // Any path other than /font.ttf gets null, so the first URL, dead.ttf, fails and the
            // install falls back to the second.
            using (var server = new Support.Server(p => p == "/font.ttf" ? font : null))
            {
                File.WriteAllText(Path.Combine(addon, "字体包.json"),
                    "[{\"Name\":\"测试体\",\"File\":\"Test-Regular.ttf\",\"Urls\":[\"" + server.Url + "dead.ttf\",\"" + server.Url + "font.ttf\"]}]");
                var said = new System.Collections.Generic.List<string>();
                string msg = FontPack.InstallPack(addon, said.Add);
                Assert.Equal("字体包：新装 1 款，已有 0 款", msg);
                Assert.Contains(said, s => s.Contains("下载失败"));
                Assert.Equal(font, File.ReadAllBytes(Path.Combine(FontPack.CacheDir(), "Test-Regular.ttf")));

                int hits = server.Hits;
                Assert.Equal("字体包：新装 0 款，已有 1 款", FontPack.InstallPack(addon, null));
                // A second run finds the cached file and makes no request, so the hit count is
                // unchanged.
                Assert.Equal(hits, server.Hits);
            }
        }
    }
}
