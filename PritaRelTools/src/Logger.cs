/*
 * Appends log lines to a file, and optionally to the console, formatted as
 * "[SEVERITY][code]:[message]" with carriage returns in the message replaced by spaces. An
 * optional header line holding the current time can precede each entry. Logger holds the file name
 * and the formatting flags. LoggerWithQueue adds a bounded ConcurrentQueue that receives messages
 * at or above a severity level. Each call opens, appends and closes the file while holding a lock
 * on the logger object.
 */
using System.Collections.Concurrent;
using System.IO;

namespace PritaRel.Tools
{
    using System;

    public class LoggerWithQueue : Logger
    {
        private Severity m_level;
        private ConcurrentQueue<string> m_queue;
        private int m_queueSize;
        private bool m_errorThreadEnabled;

        public LoggerWithQueue(string x_fileName, ConcurrentQueue<string> x_queue, int x_queueSize, bool x_errorThreadEnabled,
            Severity x_level = Severity.CRITICAL, bool x_addTimestamp = true, bool x_enableConsole = false)
            : base(x_fileName, x_addTimestamp, x_enableConsole)
        {
            m_level = x_level;
            m_queueSize = x_queueSize;
            m_queue = x_queue;
            m_errorThreadEnabled = x_errorThreadEnabled;
        }

        public void WriteLine(string x_msg, Severity x_severity, int x_errorCode = -1, bool x_noTimeStamp = false)
        {
            if (!String.IsNullOrEmpty(x_msg))
            {
                lock (this)
                using (StreamWriter sw = File.AppendText(FullFileName))
                {
                    // l_msgOut is kept apart from x_msg so the queue entry gets the formatted
                    // message without the file's timestamp header.
                    string l_msgOut = "[" + x_severity.ToString() + "]"
                                    + "[" + x_errorCode.ToString() + "]"
                                    + ":[" + x_msg.Replace("\r", " ") + "]";
                   
                    if (m_addTimestamp && !x_noTimeStamp)
                    {
                        x_msg = "\n>> " + DateTime.Now + " >>\n" + l_msgOut;
                    }
                    else
                    {
                        x_msg = l_msgOut;
                    }

                    sw.WriteLine(x_msg);
                    // A queue copy is made only when the severity is at least m_level in the enum
                    // order INFO < WARNING < CRITICAL < FAILURE, the queue holds fewer than
                    // m_queueSize items and the flag is on; with the default CRITICAL level, a
                    // WARNING line goes only to the file. The copy always carries a bracketed
                    // time, whatever m_addTimestamp says.
                    if (((int)x_severity >= (int)m_level) && (m_queueSize - m_queue.Count > 0) && m_errorThreadEnabled)
                    {
                        m_queue?.Enqueue("[" + DateTime.Now + "]" + l_msgOut + "\n");
                    }

                    if (m_enableConsole)
                    {
                        Console.WriteLine(x_msg);
                    }
                }
            }
        }
    }

    public class Logger
    {
        public string FullFileName { get; set; }
        public string DirectoryName { get { return Path.GetDirectoryName(FullFileName); } }

        protected bool m_enableConsole;
        protected bool m_addTimestamp;

        /// <summary>
        /// The order matters: LoggerWithQueue compares these by their integer values.
        /// </summary>
        public enum Severity
        {
            INFO,
            WARNING,
            CRITICAL,
            FAILURE,
        }

        public Logger(string x_fileName, bool x_addTimestamp = true, bool x_enableConsole = false)
        {
            m_enableConsole = x_enableConsole;
            m_addTimestamp = x_addTimestamp;
            FullFileName = x_fileName;
        }

        /// <summary>
        /// Keeps the current directory and switches to a new file name built from the prefix and
        /// the current time.
        /// </summary>
        public void NewLogFileName(string x_filePrefix)
        {
            FullFileName = DirectoryName + @"/" + NewFile(x_filePrefix);
        }

        /// <summary>
        /// Creates x_path if needed and returns the path of a new file in it; the file itself
        /// appears on the first WriteLine, since File.AppendText creates a missing file.
        /// </summary>
        public static string CreateDirAndFile(string x_path, string x_filePrefix)
        {
            if (!Directory.Exists(x_path))
            {
                Directory.CreateDirectory(x_path);
            }

            return x_path + @"/" + NewFile(x_filePrefix);
        }

        private static string NewFile(string x_filePrefix)
        {
            // The time goes down to the second, so two names made with the same prefix within one
            // second are equal.
            return x_filePrefix + $"{DateTime.Now:yyyy_MM_dd_HH_mm_ss}" + ".log";
        }

        public void WriteLine(string x_msg, Severity x_severity, int x_errorCode = -1, bool x_noTimeStamp = false)
        {
            if (!String.IsNullOrEmpty(x_msg))
            {
                // The lock serializes writers that share this logger, so their lines do not
                // interleave and do not collide on the open file.
                lock (this)
                {
                    using (StreamWriter sw = File.AppendText(FullFileName))
                    {
                        x_msg = "[" + x_severity.ToString() + "]"
                                  + "[" + x_errorCode.ToString() + "]"
                                  + ":[" + x_msg.Replace("\r", " ") + "]";
                        if (m_addTimestamp && !x_noTimeStamp)
                        {
                            x_msg = "\n>> " + DateTime.Now + " >>\n" + x_msg;
                        }

                        sw.WriteLine(x_msg);

                        if (m_enableConsole)
                        {
                            Console.WriteLine(x_msg);
                        }
                    }
                }
            }
        }
    }
}
