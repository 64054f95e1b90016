/*
 * Decides whether the program may run and handles activation. Usable checks a signed online record
 * first, then a locally saved activation code, then a trial clock. Activation codes carry an
 * expiry date and a 4-character serial signed with HMAC-SHA1, so VerifyCode rebuilds the signature
 * from those two parts and compares them. Each of trial.dat, license.dat and online.dat under
 * LocalApplicationData carries a FileTag over its key fields, and a tag mismatch makes the file
 * count as absent. OnlineActivate and OnlineVerify POST form data to VerifyUrl and, on an ok
 * reply, rewrite online.dat with a fresh lastok that Usable measures against GRACE_DAYS.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Principal;
using System.Text;

namespace GalviVan
{
    // 授权校验：试用期、激活码（与到期日绑定签名）、联网激活与离线宽限期。
    // 机器码由注册表 MachineGuid 经 SHA-256/Base32 得到。
    public static class License
    {
        // 签名密钥
        private const string SECRET = "<LICENSE_SECRET>";
        // 去掉易混字符后的字母表：不含 I O 0 1
        private const string ALPHABET = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
        /// <summary>
        /// Usable compares this against the days elapsed since the first run recorded in trial.dat.
        /// </summary>
        public const int TRIAL_DAYS = 3;   // 试用期
        /// <summary>
        /// Allowed days since the last successful online check (lastok), used by Usable and
        /// OfflineDaysLeft.
        /// </summary>
        public const int GRACE_DAYS = 7;   // 联网宽限期

        // 网址相关配置（由 LoadConfig 从 授权配置.txt 读取）
        public static string BuyUrl = "";   // 购买链接
        public static string Contact = "";   // 公众号 / 客服
        /// <summary>
        /// When empty, OnlineActivate falls back to TryActivate, and OnlineVerify returns true
        /// without contacting a server.
        /// </summary>
        public static string VerifyUrl = ""; // 联网校验接口地址
        public static string Website = "";   // 官方网站
        public static string UpdateUrl = ""; // 检查更新地址
        public static string LatestVersion = ""; // 配置里的最新版本号

        // 读注册表 MachineGuid；读不到时退回 机器名@系统版本
        static string MachineGuid()
        {
            string g = "";
            try
            {
                // Registry.GetValue returns null when the value is absent, and exceptions such as
                // denied access are swallowed, so the fallback below applies in both cases.
                object v = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography", "MachineGuid", null);
                if (v != null) g = Convert.ToString(v);
            }
            catch { }
            // Values shorter than 8 characters also count as unusable, and if even the machine
            // name fails a fixed string is used, so the result is never empty.
            if (g == null || g.Length < 8)
            {
                try { g = Environment.MachineName + "@" + Environment.OSVersion.VersionString; }
                catch { g = "GalviVan"; }
            }
            return g.Trim();
        }

        // 本机机器码：ZH- 加 16 位 Base32，分 4 段
        public static string MachineCode()
        {
            // The SHA-256 digest encodes to 52 Base32 characters, of which the first 16 are kept.
            byte[] h = Hash("ZHM|" + MachineGuid());
            string b = Base32(h).Substring(0, 16);
            // Gives the form ZH-XXXX-XXXX-XXXX-XXXX. Any change to MachineGuid, or a switch to the
            // fallback string, gives a different code, and this code is what the server receives.
            return "ZH-" + b.Substring(0, 4) + "-" + b.Substring(4, 4) + "-" + b.Substring(8, 4) + "-" + b.Substring(12, 4);
        }

        // 生成一个新的 4 位序列号（随机，Base32 抗手误）
        public static string NewSerial()
        {
            byte[] b = new byte[4];
            // Each random byte picks one character of ALPHABET, so the serial holds only
            // characters that CleanSerial keeps.
            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider()) { rng.GetBytes(b); }
            var sb = new StringBuilder();
            for (int i = 0; i < 4; i++) sb.Append(ALPHABET[b[i] % 31]);
            return sb.ToString();
        }

        // 按 (序列号, 到期日) 生成激活码
        public static string MakeCode(string serial, DateTime expiry)
        {
            string s = CleanSerial(serial);
            // CleanSerial drops characters outside ALPHABET, so an input such as K7O2 shrinks to 3
            // characters and is replaced by a random serial.
            if (s.Length != 4) s = NewSerial();
            // The date is both embedded in the code and signed. Usable shows an expiry in year
            // 9999 as a permanent licence.
            string d = expiry.ToString("yyyyMMdd");
            string sig = Sign(s, d);
            // Split on dashes, this gives exactly 7 parts: the prefix, the date, the serial and
            // four 4-character signature groups, which is what VerifyCode expects.
            return "ZH-" + d + "-" + s + "-" + sig.Substring(0, 4) + "-" + sig.Substring(4, 4) + "-" + sig.Substring(8, 4) + "-" + sig.Substring(12, 4);
        }

        // 只保留字母表里的字符（允许输入时带空格/短横、小写）
        static string CleanSerial(string s)
        {
            if (s == null) return "";
            var r = new StringBuilder();
            foreach (char ch0 in s.Trim().ToUpperInvariant())
            {
                char ch = ch0;
                // Example: " k7-m2 " becomes K7M2. I, O, 0 and 1 are silently removed because they
                // are not in ALPHABET.
                if (ALPHABET.IndexOf(ch) >= 0) r.Append(ch);
            }
            return r.ToString();
        }

        // 校验激活码是否有效（签名、有效期）
        public static bool VerifyCode(string code, out DateTime expiry, out string error)
        {
            expiry = DateTime.MinValue; error = "";
            // Clean uppercases the code and strips spaces but keeps inner dashes, so a doubled
            // dash produces an empty part and fails the 7-part check.
            string c = Clean(code);
            var parts = c.Split('-');
            if (parts.Length != 7 || parts[0] != "ZH") { error = "激活码格式不对，应形如 ZH-20271231-K7M2-XXXX-XXXX-XXXX-XXXX"; return false; }

            string d = parts[1];
            if (d.Length != 8) { error = "激活码里的日期不正确"; return false; }
            string s = parts[2];
            if (s.Length != 4) { error = "激活码里的码段不正确"; return false; }
            // The four groups are joined back into the 16-character signature that Sign produces
            // for the same serial and date.
            string gotSig = parts[3] + parts[4] + parts[5] + parts[6];
            string wantSig = Sign(s, d);
            // The date is part of the signed text, so an edited date makes this comparison fail
            // before the date is even parsed.
            if (!string.Equals(wantSig, gotSig, StringComparison.OrdinalIgnoreCase))
            {
                error = "激活码校验不通过，可能抄漏/抄错了字符，请重新复制"; return false;
            }
            int y, mo, day;
            if (!int.TryParse(d.Substring(0, 4), out y) || !int.TryParse(d.Substring(4, 2), out mo) || !int.TryParse(d.Substring(6, 2), out day))
            { error = "激活码日期无效"; return false; }
            // Digits that parse but form no real date, such as month 13 or February 30, make the
            // DateTime constructor throw, and that case is reported here.
            try { expiry = new DateTime(y, mo, day); } catch { error = "激活码日期无效"; return false; }
            // The comparison is by date only, so a code stays valid through its whole expiry day.
            if (expiry.Date < DateTime.Now.Date)
            { error = "这个激活码已于 " + expiry.ToString("yyyy-MM-dd") + " 到期"; return false; }
            return true;
        }

        // 签名 = HMAC-SHA1(secret, "ZH|serial|date")，与到期日绑定（篡改到期日会验签不过）
        static string Sign(string serial, string date)
        {
            // The 20-byte digest encodes to 32 Base32 characters, and the first 16 form the
            // signature.
            using (var h = new System.Security.Cryptography.HMACSHA1(Encoding.UTF8.GetBytes(SECRET)))
                return Base32(h.ComputeHash(Encoding.UTF8.GetBytes("ZH|" + serial + "|" + date))).Substring(0, 16);
        }

        // 本地授权文件的防篡改标签（HMAC-SHA1）
        static string FileTag(string scope, string data)
        {
            // The scope word (TRIAL, CODE or ONLINE) is part of the hashed text, so each kind of
            // file gets a different tag for the same data. Only 10 characters are kept.
            using (var h = new System.Security.Cryptography.HMACSHA1(Encoding.UTF8.GetBytes(SECRET)))
                return Base32(h.ComputeHash(Encoding.UTF8.GetBytes("ZHF|" + scope + "|" + data))).Substring(0, 10);
        }

        // ================= 文件存储（试用时间、已激活激活码）=================
        static string Dir()
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalviVan");
            // A failure to create the folder is ignored. Later reads and writes then fail inside
            // their own try blocks and are treated as missing files.
            try { if (!Directory.Exists(d)) Directory.CreateDirectory(d); } catch { }
            return d;
        }
        static string TrialFile() { return Path.Combine(Dir(), "trial.dat"); }
        static string LicFile() { return Path.Combine(Dir(), "license.dat"); }

        // 返回试用首次使用时间（ticks）；文件丢失/篡改则视为当前时间
        static long FirstRun()
        {
            string f = TrialFile();
            long first = 0;
            try
            {
                if (File.Exists(f))
                {
                    string txt = File.ReadAllText(f, Encoding.UTF8).Trim();
                    var lines = txt.Split('\n');
                    long last = 0;
                    foreach (var ln in lines)
                    {
                        string t = ln.Trim();
                        // Lines are split on \n and trimmed, so the \r\n endings written by
                        // SaveTrial parse cleanly. A value that fails to parse leaves 0.
                        if (t.StartsWith("first=")) long.TryParse(t.Substring(6), out first);
                        if (t.StartsWith("last=")) long.TryParse(t.Substring(5), out last);
                    }
                    string sig = "";
                    foreach (var ln in lines) { string t = ln.Trim(); if (t.StartsWith("sig=")) sig = t.Substring(4); }
                    // 验签：首次使用时间 + 最近一次启动时间，篡改/缺失即视为重新计时
                    if (first <= 0 || sig != FileSig(first, last)) first = 0;
                }
            }
            catch { }
            // Both branches rewrite the file, so last is refreshed on every call and the stored
            // signature always matches the stored pair. A reset clock starts a full trial from
            // now.
            if (first <= 0) { first = DateTime.Now.Ticks; SaveTrial(first); } else { SaveTrial(first); }
            return first;
        }
        // 写试用文件：first、本次时间 last 与二者的签名
        static void SaveTrial(long first)
        {
            try
            {
                long last = DateTime.Now.Ticks;
                var sb = new StringBuilder();
                sb.Append("first=").Append(first).Append("\r\n");
                sb.Append("last=").Append(last).Append("\r\n");
                sb.Append("sig=").Append(FileSig(first, last)).Append("\r\n");
                File.WriteAllText(TrialFile(), sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }
        // 试用文件的防篡改签名 = FileTag("TRIAL", first/last)
        static string FileSig(long first, long last) { return FileTag("TRIAL", first + "/" + last); }
        /// <summary>
        /// Returns the code stored by TryActivate, or an empty string when the file is absent,
        /// unreadable or carries a mismatched tag. If several code= lines exist, the last one wins.
        /// </summary>
        static string SavedCode()
        {
            try
            {
                string f = LicFile();
                if (!File.Exists(f)) return "";
                string txt = File.ReadAllText(f, Encoding.UTF8);
                string code = "", sig = "";
                foreach (var ln in txt.Split('\n'))
                {
                    string t = ln.Trim();
                    if (t.StartsWith("code=")) code = t.Substring(5);
                    if (t.StartsWith("sig=")) sig = t.Substring(4);
                }
                if (code.Length == 0) return "";
                if (sig != FileTag("CODE", code)) return ""; // 授权文件被篡改，按未激活
                return code;
            }
            catch { return ""; }
        }
        /// <summary>
        /// Saves a code to license.dat only after VerifyCode accepts it. The cleaned form is stored
        /// with a CODE tag so that SavedCode will read it back.
        /// </summary>
        public static bool TryActivate(string code, out string error)
        {
            error = "";
            DateTime expiry; string msg;
            if (!VerifyCode(code, out expiry, out msg)) { error = msg; return false; }
            string c = Clean(code);
            try
            {
                var sb = new StringBuilder();
                sb.Append("code=").Append(c).Append("\r\n");
                sb.Append("sig=").Append(FileTag("CODE", c)).Append("\r\n");
                // Overwrites any earlier saved code. A write failure is reported through error and
                // the method returns false.
                File.WriteAllText(LicFile(), sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex) { error = "保存授权失败：" + ex.Message; return false; }
            return true;
        }

        // 判断是否可用。返回 status 供 UI 显示；daysLeft 为试用剩余天数，已激活时为 9999。
        public static bool Usable(out string status, out int daysLeft)
        {
            status = ""; daysLeft = 0;
            // An online record takes precedence. When one loads, the saved code and the trial are
            // not consulted, even if the online licence has expired.
            OnlineRec on = LoadOnline();
            if (on != null)
            {
                DateTime expO;
                if (!ParseDate8(on.Expire, out expO)) { status = "授权记录损坏，请重新激活"; return false; }
                if (expO.Date < DateTime.Now.Date) { status = "激活已于 " + expO.ToString("yyyy-MM-dd") + " 到期"; return false; }
                // Days since lastok. For example, a lastok 3.5 days ago is usable with an offline
                // note of 3 days, while 7.5 days fails and asks for an online check.
                double offO = (DateTime.Now - new DateTime(on.LastOk)).TotalDays;
                // Fails when lastok lies more than a day after the current time.
                if (offO < -1) { status = "系统时间异常，请校正后重试"; return false; }
                if (offO <= GRACE_DAYS) { status = (expO.Year >= 9999 ? "已激活 · 永久授权" : "已激活 · 有效期至 " + expO.ToString("yyyy-MM-dd")) + (offO >= 1 ? "（离线 " + (int)offO + " 天）" : ""); daysLeft = 9999; return true; }
                status = "需联网校验（已离线 " + (int)offO + " 天）"; return false;
            }
            string code = SavedCode();
            if (code.Length > 0)
            {
                DateTime expiry; string err;
                // The saved code is verified again on every call, so its signature and expiry are
                // checked each time.
                if (VerifyCode(code, out expiry, out err)) { status = expiry.Year >= 9999 ? "已激活 · 永久授权" : "已激活 · 有效期至 " + expiry.ToString("yyyy-MM-dd"); daysLeft = 9999; return true; }
                // A saved code that fails, for instance because it has expired, blocks use here
                // rather than falling back to the trial.
                status = err; return false;
            }
            // FirstRun creates or refreshes trial.dat as a side effect.
            long first = FirstRun();
            double days = (DateTime.Now - new DateTime(first)).TotalDays;
            // A first-run time more than one day ahead of the current clock ends the trial.
            if (days < -1) { status = "试用已结束（系统时间异常）"; return false; }
            double left = TRIAL_DAYS - days;
            if (left <= 0) { status = "免费试用已结束"; return false; }
            // Partial days round up: 1.2 days used leaves 1.8, which is shown as 2 days.
            daysLeft = (int)Math.Ceiling(left);
            status = "免费试用剩 " + daysLeft + " 天";
            return true;
        }

        // 在线授权文件存激活码、机器码、到期日、token、lastok(上次成功校验时间) 与验签
        static string OnlineFile() { return Path.Combine(Dir(), "online.dat"); }
        /// <summary>
        /// The tag is taken over code, expire and lastok joined with | under the ONLINE scope.
        /// </summary>
        static string OnlineSig(string code, string expire, long lastOk)
        { return FileTag("ONLINE", code + "|" + expire + "|" + lastOk); }

        // 读本地联网授权文件；读不到/验签不过/激活码或 lastok 缺失 → null
        static OnlineRec LoadOnline()
        {
            try
            {
                string f = OnlineFile();
                if (!File.Exists(f)) return null;
                string txt = File.ReadAllText(f, Encoding.UTF8);
                var r = new OnlineRec();
                string sig = "";
                foreach (var ln in txt.Split('\n'))
                {
                    string t = ln.Trim();
                    // A later line for the same key overwrites an earlier one, and unknown lines
                    // are ignored.
                    if (t.StartsWith("code=")) r.Code = t.Substring(5);
                    else if (t.StartsWith("machine=")) r.Machine = t.Substring(8);
                    else if (t.StartsWith("expire=")) r.Expire = t.Substring(7);
                    else if (t.StartsWith("token=")) r.Token = t.Substring(6);
                    else if (t.StartsWith("lastok=")) { r.LastOk = 0; long.TryParse(t.Substring(7), out r.LastOk); }
                    else if (t.StartsWith("sig=")) sig = t.Substring(4);
                }
                // A record without a code or a positive lastok counts as absent, so Usable falls
                // through to the saved code and the trial.
                if (r.Code.Length == 0 || r.LastOk <= 0) return null;
                if (sig != OnlineSig(r.Code, r.Expire, r.LastOk)) return null;
                return r;
            }
            catch { return null; }
        }

        // 写本地联网授权文件（防篡改标签 = HMAC(code/expire/lastok)）
        static bool SaveOnline(string code, string expire, string token, long lastOk)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append("code=").Append(code).Append("\r\n");
                // The current machine code is recorded each time the file is written.
                sb.Append("machine=").Append(MachineCode()).Append("\r\n");
                sb.Append("expire=").Append(expire).Append("\r\n");
                sb.Append("token=").Append(token).Append("\r\n");
                sb.Append("lastok=").Append(lastOk).Append("\r\n");
                sb.Append("sig=").Append(OnlineSig(code, expire, lastOk)).Append("\r\n");
                // Replaces the whole file. The bool result tells whether the write succeeded.
                File.WriteAllText(OnlineFile(), sb.ToString(), Encoding.UTF8);
                return true;
            }
            catch { return false; }
        }

        // ================= 联网激活 / 校验 =================
        // 激活：先本地验签名（防呆），再 POST 到校验接口
        public static bool OnlineActivate(string code, out string error)
        {
            error = "";
            string c = Clean(code);
            DateTime exp; string lerr;
            // The local check runs first, so malformed, mistyped or expired codes are rejected
            // without a network call.
            if (!VerifyCode(c, out exp, out lerr)) { error = lerr; return false; }
            if (VerifyUrl.Length == 0)
            {
                // 没配置校验接口 → 只做本地激活码校验
                return TryActivate(c, out error);
            }
            // The body is form-encoded, and both values are escaped with Uri.EscapeDataString.
            string body = "action=activate&code=" + Uri.EscapeDataString(c) + "&machine=" + Uri.EscapeDataString(MachineCode());
            string netErr;
            string resp = HttpPost(VerifyUrl, body, out netErr);
            if (resp.Length == 0)
            {
                // An empty response means HttpPost failed or the server sent no body. In the first
                // case, netErr holds the exception message.
                error = netErr.Length > 0 ? netErr : "联网激活失败：服务器没有响应";
                return false;
            }
            // JsonBool accepts true, 1 or ok as the value of the ok key. Anything else, including
            // a missing key, counts as a refusal.
            if (!JsonBool(resp, "ok"))
            {
                error = JsonStr(resp, "msg");
                if (error.Length == 0) error = "服务器拒绝激活（可能该激活码已绑定别的电脑或已被停用）";
                return false;
            }
            string expire = JsonStr(resp, "expire");
            // The server's expire value is used when present. Without one, the date embedded in
            // the code is stored.
            if (expire.Length == 0) expire = exp.ToString("yyyyMMdd");
            string token = JsonStr(resp, "token");
            SaveOnline(c, expire, token, DateTime.Now.Ticks);
            // 同时也把激活码写到本地，失败也不影响
            TryActivate(c, out lerr);
            return true;
        }

        // 联网复核已有的在线授权，成功则刷新上次校验时间
        public static bool OnlineVerify(out string error)
        {
            error = "";
            OnlineRec rec = LoadOnline();
            if (rec == null) { error = "本机还没有联网激活记录"; return false; }
            // Succeeds without touching online.dat, so lastok stays as it was and the grace period
            // keeps counting.
            if (VerifyUrl.Length == 0)
            {
                return true;
            }
            string body = "action=verify&code=" + Uri.EscapeDataString(rec.Code) + "&machine=" + Uri.EscapeDataString(MachineCode());
            string netErr;
            string resp = HttpPost(VerifyUrl, body, out netErr);
            if (resp.Length == 0) { error = netErr; return false; }
            if (!JsonBool(resp, "ok"))
            {
                error = JsonStr(resp, "msg");
                if (error.Length == 0) error = "服务器判定该授权已失效";
                return false;
            }
            string expire = JsonStr(resp, "expire");
            if (expire.Length == 0) expire = rec.Expire;
            // Keeps the stored code and token, takes the server's expire if given, and resets
            // lastok to now, which restarts the grace period.
            SaveOnline(rec.Code, expire, rec.Token, DateTime.Now.Ticks);
            return true;
        }

        // 是否有有效的联网激活记录
        public static bool IsOnlineActivated()
        {
            return LoadOnline() != null;
        }

        // 离线宽限期剩余天数：返回 -1=没有联网激活记录，0=已经超期
        public static int OfflineDaysLeft()
        {
            OnlineRec r = LoadOnline();
            if (r == null) return -1;
            // Negative offsets are clamped to 0, which gives the full 7 days. For example, 2.3
            // days offline leaves 4.7, returned as 5, while 7.5 days gives -0.5, returned as 0.
            double off = (DateTime.Now - new DateTime(r.LastOk)).TotalDays;
            if (off < 0) off = 0;
            double left = GRACE_DAYS - off;
            return left >= 0 ? (int)Math.Ceiling(left) : 0;
        }

        /// <summary>
        /// Parses a yyyyMMdd string. It fails on null, on a wrong length, on non-numeric fields or
        /// on an impossible date such as month 13.
        /// </summary>
        static bool ParseDate8(string s, out DateTime d)
        {
            d = DateTime.MinValue;
            if (s == null || s.Length != 8) return false;
            int y, mo, dd;
            if (!int.TryParse(s.Substring(0, 4), out y)) return false;
            if (!int.TryParse(s.Substring(4, 2), out mo)) return false;
            if (!int.TryParse(s.Substring(6, 2), out dd)) return false;
            try { d = new DateTime(y, mo, dd); return true; } catch { return false; }
        }

        // ================= 联网 =================
        static string HttpPost(string url, string body, out string error)
        {
            error = "";
            try
            {
                // Forces TLS 1.2 for the whole process before the request. A failure to set it is
                // ignored.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                // Sets 12-second limits for the request and for reading or writing the stream.
                req.Timeout = 12000; req.ReadWriteTimeout = 12000;
                req.UserAgent = "GalviVan/1.3";
                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentLength = data.Length;
                using (var rs = req.GetRequestStream()) { rs.Write(data, 0, data.Length); }
                // GetResponse throws a WebException on HTTP error statuses, so those also end in
                // the catch below with an empty result.
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) { return sr.ReadToEnd(); }
            }
            catch (Exception ex)
            {
                error = "联网失败：" + ex.Message; return "";
            }
        }

        // 极简 JSON 取值；读字符串（去引号）或数字/布尔（原样）
        static string JsonStr(string json, string key)
        {
            // Finds the first case-insensitive occurrence of the quoted key anywhere in the text,
            // then the next colon after it, without parsing the JSON structure.
            if (json == null) return "";
            string k = "\"" + key + "\"";
            int i = json.IndexOf(k, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return "";
            i = json.IndexOf(':', i + k.Length);
            if (i < 0) return "";
            i++;
            while (i < json.Length && Char.IsWhiteSpace(json[i])) i++;
            if (i >= json.Length) return "";
            // 字符串
            if (json[i] == '"')
            {
                var sb = new StringBuilder();
                i++;
                while (i < json.Length && json[i] != '"')
                {
                    // A backslash makes the next character be taken literally, so \" yields a
                    // quote but \n yields the letter n.
                    if (json[i] == '\\' && i + 1 < json.Length) i++;
                    sb.Append(json[i]);
                    i++;
                }
                return sb.ToString();
            }
            // 数字/布尔：字母数字、小数点与正负号
            int s2 = i;
            while (i < json.Length && (Char.IsLetterOrDigit(json[i]) || json[i] == '-' || json[i] == '+' || json[i] == '.')) i++;
            return json.Substring(s2, i - s2);
        }
        static bool JsonBool(string json, string key)
        {
            string v = JsonStr(json, key).Trim().ToLowerInvariant();
            // The value is trimmed and lowercased first, so True and OK also count.
            return v == "true" || v == "1" || v == "ok";
        }

        // 清理码串并去掉横线（用户可能带横线 / 空格输入）
        static string Normalize(string s)
        {
            // Example: zh-2027-1231 becomes ZH20271231.
            return Clean(s).Replace("-", "");
        }
        // 规范化：全大写，只留数字、字母与横线，并去掉首尾横线
        static string Clean(string s)
        {
            if (s == null) return "";
            var sb = new StringBuilder();
            foreach (char ch0 in s.Trim().ToUpperInvariant())
            {
                char ch = ch0;
                // Only ASCII letters and digits survive the uppercasing. Spaces, punctuation and
                // all other characters are dropped.
                if ((ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'Z'))
                    sb.Append(ch);
                else if (ch == '-')
                    sb.Append('-');
            }
            // Only leading and trailing dashes are trimmed. Example: " zh-20271231 -k7m2- "
            // becomes ZH-20271231-K7M2.
            string t = sb.ToString().Trim('-');
            return t;
        }

        // ---- 哈希（SHA-256，用于机器码）----
        static byte[] Hash(string s)
        {
            // Called only by MachineCode.
            using (var sha = System.Security.Cryptography.SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(s));
        }
        static string Base32(byte[] data)
        {
            var sb = new StringBuilder();
            int buf = 0, bits = 0;
            foreach (byte b in data)
            {
                buf = (buf << 8) | b; bits += 8;
                // bits never exceeds 12, so the bits still needed stay in the low end of buf and
                // older high bits do not affect the masked 5-bit index.
                while (bits >= 5) { sb.Append(ALPHABET[(buf >> (bits - 5)) & 31]); bits -= 5; }
            }
            // Leftover bits are padded with zeros on the right. Example: the single byte 0xFF
            // gives index 31 (Z), then its last 3 bits pad to index 28 (W), so the result is ZW.
            if (bits > 0) sb.Append(ALPHABET[(buf << (5 - bits)) & 31]);
            return sb.ToString();
        }

        // ---- 读配置文件 ----
        static string ReadTextAuto(string path)
        {
            try
            {
                byte[] b = File.ReadAllBytes(path);
                // Strict UTF-8 throws on invalid bytes, so a GBK-encoded file falls through to
                // code page 936. A BOM (as Notepad writes) is dropped so the first key still matches.
                try { return new UTF8Encoding(false, true).GetString(b).TrimStart('\uFEFF'); } catch { }
                // If code page 936 also fails, the method falls through and returns an empty
                // string.
                try { return Encoding.GetEncoding(936).GetString(b); } catch { }
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Reads key=value lines from 授权配置.txt in addonDir into the public static settings. A
        /// missing file leaves the settings empty.
        /// </summary>
        public static void LoadConfig(string addonDir)
        {
            try
            {
                string f = Path.Combine(addonDir, "授权配置.txt");
                if (!File.Exists(f)) return;
                string txt = ReadTextAuto(f);
                foreach (var ln in txt.Replace("\r", "").Split('\n'))
                {
                    string l = ln.Trim();
                    // Lines with no =, or starting with =, are skipped. Only the first = splits
                    // the line, so values may themselves contain =.
                    int eq = l.IndexOf('=');
                    if (eq > 0)
                    {
                        string k = l.Substring(0, eq).Trim();
                        string v = l.Substring(eq + 1).Trim();
                        // Keys must match exactly after trimming. A repeated key overwrites the
                        // earlier value, and both 官方网站 and 官网 set Website.
                        if (k == "购买链接") BuyUrl = v;
                        else if (k == "客服") Contact = v;
                        else if (k == "校验地址") VerifyUrl = v;
                        else if (k == "官方网站") Website = v;
                        else if (k == "官网") Website = v;
                        else if (k == "更新地址") UpdateUrl = v;
                        else if (k == "最新版本") LatestVersion = v;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Holds the parsed fields of online.dat. The strings start empty, so the Length checks in
        /// LoadOnline never meet null.
        /// </summary>
        class OnlineRec
        {
            public long LastOk;
            public string Code = "", Machine = "", Expire = "", Token = "";
        }
    }
}
