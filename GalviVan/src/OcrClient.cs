/*
 * Runs Tesseract on a strip image and turns its hOCR output into one OcrWord per character, with
 * each box in the strip's own pixels, plus the recognised text. Recognize first measures the
 * tallest band of ink rows with TallestInkRun and shrinks the strip so that band is at most
 * InkRows high. It pads the result with a white Margin, saves it as a temporary PNG and runs the
 * tesseract command. Each character box is mapped back by subtracting Margin and dividing by the
 * scale. Every failure comes back as an OcrResult with Ok false and an Error message, never as an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace GalviVan
{
    // OCR 认出的一个词：文字 + 条带图上的像素框（y 朝下）
    public class OcrWord
    {
        public string Text = "";
        public float X, Y, W, H;
        public float Cx { get { return X + W / 2; } }
        public float Cy { get { return Y + H / 2; } }
    }

    /// <summary>
    /// Ok is true only when the engine ran and its output was parsed, otherwise Error holds the
    /// reason; Text puts a space between hOCR words and a newline between lines.
    /// </summary>
    public class OcrResult
    {
        public bool Ok;
        public string Engine = "";
        public string Text = "";
        public List<OcrWord> Words = new List<OcrWord>();
        public string Error = "";
    }

    // 条带图 → Tesseract 命令行（hOCR 输出）→ 逐字框与逐行文字
    public static class OcrClient
    {
        // 插件所在目录（TeldeTo.dll 旁边放着 授权配置.txt 和字体清单）
        public static string AddonDir
        {
            get { return Path.GetDirectoryName(typeof(OcrClient).Assembly.Location); }
        }

        const int Margin = 20;        // 四周留白（像素）
        const float InkRows = 36f;    // 缩到最高一段墨迹行约 36 像素，Tesseract 才认得准

        // 最高一段连续有墨迹（深色像素）的行数
        static int TallestInkRun(Bitmap bmp)
        {
            // Locked as 32-bit ARGB so each pixel reads as one int, whatever the bitmap's own
            // format.
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var row = new int[bmp.Width];
                int best = 0, run = 0;
                for (int y = 0; y < bmp.Height; y++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, bmp.Width);
                    bool ink = false;
                    foreach (int c in row)
                        if ((((c >> 16) & 255) + ((c >> 8) & 255) + (c & 255)) < 384) { ink = true; break; }
                    // A row without ink resets the run, so ink on rows 10 to 59 followed by a
                    // blank row gives 50.
                    run = ink ? run + 1 : 0;
                    best = Math.Max(best, run);
                }
                return best;
            }
            finally { bmp.UnlockBits(data); }
        }

        public static OcrResult Recognize(Bitmap strip, string lang)
        {
            var res = new OcrResult { Engine = "Tesseract" };
            // "" = 中文 + English
            string l = lang == "zh-Hans-CN" ? "chi_sim" : (lang == "en-US" ? "eng" : "chi_sim+eng");
            // A fresh GUID per call keeps calls from sharing a file; the finally below deletes it.
            string png = Path.Combine(Path.GetTempPath(), "galvivan-ocr-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                // 只缩不放，加白边；下面的字框再换回条带图的像素
                int ink = TallestInkRun(strip);
                // A tallest run of 72 rows gives k = 0.5; a run of 36 rows or fewer keeps k = 1,
                // so the strip is never enlarged.
                float k = ink > InkRows ? InkRows / ink : 1f;
                // Math.Max keeps a tiny strip at least one pixel in each direction.
                int w = Math.Max(1, (int)Math.Round(strip.Width * k)), h = Math.Max(1, (int)Math.Round(strip.Height * k));
                using (var page = new Bitmap(w + 2 * Margin, h + 2 * Margin))
                {
                    using (Graphics g = Graphics.FromImage(page))
                    {
                        g.Clear(Color.White);
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(strip, new Rectangle(Margin, Margin, w, h));
                    }
                    page.Save(png, ImageFormat.Png);
                }
                // hOCR 带逐字框：每个字一个 OcrWord，Job 按字认领轮廓；--psm 6：条带就是一整块文字
                var psi = new ProcessStartInfo("tesseract", "\"" + png + "\" stdout -l " + l + " --psm 6 -c hocr_char_boxes=1 hocr");
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                Process p;
                try { p = Process.Start(psi); }
                catch (Exception ex) { res.Error = "没有找到 OCR 引擎 Tesseract，请先安装：" + ex.Message; return res; }
                string hocr;
                using (p)
                {
                    // Standard error is drained asynchronously while standard output is read to
                    // the end, so neither pipe can fill up and stall the process.
                    var err = p.StandardError.ReadToEndAsync();
                    hocr = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode != 0) { res.Error = "OCR 引擎 Tesseract 出错：" + err.Result.Trim(); return res; }
                }

                var text = new StringBuilder();
                string sep = "";
                // Line-level classes and words carry no box here; only ocrx_cinfo matches fill
                // groups 2 to 6 with one character's box and text.
                foreach (Match m in Regex.Matches(hocr, "class='(ocr_line|ocr_header|ocr_caption|ocr_textfloat|ocrx_word|ocrx_cinfo)'(?: title='x_bboxes (\\d+) (\\d+) (\\d+) (\\d+)[^']*'>([^<]*))?"))
                {
                    string kind = m.Groups[1].Value;
                    // A new word asks for a space, but never replaces a pending newline, so the
                    // first word of a line keeps the line break.
                    if (kind == "ocrx_word") { if (text.Length > 0 && sep == "") sep = " "; continue; }
                    // Separators are set only once text exists, so nothing comes before the first
                    // character.
                    if (kind != "ocrx_cinfo") { if (text.Length > 0) sep = "\n"; continue; }
                    string ch = WebUtility.HtmlDecode(m.Groups[6].Value).Trim();
                    if (ch.Length == 0) continue;
                    // This maps the box back to strip pixels: with k = 0.5, an hOCR x of 70 gives
                    // (70 - 20) / 0.5 = 100.
                    float x0 = (float.Parse(m.Groups[2].Value) - Margin) / k, y0 = (float.Parse(m.Groups[3].Value) - Margin) / k;
                    float x1 = (float.Parse(m.Groups[4].Value) - Margin) / k, y1 = (float.Parse(m.Groups[5].Value) - Margin) / k;
                    res.Words.Add(new OcrWord { Text = ch, X = x0, Y = y0, W = x1 - x0, H = y1 - y0 });
                    text.Append(sep).Append(ch);
                    sep = "";
                }
                res.Text = text.ToString();
                res.Ok = true;
            }
            catch (Exception ex) { res.Error = "OCR 失败：" + ex.Message; }
            finally { try { File.Delete(png); } catch { } }
            return res;
        }
    }
}
