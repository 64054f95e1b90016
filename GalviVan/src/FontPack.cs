/*
 * Downloads the fonts listed in the add-in folder's 字体包.json into a per-user cache folder under
 * LocalApplicationData. Files already in the cache are skipped, and each listed URL is tried in
 * turn. Dir builds and creates the GalviVan data folders on every call, so callers never create
 * them first. InstallPack reports every outcome as a returned message rather than an exception,
 * and calls FontMatcher.Reset once at the end, whether or not anything was added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;

namespace GalviVan
{
    // 补装字体：按插件目录里的 字体包.json 把免费可商用字体下载到缓存目录，FontMatcher 会一并比对
    public static class FontPack
    {
        static string Dir(string name)
        {
            // Directory.CreateDirectory also creates the GalviVan parent, so the first call on a
            // new machine succeeds.
            string d = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalviVan"), name);
            if (!Directory.Exists(d)) Directory.CreateDirectory(d);
            return d;
        }

        // 用户自己的字体文件放这里
        public static string UserFontDir() { return Dir("fonts"); }
        // 字体包下载到这里
        public static string CacheDir() { return Dir("fontcache"); }

        public static string InstallPack(string addonDir, Action<string> progress)
        {
            string list = Path.Combine(addonDir, "字体包.json");
            if (!File.Exists(list)) return "没有找到字体清单：" + list;
            List<FontPackItem> items;
            try { items = new JavaScriptSerializer().Deserialize<List<FontPackItem>>(File.ReadAllText(list)); }
            catch (Exception ex) { return "字体清单读不懂：" + ex.Message; }
            // A list that parses to null, such as the JSON text null, is reported like one that
            // fails to parse.
            if (items == null) return "字体清单读不懂：" + list;

            int added = 0, had = 0, failed = 0;
            string cache = CacheDir();
            for (int i = 0; i < items.Count; i++)
            {
                FontPackItem it = items[i];
                string dest = Path.Combine(cache, it.File ?? "");
                // A file already in the cache counts as had and is never downloaded again, so
                // rerunning the install makes no request for it.
                if (File.Exists(dest)) { had++; continue; }
                bool ok = false;
                // URLs are tried in order and the first that downloads wins; an item with no URLs
                // ends as failed.
                foreach (string url in it.Urls ?? new string[0])
                {
                    if (progress != null) progress("正在下载 " + it.Name + "（" + (i + 1) + "/" + items.Count + "）…");
                    try
                    {
                        // 先下到 .part，下完再改名，断线不会留下半个字体
                        using (var cli = new WebClient()) cli.DownloadFile(url, dest + ".part");
                        File.Move(dest + ".part", dest);
                        ok = true; break;
                    }
                    catch (Exception ex)
                    {
                        // Removing the partial file lets the next URL start from nothing.
                        try { File.Delete(dest + ".part"); } catch { }
                        if (progress != null) progress(it.Name + " 这个地址下载失败：" + ex.Message);
                    }
                }
                if (ok) added++; else failed++;
            }
            FontMatcher.Reset();
            // Failures are named only when there are any, e.g. one new font and none present gives
            // 字体包：新装 1 款，已有 0 款.
            return "字体包：新装 " + added + " 款，已有 " + had + " 款" + (failed > 0 ? "，失败 " + failed + " 款" : "");
        }
    }
}
