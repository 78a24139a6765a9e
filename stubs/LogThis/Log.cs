// Stand-in for the LogThis logging library, which can't be had here: the members that
// SendEncrypted calls. Each entry is appended to the file at LogPath as a dated line with its level.
using System;
using System.IO;

namespace LogThis
{
    public enum eloglevel { error, info }

    public enum elogheaderlevel { Level_1 }

    public static class Log
    {
        public static string LogPath { get; set; }

        /// <summary>The log's name: its file name without the extension.</summary>
        public static string LogName
        {
            get { return Path.GetFileNameWithoutExtension(LogPath); }
        }

        public static void UseSensibleDefaults()
        {
            LogPath = Path.Combine(Path.GetTempPath(), "LogThis.log");
        }

        public static void LogHeader(string text, elogheaderlevel level)
        {
            LogThis(new string('=', 20) + " " + text + " " + new string('=', 20), eloglevel.info);
        }

        public static void LogThis(string text, eloglevel level)
        {
            if (LogPath == null)
            {
                UseSensibleDefaults();
            }
            File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + text + Environment.NewLine);
        }

        public static void LogThis(Exception ex, eloglevel level)
        {
            LogThis(ex.ToString(), level);
        }
    }
}
