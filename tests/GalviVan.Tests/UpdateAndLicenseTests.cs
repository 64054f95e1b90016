/*
 * Covers Updater and License: reading an update manifest in three forms, downloading and staging a
 * package, and comparing version strings. It also covers the trial on a new machine, refusing
 * malformed activation codes, and loading the add-in's config file in UTF-8 or GBK. License keeps
 * its settings in static fields, so tests that change UpdateUrl, LatestVersion or VerifyUrl clear
 * them again before they end.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace GalviVan.Tests
{
    public class UpdateAndLicenseTests
    {
        /// <summary>
        /// Builds an in-memory zip with one entry holding the text new build. leaveOpen keeps the
        /// MemoryStream usable after the archive is disposed, which is when the zip's directory
        /// gets written.
        /// </summary>
        static byte[] Zip(string entry)
        {
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write("new build");
            return ms.ToArray();
        }

        [Fact]
        public void Check_reads_each_manifest_form()
        {
            Support.FreshDataHome();
            using (var server = new Support.Server(p =>
                Encoding.UTF8.GetBytes(p == "/kv" ? "# 说明\nversion=1.4.0\nurl=http://x/kv.zip\nnotes=更快" :
                                       p == "/pipe" ? "1.4.0|http://x/pipe.zip|更快" :
                                       p == "/json" ? "{\"version\": \"1.4.0\", \"package\": \"http://x/json.zip\"}" : "version=" + Updater.Version)))
            {
                foreach (string form in new[] { "kv", "pipe", "json" })
                {
                    License.UpdateUrl = server.Url + form;
                    UpdateInfo info = Updater.Check();
                    // Each form must yield the same version and its own package URL.
                    Assert.True(info.Ok && info.HasNew, info.Error);
                    Assert.Equal("1.4.0", info.Version);
                    Assert.Equal("http://x/" + form + ".zip", info.Url);
                }
                License.UpdateUrl = server.Url + "same";
                UpdateInfo same = Updater.Check();
                Assert.True(same.Ok);
                // A manifest naming the running version is read without error but offers nothing
                // new.
                Assert.False(same.HasNew);
            }
            License.UpdateUrl = ""; License.LatestVersion = "";
            // With neither an update address nor a fixed latest version, Check returns an error.
            UpdateInfo none = Updater.Check();
            Assert.False(none.Ok);
            Assert.Equal("没有配置更新地址，也没有配置最新版本", none.Error);
        }

        [Fact]
        public void Download_and_Prepare_stage_the_new_build()
        {
            Support.FreshDataHome();
            string addon = Path.Combine(Path.GetTempPath(), "galvivan-addon-" + Guid.NewGuid().ToString("N"));
            // good.zip holds TeldeTo.dll; every other path gets a zip holding only readme.txt.
            using (var server = new Support.Server(p => Zip(p == "/good.zip" ? "TeldeTo.dll" : "readme.txt")))
            {
                string zip = Updater.Download(server.Url + "good.zip", null);
                // Prepare unpacks into the stage folder under UpdateDir and returns the path of a
                // batch script.
                string bat = Updater.Prepare(zip, addon, null);
                string stage = Path.Combine(Updater.UpdateDir, "stage");
                Assert.Equal("new build", File.ReadAllText(Path.Combine(stage, "TeldeTo.dll")));
                // The script is written in code page 936 and sets SRC to the stage folder and DST
                // to the add-in folder, each on a CRLF-ended line.
                string script = File.ReadAllText(bat, Encoding.GetEncoding(936));
                Assert.Contains("set \"SRC=" + stage + "\"\r\n", script);
                Assert.Contains("set \"DST=" + addon + "\"\r\n", script);

                zip = Updater.Download(server.Url + "other.zip", null);
                // A package without TeldeTo.dll is refused by throwing, with this message.
                Exception ex = Assert.ThrowsAny<Exception>(() => Updater.Prepare(zip, addon, null));
                Assert.Equal("包里没有 TeldeTo.dll，可能不是插件包", ex.Message);
            }
        }

        [Fact]
        public void IsNewer_compares_version_parts()
        {
            // A leading v is ignored and parts compare as numbers, so 1.4 beats 1.3.9; 1.3 is not
            // newer than 1.3.0.0.
            Assert.True(Updater.IsNewer("v1.3.2", "1.3.1"));
            Assert.True(Updater.IsNewer("1.4", "1.3.9"));
            Assert.False(Updater.IsNewer("1.3", "1.3.0.0"));
            // A -beta suffix does not stop the comparison, a non-numeric part such as 1.x gives
            // not newer, and equal versions are never newer.
            Assert.True(Updater.IsNewer("1.3.2-beta", "1.3.1"));
            Assert.False(Updater.IsNewer("1.x", "1.0"));
            Assert.False(Updater.IsNewer("1.3.1", "1.3.1"));
        }

        [Fact]
        public void A_new_machine_is_on_trial_and_a_forged_trial_starts_again()
        {
            string home = Support.FreshDataHome();
            string status; int left;
            // A fresh data home starts a three-day trial.
            Assert.True(License.Usable(out status, out left));
            Assert.Equal("免费试用剩 3 天", status);

            string trial = Path.Combine(home, "GalviVan", "trial.dat");
            long old = DateTime.Now.AddDays(-10).Ticks;
            // This trial file is dated ten days back and carries an invalid signature.
            File.WriteAllText(trial, "first=" + old + "\r\nlast=" + old + "\r\nsig=FORGED\r\n");
            Assert.True(License.Usable(out status, out left));
            // The forged file is discarded: the trial restarts at 3 days, and the old first
            // timestamp is gone from the rewritten file.
            Assert.Equal("免费试用剩 3 天", status);
            Assert.DoesNotContain("first=" + old, File.ReadAllText(trial));
        }

        [Fact]
        public void Activation_refuses_bad_codes_and_writes_no_licence()
        {
            string home = Support.FreshDataHome();
            // Each bad code is paired with its exact error: a wrong overall shape, a seven-digit
            // date, a three-character segment, and a well-formed lowercase code that fails only
            // the checksum.
            var refused = new[] {
                new[] { "ABC", "激活码格式不对，应形如 ZH-20271231-K7M2-XXXX-XXXX-XXXX-XXXX" },
                new[] { "ZH-2027123-K7M2-AAAA-BBBB-CCCC-DDDD", "激活码里的日期不正确" },
                new[] { "ZH-20271231-K7M-AAAA-BBBB-CCCC-DDDD", "激活码里的码段不正确" },
                new[] { "zh-20271231-k7m2-aaaa-bbbb-cccc-dddd", "激活码校验不通过，可能抄漏/抄错了字符，请重新复制" } };
            // The server would accept any request, so each refusal can only come from the local
            // checks.
            using (var server = new Support.Server(p => Encoding.UTF8.GetBytes("{\"ok\": true}")))
            {
                License.VerifyUrl = server.Url;
                foreach (string[] c in refused)
                {
                    string error;
                    Assert.False(License.TryActivate(c[0], out error));
                    Assert.Equal(c[1], error);
                    Assert.False(License.OnlineActivate(c[0], out error));
                    Assert.Equal(c[1], error);
                }
                // No request was made, because online activation runs the same local checks first
                // and stops at them.
                Assert.Equal(0, server.Hits);
            }
            License.VerifyUrl = "";
            // Refused codes leave no licence file of either kind, and the trial is unaffected.
            Assert.False(File.Exists(Path.Combine(home, "GalviVan", "license.dat")));
            Assert.False(File.Exists(Path.Combine(home, "GalviVan", "online.dat")));
            string status; int left;
            Assert.True(License.Usable(out status, out left));
            Assert.Equal("免费试用剩 3 天", status);
        }

        [Fact]
        public void LoadConfig_reads_utf8_and_gbk()
        {
            string dir = Path.Combine(Path.GetTempPath(), "galvivan-addon-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "授权配置.txt");
            // The file is UTF-8 with a byte order mark and CRLF line ends; an empty value is kept
            // as an empty string.
            File.WriteAllText(file, "购买链接=https://buy\r\n客服=公众号 字回\r\n校验地址=\r\n官网=https://site\r\n更新地址=https://up\r\n最新版本=1.4.0\r\n", new UTF8Encoding(true));
            License.LoadConfig(dir);
            Assert.Equal(new[] { "https://buy", "公众号 字回", "", "https://site", "https://up", "1.4.0" },
                new[] { License.BuyUrl, License.Contact, License.VerifyUrl, License.Website, License.UpdateUrl, License.LatestVersion });

            // The file is GBK without a byte order mark and with LF line ends; the key 官方网站 also
            // sets Website.
            File.WriteAllText(file, "官方网站=https://官网\n客服=微信 林舟\n", Encoding.GetEncoding(936));
            License.LoadConfig(dir);
            Assert.Equal("https://官网", License.Website);
            Assert.Equal("微信 林舟", License.Contact);
            // These static values would otherwise carry over into other tests.
            License.UpdateUrl = ""; License.LatestVersion = "";
        }
    }
}
