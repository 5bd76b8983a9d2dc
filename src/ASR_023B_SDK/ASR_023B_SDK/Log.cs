/*
 * Writes leveled, timestamped lines to a log file named by the day of the month, inside a
 * configurable folder. Every setting is static and shared. WriteLog applies the level filter,
 * picks the file name, and chooses between append and overwrite by comparing the file's last-write
 * date with today. It then writes the line in Shift-JIS or UTF-8. Any exception raised while
 * logging is swallowed, so callers never see a logging failure.
 */
using System;
using System.IO;
using System.Text;


namespace ASR_023B_SDK
{
    /// <summary>
    /// Log class
    /// </summary>
    public class Log
    {
        public enum LogMode
        {
            Debug = 0,
            Info = 1,
            Warning = 2,
            Error = 3
        }

        public enum EncodeMode
        {
            SJIS = 0,
            UTF8 = 1
        }


        /// <summary>
        /// Registers the code-page encodings so that GetEncoding("Shift-JIS") resolves on .NET
        /// runtimes where those encodings are not built in.
        /// </summary>
        static Log()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Unset, this is SJIS, because enum fields default to zero.
        /// </summary>
        static EncodeMode encodeMode;
        public static EncodeMode Encode
        {
            get { return Log.encodeMode; }
            set { Log.encodeMode = value; }
        }

        /// <summary>
        /// Unset, this is Debug (zero), so every message passes the filter.
        /// </summary>
        static LogMode logLevel;
        public static LogMode LogLevel
        {
            get { return Log.logLevel; }
            set { Log.logLevel = value; }
        }

        static string logPath = "";

        /// <summary>
        /// Defaults to a "Log" folder under the application's base directory.
        /// </summary>
        static string logFolder = AppDomain.CurrentDomain.BaseDirectory + "Log";
        /// <summary>
        /// This is for LOG folder and name
        /// </summary>
        public static string LogFolder
        {
            get { return Log.logFolder; }
            set { Log.logFolder = value; }
        }

        static string logFile = "Log";
        /// <summary>
        /// This is for LOG folder and name
        /// </summary>
        public static string LogFile
        {
            get { return Log.logFile; }
            set { Log.logFile = value; }
        }

        #region ========== Write LOG ==========

        public static void Debug(string msg)
        {
            WriteLog(LogMode.Debug, msg, null);
        }

        public static void Info(string msg, Exception ex = null)
        {
            WriteLog(LogMode.Info, msg, ex);
        }

        public static void Warning(string msg)
        {
            WriteLog(LogMode.Warning, msg, null);
        }

        public static void Error(string msg, Exception ex = null)
        {
            WriteLog(LogMode.Error, msg, ex);
        }

        private static void WriteLog(LogMode logMode, string msg, Exception ex = null)
        {
            Boolean flgAppend = false;

            try
            {
                // Messages below the configured level are skipped. For example, with LogLevel
                // Warning (2), Info (1) is dropped and Error (3) is written.
                if (logLevel <= logMode)
                {
                    DateTime now = DateTime.Now;

                    // _logフォルダを作成する
                    Directory.CreateDirectory(logFolder);

                    //ファイル名の決定
                    logPath = Path.Combine(logFolder, logFile + now.ToString("dd") + ".log");

                    //Log.logファイルは日付が分からないので、書き込み日時を確認する 
                    if (File.Exists(logPath))
                    {
                        // Appends only if the file was last written today. For example, a
                        // Log05.log left over from the previous month is overwritten on the first
                        // write of this 5th.
                        if (File.GetLastWriteTime(logPath).ToString("yyyyMMdd") == now.ToString("yyyyMMdd"))
                        {
                            //今日既に書込み済みの場合
                            flgAppend = true;
                        }
                        else
                        {
                            flgAppend = false;
                        }
                    }

                    string lv = "";
                    switch (logMode)
                    {
                        case LogMode.Debug: lv = "[Debug]"; break;
                        case LogMode.Info: lv = "[Info]"; break;
                        case LogMode.Warning: lv = "[Warning]"; break;
                        case LogMode.Error: lv = "[Error]"; break;
                    }

                    //ログに書き込む文字列の作成
                    string strLog = now.ToString("yyyy/MM/dd HH:mm:ss") + "\t" + lv + msg;

                    if (ex != null)
                    {
                        strLog += Environment.NewLine + ex.ToString();
                    }

                    StreamWriter sw = null;
                    try
                    {
                        //指定したファイル（文字列）に追加で書き込み
                        Encoding enc = null;
                        switch (encodeMode)
                        {
                            case EncodeMode.SJIS: enc = Encoding.GetEncoding("Shift-JIS"); break;
                            case EncodeMode.UTF8: enc = Encoding.UTF8; break;
                        }
                        sw = new StreamWriter(logPath, flgAppend, enc);
                        sw.WriteLine(strLog);
                    }
                    catch { }
                    finally { if (sw != null) sw.Close(); }
                }
            }
            catch { }
        }

        #endregion
    }
}
