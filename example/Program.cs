/*
 * Example: loads (or creates) a schedule file, optionally sets its times, tells whether a
 * collection run is due now, and optionally saves a pasted token and reads it back.
 * Usage: example SETTINGS_PATH [TIMES [TOKEN]]
 */
using System;
using System.IO;

internal static class Program {
    private static int Main(string[] args) {
        if (args.Length == 0) { Console.Error.WriteLine("用法: example SETTINGS_PATH [TIMES [TOKEN]]"); return 2; }
        string path = Path.GetFullPath(args[0]);
        DateTimeOffset now = DateTimeOffset.Now;
        try {
            CalendarSchedule schedule = CalendarSchedule.Load(path, now);
            if (args.Length > 1) schedule.Configure(args[1], true, path, now);
            Console.WriteLine("采集时刻: " + schedule.times);
            Console.WriteLine("已启用: " + (schedule.enabled ? "是" : "否"));
            Console.WriteLine("下次采集（北京时间）: " + DateTimeOffset.FromUnixTimeSeconds((long)schedule.next_at).ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd HH:mm"));
            Console.WriteLine("现在应采集: " + (schedule.Claim(path, now) ? "是" : "否"));
            if (args.Length > 2) {
                SharedDataToken.Save(SharedDataToken.Require(args[2]));
                Console.WriteLine("数据 Token: " + SharedDataToken.Read(""));
            }
            return 0;
        } catch (Exception e) when (e is InvalidOperationException || e is IOException) {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}
