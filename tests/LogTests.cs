/*
 * Checks that Log writes only lines at or above its level into a file in LogFolder named by
 * LogFile plus the two-digit day of the month and .log, in the chosen encoding, and that an
 * exception passed along adds its ToString as a further line. The static settings are restored in
 * finally so later tests see the defaults.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ASR_023B_SDK.Tests
{
    public class LogTests
    {
        [Fact]
        public void LogWritesTheLinesOfItsLevelIntoTheDaysFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string day = DateTime.Now.ToString("dd");
            // Never thrown, so its ToString has no stack trace and fits one line.
            Exception ex = new InvalidOperationException("boom");
            string defaultFolder = Log.LogFolder;
            Log.LogFolder = folder;
            try
            {
                Log.LogLevel = Log.LogMode.Warning;
                Log.Encode = Log.EncodeMode.SJIS;
                Log.LogFile = "Sjis";
                Log.Debug("デバッグ");
                Log.Info("情報");
                Log.Warning("警告");
                Log.Error("エラー", ex);
                string[] lines = File.ReadAllLines(Path.Combine(folder, "Sjis" + day + ".log"), Encoding.GetEncoding("Shift-JIS"));
                // Only the text after the last tab is compared, ignoring whatever comes before it
                // on each line.
                Assert.Equal(new[] { "[Warning]警告", "[Error]エラー", ex.ToString() }, lines.Select(l => l.Split('\t').Last()));

                Log.LogLevel = Log.LogMode.Info;
                Log.Encode = Log.EncodeMode.UTF8;
                Log.LogFile = "Utf8";
                Log.Info("情報", ex);
                lines = File.ReadAllLines(Path.Combine(folder, "Utf8" + day + ".log"), Encoding.UTF8);
                Assert.Equal(new[] { "[Info]情報", ex.ToString() }, lines.Select(l => l.Split('\t').Last()));
            }
            finally
            {
                Log.LogFolder = defaultFolder;
                Log.LogFile = "Log";
                Log.LogLevel = Log.LogMode.Debug;
                Log.Encode = Log.EncodeMode.SJIS;
                // Removes the temporary folder even when an assertion failed.
                Directory.Delete(folder, true);
            }
        }
    }
}
