using System;
using System.Collections.Generic;
using System.IO;

namespace DataManagement
{
    /// <summary>
    /// Keeps the log lines of the commands and appends them to the log page on Flush. Lines are
    /// kept while no log page is set.
    /// </summary>
    public class MessageManager
    {
        public static readonly string s_succeededStr = "SUCCEEDED";
        public static readonly string s_failedStr = "FAILED";
        public static readonly string s_ignoredStr = "IGNORED";

        public static string s_logpath = string.Empty;

        private static readonly List<string> s_messages = new List<string>();

        public static void SetLogPage(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            s_logpath = path;
        }

        public static void appendLogMessage(string version, string item, string status, string detail, string message)
        {
            lock (s_messages)
            {
                s_messages.Add(string.Join("\t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), version, item, status, detail, message));
            }
        }

        public static void Flush()
        {
            lock (s_messages)
            {
                if (String.IsNullOrEmpty(s_logpath))
                {
                    return;
                }
                File.AppendAllLines(s_logpath, s_messages);
                s_messages.Clear();
            }
        }
    }
}
