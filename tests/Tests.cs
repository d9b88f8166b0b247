/*
 * Exercises CalendarSchedule and SharedDataToken with xUnit facts. Schedule tests fix one instant
 * at 21:00, UTC+8, and compare next_at against At, which builds the same kind of stamp for a
 * Beijing wall-clock hour. xUnit creates a fresh instance for each fact, so every schedule test
 * gets its own file under a new random temp folder and starts without one. Token tests share one
 * real per-user file, so deleting or overwriting it in one test affects what the others read.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class ScheduleTests {
    /// <summary>
    /// With the default times 06:00, 14:00 and 20:00, this instant lies after the day's last run,
    /// so the next default run is 06:00 on day 17.
    /// </summary>
    private static readonly DateTimeOffset Beijing2100 = new DateTimeOffset(2026, 12, 16, 21, 0, 0, TimeSpan.FromHours(8));
    /// <summary>
    /// The random folder does not exist yet, so Load and Configure must create it before writing.
    /// </summary>
    private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "schedule.json");

    /// <summary>
    /// Example: At(17, 6) is 06:00 on day 17 at UTC+8, converted by Stamp into next_at's units.
    /// </summary>
    private static double At(int day, int hour) { return CalendarSchedule.Stamp(new DateTimeOffset(2026, 12, day, hour, 0, 0, TimeSpan.FromHours(8))); }

    [Fact]
    public void NormalizeSortsAndMergesTimes() {
        // Spaces, full-width commas and colons, and semicolons all act as separators. A bare hour
        // means :00, and the repeated 6 merges into one 06:00.
        Assert.Equal("06:00,14:30,20:15", CalendarSchedule.Normalize("14:30 6，20：15;6"));
    }

    [Fact]
    public void NormalizeRejectsBadTimesAndMoreThan24() {
        // Empty, blank, hour 24, minute 60 and a trailing empty entry are each refused.
        foreach (string bad in new[] { "", "  ", "24", "6:60", "6," }) Assert.Throws<InvalidOperationException>(() => CalendarSchedule.Normalize(bad));
        string day = string.Join(",", Enumerable.Range(0, 24).Select(h => h.ToString()));
        // Hours 0 to 23 give 24 times. The extra 0:00 merges with 00:00 and keeps the count at 24,
        // while 0:30 would make 25.
        Assert.Equal(24, CalendarSchedule.Normalize(day + ",0:00").Split(',').Length);
        Assert.Throws<InvalidOperationException>(() => CalendarSchedule.Normalize(day + ",0:30"));
    }

    [Fact]
    public void NextTakesTheFirstTimeAfterNow() {
        Assert.Equal(At(17, 6), CalendarSchedule.Next("06:00,14:00,20:00", Beijing2100));
        // 06:00 UTC is exactly 14:00 at UTC+8. With true, a time equal to now counts; without it,
        // Next moves on to 20:00.
        DateTimeOffset fourteen = new DateTimeOffset(2026, 12, 16, 6, 0, 0, TimeSpan.Zero);
        Assert.Equal(At(16, 14), CalendarSchedule.Next("06:00,14:00,20:00", fourteen, true));
        Assert.Equal(At(16, 20), CalendarSchedule.Next("06:00,14:00,20:00", fourteen));
    }

    [Fact]
    public void LoadWithoutFileWritesDefaults() {
        CalendarSchedule schedule = CalendarSchedule.Load(path, Beijing2100);
        Assert.Equal(CalendarSchedule.DefaultTimes, schedule.times);
        Assert.True(schedule.enabled);
        Assert.Equal(At(17, 6), schedule.next_at);
        // A day later Load still reports 06:00 on the 17th, so it keeps a stored next_at even
        // after it has passed.
        Assert.Equal(At(17, 6), CalendarSchedule.Load(path, Beijing2100.AddDays(1)).next_at);
    }

    [Fact]
    public void LoadRepairsTimesAndNextAndRejectsBlankFile() {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // next_at 0 is recomputed, and the unsorted times are normalized and written back.
        File.WriteAllText(path, "{\"times\":\"20:00 6\",\"enabled\":false,\"next_at\":0}");
        CalendarSchedule schedule = CalendarSchedule.Load(path, Beijing2100);
        Assert.Equal("06:00,20:00", schedule.times);
        Assert.False(schedule.enabled);
        Assert.Equal(At(17, 6), schedule.next_at);
        Assert.Contains("\"times\":\"06:00,20:00\"", File.ReadAllText(path));
        Assert.Equal(At(17, 6), CalendarSchedule.Load(path, Beijing2100.AddDays(5)).next_at);
        // A file holding only whitespace throws instead of being replaced by defaults.
        File.WriteAllText(path, " ");
        Assert.StartsWith("定时配置为空", Assert.Throws<InvalidOperationException>(() => CalendarSchedule.Load(path, Beijing2100)).Message);
    }

    [Fact]
    public void ConfigureSavesNewTimes() {
        CalendarSchedule schedule = CalendarSchedule.Load(path, Beijing2100);
        schedule.Configure("22", true, path, Beijing2100);
        Assert.Equal(At(16, 22), schedule.next_at);
        Assert.Equal("22:00", CalendarSchedule.Load(path, Beijing2100).times);
    }

    [Fact]
    public void ConfigureKeepsOrRecomputesNextAndFailsCleanly() {
        CalendarSchedule schedule = CalendarSchedule.Load(path, Beijing2100);
        // These times normalize to the current ones and stay enabled, so next_at keeps 06:00 on
        // the 17th although now is 07:00. Disabling and re-enabling does recompute it, giving
        // 14:00.
        schedule.Configure("20:00,14,6", true, path, Beijing2100.AddHours(10));
        Assert.Equal(At(17, 6), schedule.next_at);
        schedule.Configure("6,14,20", false, path, Beijing2100);
        schedule.Configure("6,14,20", true, path, Beijing2100.AddHours(10));
        Assert.Equal(At(17, 14), schedule.next_at);
        string saved = File.ReadAllText(path);
        // The bad time throws before anything changes: times, next_at and the file bytes all stay
        // as they were.
        Assert.Throws<InvalidOperationException>(() => schedule.Configure("25", true, path, Beijing2100));
        Assert.Equal(CalendarSchedule.DefaultTimes, schedule.times);
        Assert.Equal(At(17, 14), schedule.next_at);
        Assert.Equal(saved, File.ReadAllText(path));
    }

    [Fact]
    public void ClaimTakesADueRunOnce() {
        CalendarSchedule schedule = CalendarSchedule.Load(path, Beijing2100);
        // Nine hours on is exactly 06:00 on the 17th. The first Claim takes it and saves 14:00 as
        // next, so a second Claim at the same instant gets false.
        DateTimeOffset due = Beijing2100.AddHours(9);
        Assert.True(schedule.Claim(path, due));
        Assert.False(schedule.Claim(path, due));
        Assert.Equal(At(17, 14), CalendarSchedule.Load(path, due).next_at);
    }

    [Fact]
    public void DisabledClaimsNothingAndSkipElapsedMovesPastNow() {
        CalendarSchedule schedule = CalendarSchedule.Load(path, Beijing2100);
        // While disabled, Claim returns false and leaves the past next_at alone. SkipElapsed then
        // moves it to the first time after 21:00 on the 17th.
        schedule.Configure(CalendarSchedule.DefaultTimes, false, path, Beijing2100);
        DateTimeOffset late = Beijing2100.AddDays(1);
        Assert.False(schedule.Claim(path, late));
        Assert.Equal(At(17, 6), schedule.next_at);
        schedule.SkipElapsed(path, late);
        Assert.Equal(At(18, 6), schedule.next_at);
    }
}

// Needs XDG_DATA_HOME set to a fresh folder, as the README's test command does.
public class TokenTests {
    /// <summary>
    /// The uppercased copy of this token serves below as an invalid one.
    /// </summary>
    private static readonly string Token = "dct1_" + new string('a', 32) + new string('0', 32);
    /// <summary>
    /// Same per-user file that Save writes and Read decodes.
    /// </summary>
    private static readonly string TokenPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUAMEDEXDataConnection", "token.dat");

    [Fact]
    public void RequireCleansAPastedToken() {
        // Outer whitespace, the newline and one pair of double quotes are removed.
        Assert.Equal(Token, SharedDataToken.Require(" \"" + Token + "\"\n"));
    }

    [Fact]
    public void RequireStripsOneQuotePairAndExplainsErrors() {
        // Single, back and curly quotes come off, as do zero-width spaces and BOMs on either side.
        foreach (string pasted in new[] { "'" + Token + "'", "`" + Token + "`", "“ " + Token + " ”", " \u200B \uFEFF" + Token, Token + "\uFEFF \u200B " }) Assert.Equal(Token, SharedDataToken.Require(pasted));
        Assert.StartsWith("请先填写", Assert.Throws<InvalidOperationException>(() => SharedDataToken.Require(" \"\" ")).Message);
        // Only one quote pair is removed, so doubled quotes remain and fail the format check.
        Assert.StartsWith("数据 Token 格式有误", Assert.Throws<InvalidOperationException>(() => SharedDataToken.Require("\"\"" + Token + "\"\"")).Message);
    }

    [Fact]
    public void SaveKeepsTheTokenEncrypted() {
        SharedDataToken.Save(Token);
        // The file must not hold the token as plain text, yet Read recovers it and ignores the
        // fallback.
        Assert.DoesNotContain(Token, File.ReadAllText(TokenPath));
        Assert.Equal(Token, SharedDataToken.Read("x"));
    }

    [Fact]
    public void TokenStoreRefusesInvalidTokensAndFallsBack() {
        if (File.Exists(TokenPath)) File.Delete(TokenPath);
        Assert.Equal("", SharedDataToken.Read(null));
        // The invalid token is refused without an exception and no file appears.
        SharedDataToken.Save(Token.ToUpperInvariant());
        Assert.False(File.Exists(TokenPath));
        Directory.CreateDirectory(Path.GetDirectoryName(TokenPath));
        // Bytes that do not decode to a valid token make Read return the fallback.
        File.WriteAllBytes(TokenPath, new byte[] { 1, 2, 3, 4 });
        Assert.Equal("x", SharedDataToken.Read("x"));
    }
}
