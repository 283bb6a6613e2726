/*
 * Keeps the process-wide licence state and updates it from a licence endpoint and a local cache
 * file. StartBackgroundRefresh loads the cached token first and then refreshes in the background.
 * Refresh and Activate post to the endpoint, and Reply verifies the signed answer, turns it into a
 * LicenseInfo and stores it. When the licence is open, Reply also writes the token and a timestamp
 * to the state file that LoadCached, HasFreshCache and GetStoredKey read later. Every state change
 * goes through Store under one lock, and network or file failures are logged or swallowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using App.Text;

namespace App.Ui
{
    internal static class LicenseManager
    {
        /// <summary>
        /// One client serves all calls, and its six-second timeout bounds each blocking request.
        /// </summary>
        static readonly HttpClient Client = CreateHttpClient();
        /// <summary>
        /// Starts as Unknown. A non-forced Refresh skips the network only while no key is stored
        /// and the state is still Unknown.
        /// </summary>
        static LicenseInfo current = new LicenseInfo { Status = JobStage.Unknown };
        static readonly object Sync = new object();
        static string productVersion = StringTable.StringEntry9();

        public static string GetProductVersion() => productVersion;
        public static void SetProductVersion(string value) { productVersion = value; }
        /// <summary>
        /// Returns the stored object itself, not a copy; updates replace it instead of changing it.
        /// </summary>
        public static LicenseInfo GetCurrentState() { lock (Sync) return current; }

        static string Folder() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.StringEntry96());
        static string StateFile() => Path.Combine(Folder(), StringTable.StringEntry1135());
        /// <summary>
        /// An override file in the settings folder can redirect requests. Its trimmed text loses
        /// trailing slashes so request paths can be appended to it. A missing, empty or unreadable
        /// file gives the built-in address.
        /// </summary>
        static string Endpoint()
        {
            try
            {
                string f = Path.Combine(Folder(), StringTable.StringEntry1136());
                if (File.Exists(f))
                {
                    string line = File.ReadAllText(f).Trim();
                    if (!string.IsNullOrWhiteSpace(line)) return line.TrimEnd('/');
                }
            }
            catch { }
            return StringTable.StringEntry1137();
        }

        static HttpClient CreateHttpClient()
        {
            // Adds TLS 1.2 to the enabled protocols without removing any others; a failure here is
            // ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { }
            return new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
        }

        /// <summary>
        /// LoadCached runs first, on the calling thread, so a state exists at once. The network
        /// refresh then runs on the thread pool, and its failures are dropped.
        /// </summary>
        public static void StartBackgroundRefresh()
        {
            LoadCached();
            Task.Run(() => { try { Refresh(false); } catch { } });
        }

        /// <summary>
        /// The key comes from the current state or the cached token. Without a key, an activation
        /// with an empty key is posted. With a key, a validation is posted; if its verified answer
        /// is invalid for the StringEntry1143 reason, a new activation with the same key replaces
        /// it. A null answer keeps the current state.
        /// </summary>
        public static LicenseInfo Refresh(bool force = true)
        {
            string key = GetStoredKey();
            string raw;
            if (string.IsNullOrEmpty(key))
            {
                if (!force && GetCurrentState().Status == JobStage.Unknown) return GetCurrentState();
                raw = Post(StringTable.StringEntry1138(), ActivationBody(StringTable.StringEntry9()));
            }
            else
            {
                raw = Post(StringTable.StringEntry1139(), ValidationBody(key));
                Dictionary<string, object> data = raw != null ? SignedTokenReader.VerifyAndDecode(raw, StringTable.StringEntry1140()) : null;
                if (data != null)
                {
                    bool? valid = Truthy(data, StringTable.StringEntry1141());
                    if (valid == false && Text(data, StringTable.StringEntry1142()) == StringTable.StringEntry1143())
                        raw = Post(StringTable.StringEntry1138(), ActivationBody(key));
                }
            }

            if (raw == null) return GetCurrentState();
            Reply(raw, true);
            return GetCurrentState();
        }

        /// <summary>
        /// Unlike Refresh, this always posts, even for a blank key. When no answer comes back, a
        /// new state keeps the previous status but carries the StringEntry1144 text as ProductKey,
        /// with no owner and no expiry.
        /// </summary>
        public static LicenseInfo Activate(string key)
        {
            string fp = Post(StringTable.StringEntry1138(),
                ActivationBody((key ?? StringTable.StringEntry9()).Trim()));
            if (fp == null)
            {
                LicenseInfo l = new LicenseInfo();
                l.Status = GetCurrentState().Status;
                l.ProductKey = StringTable.StringEntry1144();
                Store(l);
                return GetCurrentState();
            }
            Reply(fp, true);
            return GetCurrentState();
        }

        /// <summary>
        /// Blocks on the asynchronous calls. The answer field is read whatever the HTTP status
        /// code. A body without that field gives null, and so does any exception, after it is
        /// logged.
        /// </summary>
        internal static string Post(string path, string body)
        {
            try
            {
                using (HttpContent rq = new StringContent(body, Encoding.UTF8, StringTable.StringEntry1145()))
                using (HttpResponseMessage response = Client.PostAsync(Endpoint() + path, rq).GetAwaiter().GetResult())
                {
                    var reader = response.Content.ReadAsStringAsync().GetAwaiter();
                    return ExtractJsonString(reader.GetResult(), StringTable.StringEntry1146());
                }
            }
            catch (Exception e) { ApartmentValidation.Logger.AppendLine(StringTable.StringEntry1147() + e.Message); return null; }
        }

        /// <summary>
        /// Builds the activation body from four escaped values: the key, the machine fingerprint,
        /// the product version and the plugin version, joined by fixed StringTable pieces.
        /// </summary>
        static string ActivationBody(string key)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            sb.Append(StringTable.StringEntry1148()).Append(Esc(key)).Append(StringTable.StringEntry1149());
            sb.Append(StringTable.StringEntry1150()).Append(Esc(ApartmentBuckets.MachineFingerprint.GetFingerprint())).Append(StringTable.StringEntry1149());
            sb.Append(StringTable.StringEntry1151()).Append(Esc(GetProductVersion())).Append(StringTable.StringEntry1149());
            sb.Append(StringTable.StringEntry1152()).Append(Esc(PluginVersion())).Append(StringTable.StringEntry201());
            sb.Append('}');
            return sb.ToString();
        }
        /// <summary>
        /// The validation body carries only the key and the fingerprint.
        /// </summary>
        static string ValidationBody(string key) =>
            StringTable.StringEntry1153() + Esc(key) + StringTable.StringEntry1154() + Esc(ApartmentBuckets.MachineFingerprint.GetFingerprint()) + StringTable.StringEntry1155();

        /// <summary>
        /// An answer that fails verification is logged and leaves the current state unchanged. A
        /// missing validity flag counts as closed.
        /// </summary>
        static void Reply(string json, bool saveCtx)
        {
            Dictionary<string, object> msg = SignedTokenReader.VerifyAndDecode(json, StringTable.StringEntry1140());
            if (msg == null) { ApartmentValidation.Logger.AppendLine(StringTable.StringEntry1156()); return; }
            bool open = Truthy(msg, StringTable.StringEntry1141()).GetValueOrDefault();
            string plan = Text(msg, StringTable.StringEntry1157());
            string reason = Text(msg, StringTable.StringEntry1142());
            string key = Text(msg, StringTable.StringEntry1158());
            DateTime? expires = Date(Text(msg, StringTable.StringEntry1159()));
            LicenseInfo info = new LicenseInfo();
            // Owner receives the key field and ProductKey the reason text; GetStoredKey reads the
            // key back from Owner.
            info.Owner = key;
            info.ProductKey = reason;
            info.ExpiresOn = expires;
            LicenseInfo resolved = info;

            // An open licence becomes Queued for the StringEntry1160 plan and Draft for any other
            // plan. A closed one takes its stage from the reason.
            if (open)
                resolved.Status = plan == StringTable.StringEntry1160() ? JobStage.Queued : JobStage.Draft;
            else
                resolved.Status = MapStatus(reason);

            Store(resolved);
            // Only open answers are cached, so a refusal does not overwrite an earlier good token.
            if (saveCtx && open) SaveCtx(json);
        }

        /// <summary>
        /// Three reason texts map to Suspended, Running and Finished. Any other reason, null
        /// included, gives Resumed.
        /// </summary>
        static JobStage MapStatus(string reason)
        {
            if (reason == StringTable.StringEntry1161()) return JobStage.Suspended;
            if (reason == StringTable.StringEntry1162()) return JobStage.Running;
            if (reason == StringTable.StringEntry1163()) return JobStage.Finished;
            return JobStage.Resumed;
        }

        /// <summary>
        /// A missing state file, a token that fails verification or any exception all give Resumed.
        /// A verified token counts only while its expiry lies ahead and the save time is within its
        /// grace days. With 7 grace days, a file saved 5 days ago passes and one saved 8 days ago
        /// gives Running. A missing save time counts as within grace.
        /// </summary>
        static void LoadCached()
        {
            try
            {
                if (!File.Exists(StateFile()))
                {
                    LicenseInfo l = new LicenseInfo(); l.Status = JobStage.Resumed; Store(l); return;
                }
                string token = null;
                DateTime? savedAt = null;
                foreach (string line in File.ReadAllLines(StateFile()))
                {
                    // The fixed offsets 6 and 12 must equal the lengths of the two prefixes that
                    // SaveCtx writes, and must change if a prefix changes. A later line with the
                    // same prefix overrides an earlier one.
                    if (line.StartsWith(StringTable.StringEntry1166(), StringComparison.Ordinal)) token = line.Substring(6).Trim();
                    else if (line.StartsWith(StringTable.StringEntry1167(), StringComparison.Ordinal)) savedAt = Date(line.Substring(12).Trim());
                }
                Dictionary<string, object> data = token != null ? SignedTokenReader.VerifyAndDecode(token, StringTable.StringEntry1140()) : null;
                if (data == null) { LicenseInfo x = new LicenseInfo(); x.Status = JobStage.Resumed; Store(x); return; }
                string plan = Text(data, StringTable.StringEntry1157());
                string key = Text(data, StringTable.StringEntry1158());
                DateTime? expires = Date(Text(data, StringTable.StringEntry1159()));
                // A missing or non-long grace value counts as 0 days.
                int graceDays = (int)Number(data, StringTable.StringEntry1168()).GetValueOrDefault();
                var now = DateTime.UtcNow;
                bool net = expires.HasValue && now < expires.Value;
                bool off = !savedAt.HasValue || (now - savedAt.Value).TotalDays <= graceDays;
                LicenseInfo l0 = new LicenseInfo();
                l0.Owner = key;
                l0.ExpiresOn = expires;
                LicenseInfo info = l0;
                if (net && off) info.Status = plan == StringTable.StringEntry1160() ? JobStage.Queued : JobStage.Draft;
                else info.Status = JobStage.Running;
                Store(info);
            }
            catch (Exception e1)
            {
                ApartmentValidation.Logger.AppendLine(StringTable.StringEntry1169() + e1.Message);
                LicenseInfo x = new LicenseInfo(); x.Status = JobStage.Resumed; Store(x);
            }
        }

        /// <summary>True when the server's answer was saved less than a day ago.</summary>
        public static bool HasFreshCache()
        {
            try
            {
                // Reads only the first timestamp line. An unparsable time, a missing file or any
                // read error gives false.
                if (!File.Exists(StateFile())) return false;
                foreach (string line in File.ReadAllLines(StateFile()))
                    if (line.StartsWith(StringTable.StringEntry1167(), StringComparison.Ordinal))
                    {
                        DateTime? savedAt = Date(line.Substring(12).Trim());
                        return savedAt.HasValue && (DateTime.UtcNow - savedAt.Value).TotalDays < 1;
                    }
            }
            catch { }
            return false;
        }

        static void SaveCtx(string j)
        {
            try
            {
                // Overwrites the whole state file with the token line and a UTC timestamp line,
                // written as UTF-8 without a byte-order mark. Write failures are only logged.
                if (!Directory.Exists(Folder())) Directory.CreateDirectory(Folder());
                string w0 = DateTime.UtcNow.ToString(StringTable.StringEntry1170(), CultureInfo.InvariantCulture);
                File.WriteAllText(StateFile(), StringTable.StringEntry1166() + j + Environment.NewLine + StringTable.StringEntry1167() + w0 + Environment.NewLine,
                    new UTF8Encoding(false));
            }
            catch (Exception e1) { ApartmentValidation.Logger.AppendLine(StringTable.StringEntry1171() + e1.Message); }
        }

        static string GetStoredKey()
        {
            // The in-memory owner wins. Otherwise the first token line in the state file that
            // verifies supplies the key, which can itself be null; an unreadable file gives null.
            string key = GetCurrentState().Owner;
            if (!string.IsNullOrEmpty(key)) return key;
            try
            {
                if (File.Exists(StateFile()))
                    foreach (string line in File.ReadAllLines(StateFile()))
                        if (line.StartsWith(StringTable.StringEntry1166(), StringComparison.Ordinal))
                        {
                            Dictionary<string, object> data = SignedTokenReader.VerifyAndDecode(line.Substring(6).Trim(), StringTable.StringEntry1140());
                            if (data != null) return Text(data, StringTable.StringEntry1158());
                        }
            }
            catch { }
            return null;
        }

        static void Store(LicenseInfo v)
        {
            // Replaces the shared reference under the same lock that GetCurrentState takes.
            lock (Sync) current = v;
        }

        /// <summary>
        /// These readers return null when the key is missing or the value has another type. Number
        /// accepts only long values, so an int or double gives null.
        /// </summary>
        static bool? Truthy(Dictionary<string, object> d, string k) => d.TryGetValue(k, out var v) && v is bool b ? (bool?)b : null;
        static string Text(Dictionary<string, object> d, string k) => !d.TryGetValue(k, out var v) ? null : v as string;
        static long? Number(Dictionary<string, object> d, string k) => d.TryGetValue(k, out var v) && v is long l ? (long?)l : null;
        static DateTime? Date(string s)
        {
            // A time without a zone is taken as UTC, and the result is converted to UTC. Blank or
            // unparsable text gives null.
            if (string.IsNullOrWhiteSpace(s)) return null;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)) return d;
            return null;
        }

        internal static string PluginVersion()
        {
            try
            {
                // Takes the informational version cut at the first plus sign, or keeps the whole
                // text when the plus is first or absent. Without that attribute the assembly
                // version is used, and any failure gives StringEntry109.
                var info = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                           ?? Assembly.GetExecutingAssembly().GetName().Version.ToString();
                int plus = info.IndexOf('+');
                return plus > 0 ? info.Substring(0, plus) : info;
            }
            catch { return StringTable.StringEntry109(); }
        }
        static string Esc(string s)
        {
            // Quote, backslash and the five named control characters are replaced by StringTable
            // texts. Other characters below 32 get StringEntry1179 plus their code in the
            // StringEntry1180 format, and everything else is copied. Null or empty input gives
            // StringEntry9.
            if (string.IsNullOrEmpty(s)) return StringTable.StringEntry9();
            StringBuilder ib = new StringBuilder(s.Length + 8);
            foreach (char lk in s)
            {
                switch (lk)
                {
                    case '"': ib.Append(StringTable.StringEntry1172()); continue;
                    case '\\': ib.Append(StringTable.StringEntry1173()); continue;
                    case '\b': ib.Append(StringTable.StringEntry1174()); continue;
                    case '\f': ib.Append(StringTable.StringEntry1175()); continue;
                    case '\n': ib.Append(StringTable.StringEntry1176()); continue;
                    case '\r': ib.Append(StringTable.StringEntry1177()); continue;
                    case '\t': ib.Append(StringTable.StringEntry1178()); continue;
                    default:
                        if (lk < 32) ib.Append(StringTable.StringEntry1179()).Append(((int)lk).ToString(StringTable.StringEntry1180()));
                        else ib.Append(lk);
                        break;
                }
            }
            return ib.ToString();
        }

        /// <summary>
        /// חילוץ ערך מחרוזת מ-JSON לפי מפתח — מוצא את המפתח, מדלג עד הנקודתיים
        /// ומחזיר את ערך-המחרוזת (כולל תווי escape בסיסיים).
        /// </summary>
        static string ExtractJsonString(string j, string key)
        {
            // Finds the first occurrence of the delimited key anywhere in the text, nested objects
            // included, and then requires a string value after the colon. Numbers, objects and
            // null values give null.
            if (string.IsNullOrEmpty(j)) return null;
            string pat = StringTable.StringEntry201() + key + StringTable.StringEntry201();
            int i = j.IndexOf(pat, StringComparison.Ordinal);
            if (i < 0) return null;
            i = j.IndexOf(':', i + pat.Length);
            if (i < 0) return null;
            i++;
            while (i < j.Length && char.IsWhiteSpace(j[i])) i++;
            if (i >= j.Length || j[i] != '"') return null;
            i++;
            var sb = new StringBuilder();
            while (i < j.Length)
            {
                char c = j[i++];
                // A backslash keeps only the next character, so a\"b yields a"b but an escaped n
                // yields the letter n. An unterminated string returns what was read so far.
                if (c == '\\' && i < j.Length) { sb.Append(j[i++]); continue; }
                if (c == '"') break;
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
