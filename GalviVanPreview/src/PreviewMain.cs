/*
 * Starts either a preview window or, when the first argument is "selftest", an unattended run
 * through the Cdr app object. The self-test creates a document, sets the sample text and font,
 * converts the text to curves and selects it. It then runs Job's selection refresh, recognition
 * and rebuild in that order, logging each step's results. The log builds up in memory and is
 * written only at the end, so steps that finished before an exception still reach the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;

namespace GalviVan {
    // 开发期泊坞窗预览：在独立窗口中承载 DockerUI，独立运行不进 CorelDRAW。
    public static class PreviewMain {
        [STAThread]
        public static void Main(string[] args) {
            // 自测模式：selftest [logFile] [fontName] [sample]  — 把识别与重建的结果记录下来
            if (args.Length > 0 && args[0] == "selftest") {
                // Defaults: the log goes to the temp folder, a null font means "use whatever font
                // the new text got", and the sample string has its own default.
                string log = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "galvivan-selftest.log");
                RunSelfTest(log, (args.Length > 2 ? args[2] : null), (args.Length > 3 ? args[3] : "秋季新品发布"));
                return;
            }
            Application app = new Application();
            // Marking the exception handled shows it in a box while the preview window stays open
            // instead of the application ending.
            app.DispatcherUnhandledException += (s, e) => { MessageBox.Show(e.Exception.ToString(), "字回 预览 异常"); e.Handled = true; };
            var win = new Window {
                Title = "字回 · 泊坞窗预览",
                Width = 400, Height = 820,
                Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#17181C"),
                Content = new DockerUI()
            };
            app.Run(win);
        }

        static void RunSelfTest(string logPath, string fontName, string sample) {
            StringBuilder log = new StringBuilder();
            try {
                log.AppendLine("connect=" + Cdr.Connect());
                dynamic app = Cdr.App;
                dynamic doc = app.CreateDocument();
                dynamic layer = doc.ActiveLayer;
                dynamic art = layer.CreateArtisticText(100, 300, sample);
                // With no font argument, this reads the font the new text was created with and
                // uses the given name if that read fails.
                if (fontName == null) fontName = Cdr.Try<string>(() => Convert.ToString(art.Text.Story.Font), "微软雅黑");
                art.Text.Story.Font = fontName;
                art.Text.Story.Size = 120;
                // Height is measured while the shape is still text, before conversion to curves.
                log.AppendLine("sample font=" + fontName + " h=" + (art.TopY - art.BottomY));
                art.ConvertToCurves();
                log.AppendLine("after curve type=" + art.Type);

                // Clearing first leaves only the converted curves selected, so RefreshSelection
                // reads just this shape. A failed Selected assignment is ignored, and the logged
                // count shows whether selection worked.
                doc.ClearSelection();
                try { art.Selected = true; } catch { }
                int before = (int)doc.SelectionRange.Count;
                log.AppendLine("selection=" + before);

                // 直接测识别器：绕开 COM 选区事件
                Job job = new Job();
                bool ok = job.RefreshSelection();
                log.AppendLine("refresh=" + ok + " glyphs=" + job.Glyphs.Count + " msg=" + job.Message);
                // Only the first glyph's box is logged, and only when at least one exists, so an
                // empty result cannot index out of range.
                if (job.Glyphs.Count > 0) log.AppendLine("glyph0 bbox=" + job.Glyphs[0].L + "," + job.Glyphs[0].Bottom + " w=" + job.Glyphs[0].Width + " h=" + job.Glyphs[0].Height +
                    " contours=" + job.Glyphs[0].Contours.Count);
                log.AppendLine("fontCandidates=" + FontMatcher.CandidateCount);
                log.AppendLine("recognize start " + DateTime.Now.ToString("HH:mm:ss"));
                job.Recognize();
                log.AppendLine("recognize done " + DateTime.Now.ToString("HH:mm:ss") + " ocrOk=" + job.OcrOk +
                    " text=" + job.Text);
                log.AppendLine("message=" + job.Message + " engine=" + job.OcrEngine);
                if (job.Strip != null) {
                    // The strip image sits next to the log, e.g. galvivan-selftest.log gives
                    // galvivan-selftest.png.
                    string png = Path.ChangeExtension(logPath, ".png");
                    job.Strip.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                    log.AppendLine("strip=" + job.Strip.Width + "x" + job.Strip.Height + " -> " + png);
                }
                foreach (Glyph g in job.Glyphs)
                    log.AppendLine("  glyph[" + g.Index + "] ch=" + g.Char + " font=" + g.UsedFontName + " score=" + Math.Round(g.Score * 100) + "%");

                // Rebuilds from the recognized text. The selection count afterwards shows what the
                // rebuild left selected.
                string msg; int rb = job.Rebuild(job.Text, false, out msg);
                log.AppendLine("rebuild=" + rb + " msg=" + msg);
                int after = (int)doc.SelectionRange.Count;
                log.AppendLine("after rebuild selection=" + after);
                if (after > 0) {
                    dynamic result = doc.SelectionRange.Item(1);
                    log.AppendLine("result type=" + result.Type + " children=" + Cdr.Try(() => (int)result.Shapes.Count, 0));
                    var probe = result;
                    // When the result has children, the text properties are read from its first
                    // child instead.
                    if (SafelyIsGroup(result)) {
                        try { probe = result.Shapes.Item(1); } catch {}
                    }
                    // Each property read has its own fallback (0, "-" or -1), so one failed read
                    // cannot abort the whole log line.
                    log.AppendLine("result[0] hasText=" + Cdr.Try(() => ((object)probe.Text != null ? 1 : 0), 0)
                        + " font=" + Cdr.Try<string>(() => Convert.ToString(probe.Text.Story.Font), "-") + " size=" + Cdr.Try<double>(() => (double)probe.Text.Story.Size, -1)
                        + " bboxW=" + Cdr.Try<double>(() => (double)probe.RightX - (double)probe.LeftX, -1)
                        + " bboxH=" + Cdr.Try<double>(() => (double)probe.TopY - (double)probe.BottomY, -1));
                }
                doc.Close();
                log.AppendLine("OK");
            } catch (Exception ex) {
                log.AppendLine("FATAL: " + ex.Message);
                log.AppendLine(ex.StackTrace);
            } finally {
                // Writing in finally keeps FATAL entries too. A failed write is swallowed, so the
                // self-test never throws.
                try { File.WriteAllText(logPath, log.ToString(), Encoding.UTF8); } catch {}
            }
        }

        // 有子对象即视为群组；读取失败按非群组处理
        static bool SafelyIsGroup(dynamic s) {
            // A shape counts as a group when it reports one or more children.
            int n = Cdr.Try(() => (int)s.Shapes.Count, 0);
            return n > 0;
        }
    }
}
