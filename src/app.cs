/*
 * Validates and stores a daily list of collection times as ascending Beijing-time minutes, and
 * keeps the Unix time of the next due run in a JSON settings file. Load normalizes the times and
 * fills in a missing next run, Configure applies edits, and Claim or SkipElapsed moves next_at
 * past now once a run is due. Every save writes a sibling ".new" file and then swaps it in, so an
 * interrupted write leaves the previous file intact. A pasted access token is cleaned, checked
 * against a fixed pattern, and kept encrypted for the current Windows user. Writes of the token
 * are serialized through a named mutex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal sealed class CalendarSchedule {
    internal const string DefaultTimes = "06:00,14:00,20:00";
    public string times = DefaultTimes;
    public bool enabled = true;
    public double next_at;
    /// <summary>
    /// Accepts 1–2 digit hours with optional ASCII or full-width colon minutes, separated by
    /// commas, semicolons, enumeration marks or whitespace, e.g. "14:30 6" gives "06:00,14:30". The
    /// SortedSet drops duplicates and sorts ascending, which Next relies on; an empty piece fails
    /// the match and throws.
    /// </summary>
    internal static string Normalize(string value) {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 512) throw new InvalidOperationException("请填写每日时刻，例如 06:00,14:00,20:00（北京时间）");
        SortedSet<int> minutesList = new SortedSet<int>();
        foreach (string part in Regex.Split(value.Trim(), @"[,，;；、\s]+")) {
            Match match = Regex.Match(part, @"^([0-9]{1,2})(?:[:：]([0-9]{2}))?$");
            int hour = match.Success ? int.Parse(match.Groups[1].Value) : -1;
            int minute = match.Success && match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 0;
            if (hour < 0 || hour > 23 || minute > 59) throw new InvalidOperationException("采集时刻应为00:00至23:59，用逗号分隔");
            minutesList.Add(hour * 60 + minute);
        }
        // The count check runs after duplicates are merged, so "6,06:00" counts as one time.
        if (minutesList.Count > 24) throw new InvalidOperationException("每日最多设置24个采集时刻");
        return string.Join(",", minutesList.Select(n => (n / 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture) + ":" + (n % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture)));
    }
    internal static double Stamp(DateTimeOffset at) { return (at - new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero)).TotalSeconds; }
    /// <summary>
    /// Scans today's times in Beijing time and takes the first one after now, or the first one at
    /// or after now when inclusive; e.g. times "06:00,14:00,20:00" at 21:00 give 06:00 the next
    /// day.
    /// </summary>
    internal static double Next(string value, DateTimeOffset now, bool inclusive = false) {
        DateTimeOffset beijing = now.ToOffset(TimeSpan.FromHours(8));
        DateTimeOffset day = new DateTimeOffset(beijing.Year, beijing.Month, beijing.Day, 0, 0, 0, TimeSpan.FromHours(8));
        int[] minutesList = Normalize(value).Split(',').Select(part => int.Parse(part.Substring(0, 2)) * 60 + int.Parse(part.Substring(3, 2))).ToArray();
        foreach (int minutes in minutesList) {
            DateTimeOffset candidate = day.AddMinutes(minutes);
            // Because minutesList is ascending, the first candidate that passes is the earliest
            // one.
            if (inclusive ? candidate >= beijing : candidate > beijing) return Stamp(candidate);
        }
        return Stamp(day.AddDays(1).AddMinutes(minutesList[0]));
    }
    internal static CalendarSchedule Load(string path, DateTimeOffset now) {
        // With no file, the defaults apply (three times, enabled); a file that deserializes to
        // null is rejected.
        CalendarSchedule schedule = File.Exists(path) ? new JavaScriptSerializer().Deserialize<CalendarSchedule>(File.ReadAllText(path)) : new CalendarSchedule();
        if (schedule == null) throw new InvalidOperationException("定时配置为空，请重新保存");
        schedule.times = Normalize(schedule.times);
        // A zero, negative, NaN or infinite next_at is recomputed inclusively, so a time equal to
        // now still counts as due, and is saved at once.
        if (schedule.next_at <= 0 || double.IsNaN(schedule.next_at) || double.IsInfinity(schedule.next_at)) { schedule.next_at = Next(schedule.times, now, true); schedule.Save(path); }
        return schedule;
    }
    internal void Save(string path) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temporary = path + ".new";
        File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(this), new UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
    }
    internal void Configure(string value, bool active, string path, DateTimeOffset now) {
        string normalized = Normalize(value);
        // The new state is built and saved before any field changes, so a failed save leaves this
        // object as it was.
        CalendarSchedule next = new CalendarSchedule { times = normalized, enabled = active, next_at = next_at };
        // next_at is kept unless the times changed, the schedule was turned back on, or next_at
        // was never set.
        if (times != normalized || (!enabled && active) || next_at <= 0) next.next_at = Next(normalized, now, true);
        next.Save(path); times = next.times; enabled = next.enabled; next_at = next.next_at;
    }
    internal bool Claim(string path, DateTimeOffset now) {
        // Returns true at most once per due time, because Advance moves next_at strictly past now.
        if (!enabled || next_at > Stamp(now)) return false;
        Advance(path, now); return true;
    }
    internal void SkipElapsed(string path, DateTimeOffset now) {
        // Moves past missed runs without reporting them as due.
        if (next_at <= Stamp(now)) Advance(path, now);
    }
    private void Advance(string path, DateTimeOffset now) {
        CalendarSchedule next = new CalendarSchedule { times = times, enabled = enabled, next_at = Next(times, now) };
        next.Save(path); next_at = next.next_at;
    }
}

internal static class SharedDataToken {
    private static readonly string DirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUAMEDEXDataConnection");
    private static readonly string TokenPath = Path.Combine(DirectoryPath, "token.dat");
    /// <summary>
    /// Token must be "dct1_" followed by exactly 64 lowercase hex digits; \A and \z also reject a
    /// trailing newline.
    /// </summary>
    internal static bool IsShared(string token) { return token != null && Regex.IsMatch(token, @"\Adct1_[0-9a-f]{64}\z"); }
    internal static string Require(string input) {
        string token = TrimPaste(input);
        // Removes one matching pair of straight, backtick or curly quotes, then trims again.
        if (token.Length >= 2 && ((token[0] == '"' && token[token.Length - 1] == '"') || (token[0] == '\'' && token[token.Length - 1] == '\'') || (token[0] == '`' && token[token.Length - 1] == '`') || (token[0] == '“' && token[token.Length - 1] == '”'))) token = TrimPaste(token.Substring(1, token.Length - 2));
        if (token.Length == 0) throw new InvalidOperationException("请先填写 QUAMEDEX 数据 Token");
        if (!IsShared(token)) throw new InvalidOperationException("数据 Token 格式有误，请重新复制");
        return token;
    }
    /// <summary>
    /// Strips whitespace, BOM and zero-width spaces, in any mix, from both ends.
    /// </summary>
    private static string TrimPaste(string value) { return Regex.Replace(value ?? "", @"\A[\s\uFEFF\u200B]+|[\s\uFEFF\u200B]+\z", ""); }
    internal static string Read(string fallback) {
        // A missing, unreadable, undecryptable or malformed file all give the fallback, and null
        // is turned into an empty string.
        try { if (!File.Exists(TokenPath)) return fallback ?? ""; string token = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(TokenPath), null, DataProtectionScope.CurrentUser)); return IsShared(token) ? token : fallback ?? ""; }
        catch (IOException) { return fallback ?? ""; } catch (UnauthorizedAccessException) { return fallback ?? ""; } catch (CryptographicException) { return fallback ?? ""; }
    }
    internal static void Save(string token) {
        // Invalid tokens are ignored, and an unchanged token skips the write.
        if (!IsShared(token) || Read("") == token) return;
        using (Mutex mutex = new Mutex(false, @"Local\QUAMEDEXDataConnection.Token")) {
            bool locked = false;
            try {
                try { locked = mutex.WaitOne(TimeSpan.FromSeconds(3)); }
                catch (AbandonedMutexException) { locked = true; }
                if (!locked) throw new IOException("无法保存数据 Token，请稍后重试");
                Directory.CreateDirectory(DirectoryPath);
                string temporary = TokenPath + ".new";
                File.WriteAllBytes(temporary, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
                if (File.Exists(TokenPath)) File.Replace(temporary, TokenPath, null);
                else File.Move(temporary, TokenPath);
            } finally { if (locked) mutex.ReleaseMutex(); }
        }
    }
}
