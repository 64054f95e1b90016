/*
 * Checks for, downloads and stages updates for the add-on, then hands the file replacement to a
 * batch script. Check reads a manifest from License.UpdateUrl, or else the version in
 * License.LatestVersion, and compares it with the built-in Version through IsNewer. Callers then
 * run Download, Prepare and Run in that order: the zip goes to UpdateDir, is unpacked into a stage
 * folder, and the generated batch copies it over the add-on folder once the host process has
 * exited. Failures are either thrown or recorded in LastError, which every step shares.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;

namespace GalviVan
{
    /// <summary>
    /// Result of Check; Ok is true whenever a version was found, even if it is not newer, so
    /// callers must also test HasNew.
    /// </summary>
    public class UpdateInfo
    {
        public bool Ok;
        public bool HasNew;
        /// <summary>
        /// Read-only alias of Url.
        /// </summary>
        public string PackageUrl { get { return Url; } }
        public string Version = "";
        public string Url = "";
        public string Notes = "";
        public string Error = "";
    }

    public static class Updater
    {
        public static string Version = "1.3.1";
        /// <summary>
        /// Set by Check and Run on failure and never cleared on success, so it may hold a message
        /// from an earlier attempt.
        /// </summary>
        public static string LastError = "";

        public static string UpdateDir
        {
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalviVan");
                dir = Path.Combine(dir, "update");
                try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); } catch { }
                return dir;
            }
        }

        /// <summary>
        /// Compares four numeric fields from left to right, and any unparsable input gives false.
        /// For example, "v1.4" against "1.3.1" becomes [1,4,0,0] against [1,3,1,0] and returns true
        /// at the second field, while equal versions fall through to false.
        /// </summary>
        public static bool IsNewer(string latest, string now)
        {
            int[] a = ParseVer(latest);
            int[] b = ParseVer(now);
            if (a == null || b == null) return false;
            for (int i = 0; i < 4; i++)
            {
                if (a[i] > b[i]) return true;
                if (a[i] < b[i]) return false;
            }
            return false;
        }

        /// <summary>
        /// Returns four integers with missing fields padded to zero, or null if any field present
        /// has no leading digit or overflows int.
        /// </summary>
        private static int[] ParseVer(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            s = s.Trim();
            if (s.StartsWith("v") || s.StartsWith("V")) s = s.Substring(1);
            string[] parts = s.Split('.');
            int[] v = new int[4];
            for (int i = 0; i < 4; i++)
            {
                if (i >= parts.Length) { v[i] = 0; continue; }
                string p = parts[i];
                StringBuilder sb = new StringBuilder();
                // Only the leading digits of each field are kept, so "1-beta" reads as 1, while an
                // empty field such as the middle of "1..2" leads to null.
                foreach (char c in p)
                {
                    if (c < '0' || c > '9') break;
                    sb.Append(c);
                }
                if (sb.Length == 0) return null;
                try { v[i] = int.Parse(sb.ToString()); } catch { return null; }
            }
            return v;
        }

        public static UpdateInfo Check()
        {
            var info = new UpdateInfo();
            info.Version = Version;

            // A non-empty update URL takes priority, and LatestVersion is used only when no URL is
            // configured.
            string manifest = License.UpdateUrl == null ? "" : License.UpdateUrl.Trim();

            if (manifest.Length > 0)
            {
                string txt = "";
                try
                {
                    txt = Fetch(manifest);
                }
                catch (Exception e)
                {
                    info.Error = "连不上更新服务器：" + e.Message;
                    LastError = info.Error;
                    return info;
                }

                // Clearing the preset local version here lets the following check detect a
                // manifest that names no version.
                info.Version = "";
                ParseManifest(txt, info);

                if (string.IsNullOrEmpty(info.Version))
                {
                    info.Error = "更新清单格式不对（要 version=… / url=… 或 JSON）";
                    LastError = info.Error;
                    return info;
                }
            }
            else
            {
                info.Version = License.LatestVersion == null ? "" : License.LatestVersion.Trim();
                if (info.Version.Length == 0)
                {
                    info.Error = "没有配置更新地址，也没有配置最新版本";
                    LastError = info.Error;
                    return info;
                }
            }

            info.Ok = true;
            info.HasNew = IsNewer(info.Version, Version);
            // Without a package URL the manifest address itself is used; in the LatestVersion
            // branch manifest is empty, so Url stays empty.
            if (info.HasNew && string.IsNullOrEmpty(info.Url)) info.Url = manifest;
            return info;
        }

        /// <summary>
        /// Accepts JSON (body starting with "{"), pipe lines, or key=value lines, and a later line
        /// overwrites values set by earlier ones.
        /// </summary>
        private static void ParseManifest(string body, UpdateInfo info)
        {
            if (body == null) return;
            string s = body.Trim();
            if (s.Length == 0) return;

            if (s.StartsWith("{"))
            {
                info.Version = GrabJson(s, "version");
                info.Url = GrabJson(s, "url");
                // Alternate key names are tried in order until one gives a non-empty value.
                if (info.Url.Length == 0) info.Url = GrabJson(s, "package");
                if (info.Url.Length == 0) info.Url = GrabJson(s, "download");
                info.Notes = GrabJson(s, "notes");
                if (info.Notes.Length == 0) info.Notes = GrabJson(s, "changelog");
                return;
            }

            string[] lines = s.Replace("\r", "").Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;

                if (line.IndexOf('|') > 0 && line.IndexOf('=') < 0)
                {
                    string[] cells = line.Split('|');
                    if (cells.Length > 0) info.Version = cells[0].Trim();
                    if (cells.Length > 1) info.Url = cells[1].Trim();
                    if (cells.Length > 2) info.Notes = cells[2].Trim();
                    continue;
                }

                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    // Keys are lowercased so "Version=" also matches, and the value is everything
                    // after the first '=', so URLs with later '=' stay whole.
                    string key = line.Substring(0, eq).Trim().ToLower();
                    string val = line.Substring(eq + 1).Trim();
                    if (key == "version" || key == "最新版本") info.Version = val;
                    else if (key == "url" || key == "更新地址" || key == "package") info.Url = val;
                    else if (key == "notes" || key == "说明") info.Notes = val;
                }
            }
        }

        /// <summary>
        /// Scans text rather than parsing JSON: it finds the first quoted key, the next colon, then
        /// returns the raw characters between the next two double quotes with no unescaping. For
        /// {"version":"1.4"} that gives 1.4; for a missing key, "".
        /// </summary>
        private static string GrabJson(string json, string key)
        {
            int i = json.IndexOf("\"" + key + "\"");
            if (i < 0) return "";
            int colon = json.IndexOf(':', i);
            if (colon < 0) return "";
            int a = json.IndexOf('"', colon + 1);
            if (a < 0) return "";
            int b = json.IndexOf('"', a + 1);
            if (b < 0) return "";
            return json.Substring(a + 1, b - a - 1);
        }

        public static string Fetch(string url)
        {
            // Disposed in finally, so the client is released whether or not the download throws.
            var cli = new WebClient();
            cli.Headers.Add("User-Agent", "GalviVan-Updater/1.0");
            cli.Encoding = Encoding.UTF8;
            try
            {
                return cli.DownloadString(url);
            }
            finally
            {
                cli.Dispose();
            }
        }

        public static string Download(string url, Action<int, long, long> progress)
        {
            // Throws rather than returning a path, so the caller must catch.
            if (string.IsNullOrEmpty(url)) throw new Exception("没有下载地址");

            string dir = UpdateDir;
            string dest = Path.Combine(dir, "update.zip");
            // Removing an old zip first means the File.Exists check after the download reflects
            // this download only.
            try { if (File.Exists(dest)) File.Delete(dest); } catch { }

            var cli = new WebClient();
            cli.Headers.Add("User-Agent", "GalviVan-Updater/1.0");

            if (progress != null)
            {
                cli.DownloadProgressChanged += (s, e) =>
                {
                    // Exceptions from the caller's progress callback are swallowed so they cannot
                    // abort the transfer.
                    try { progress(e.ProgressPercentage, e.BytesReceived, e.TotalBytesToReceive); } catch { }
                };
            }

            try
            {
                cli.DownloadFile(url, dest);
            }
            finally
            {
                cli.Dispose();
            }

            if (!File.Exists(dest)) throw new Exception("下载失败，没拿到安装包");
            return dest;
        }

        public static string Prepare(string zipPath, string addonDir, Action<string> log)
        {
            string dir = UpdateDir;
            string unpack = Path.Combine(dir, "stage");
            if (Directory.Exists(unpack))
            {
                try { Directory.Delete(unpack, true); } catch { }
            }
            Directory.CreateDirectory(unpack);

            if (log != null) log("正在解压新版…");
            Expand(zipPath, unpack);

            // Packages may hold the files at the root or inside a GalviVan folder, and the nested
            // folder wins when present.
            string src = unpack;
            string maybe = Path.Combine(unpack, "GalviVan");
            if (Directory.Exists(maybe)) src = maybe;

            // TeldeTo.dll serves as the marker that the archive is an add-on package, and no batch
            // is written without it.
            if (!File.Exists(Path.Combine(src, "TeldeTo.dll")))
                throw new Exception("包里没有 TeldeTo.dll，可能不是插件包");

            string bat = Path.Combine(dir, "update.bat");
            WriteBatch(bat, src, addonDir);

            if (log != null) log("已准备好，关闭 CorelDRAW 后会自动替换");
            return bat;
        }

        private static void Expand(string zip, string dest)
        {
            string ps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe");
            // Falls back to resolving powershell.exe on PATH when the system copy is absent.
            if (!File.Exists(ps)) ps = "powershell.exe";

            // Single quotes are doubled because the paths go inside PowerShell single-quoted
            // literals.
            string zipArg = (zip ?? "").Replace("'", "''");
            string destArg = (dest ?? "").Replace("'", "''");
            string cmd = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"Expand-Archive -LiteralPath '" + zipArg + "' -DestinationPath '" + destArg + "' -Force\"";

            var p = new ProcessStartInfo(ps, cmd);
            p.UseShellExecute = false;
            p.CreateNoWindow = true;
            p.WindowStyle = ProcessWindowStyle.Hidden;

            using (Process proc = Process.Start(p))
            {
                // Waits up to 180000 ms (three minutes), then kills the process and throws; a
                // non-zero exit code also throws.
                if (!proc.WaitForExit(180000)) { try { proc.Kill(); } catch { } throw new Exception("解压超时"); }
                if (proc.ExitCode != 0) throw new Exception("解压失败（退出码 " + proc.ExitCode + "）");
            }
        }

        private static void WriteBatch(string bat, string src, string dst)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("@echo off\r\n");
            sb.Append("setlocal\r\n");
            sb.Append("set \"SRC=" + src + "\"\r\n");
            sb.Append("set \"DST=" + dst + "\"\r\n");
            sb.Append(":wait\r\n");
            // find sets errorlevel 0 when the image is listed, so "if not errorlevel 1" loops
            // every two seconds while that process is still running.
            sb.Append("tasklist /FI \"IMAGENAME eq CorelDRW.exe\" 2>nul | find /I \"CorelDRW.exe\" >nul\r\n");
            sb.Append("if not errorlevel 1 (\r\n");
            sb.Append("  timeout /t 2 >nul\r\n");
            sb.Append("  goto wait\r\n");
            sb.Append(")\r\n");
            // /E copies subfolders, /Y overwrites without a prompt and /I treats the destination
            // as a folder.
            sb.Append("xcopy /E /Y /I \"%SRC%\\*\" \"%DST%\\\" >nul\r\n");
            sb.Append("if exist \"%DST%\\TeldeTo.dll\" echo %date% %time% updated > \"%DST%\\update.log\"\r\n");
            // The script deletes itself after copying.
            sb.Append("del \"%~f0\"\r\n");
            File.WriteAllText(bat, sb.ToString(), Encoding.GetEncoding(936));
        }

        /// <summary>
        /// Starts the batch with the runas verb, which needs shell execution, and does not wait for
        /// it; a refused elevation or start error is caught, stored in LastError and gives false.
        /// </summary>
        public static bool Run(string batPath)
        {
            if (!File.Exists(batPath)) return false;
            var p = new ProcessStartInfo(batPath);
            p.UseShellExecute = true;
            p.Verb = "runas";
            p.WindowStyle = ProcessWindowStyle.Minimized;
            try
            {
                Process.Start(p);
                return true;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return false;
            }
        }
    }
}
