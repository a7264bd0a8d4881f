/*
 * Carries script calls across threads and keeps a timestamped script log. The constructor needs a
 * MainThread and a UserInput, and init must supply the cancel check before ThreadCall or either
 * GuiCall runs; otherwise they throw. GuiCall runs work through MainThread.RunOnMainThread and
 * then rethrows any exception UserInput has stored, wrapped in DelayedException, while ThreadCall
 * runs work on a new thread. AppendLogString and FlushLog share a concurrent queue: the first
 * stamps text and enqueues it, the second drains it into one string.
 */
using PritaRel.Tools;
using PritaRel.Scripting;
using System;
using System.IO;
using System.Text;
using System.Collections.Concurrent;

namespace UFE_PritaRel.Scripting
{
    //------------------------------------------------------------------------
    // Generic synchronization methods
    // both used by UI-based script and socket-based or C#-based scripts
    //------------------------------------------------------------------------
    public class UFE_GenericSynchronization
    {
        public UFE_GenericSynchronization(MainThread x_mainThread, UserInput x_userInput)
        {
            if (x_mainThread == null)
            {
                throw new NullReferenceException("The MainThread 'x_mainThread' in UFE_GenericSynchronization is null");
            }
            if (x_userInput == null)
            {
                throw new NullReferenceException("The UserInput 'x_userInput' in UFE_GenericSynchronization is null");
            }

            m_mainThread = x_mainThread;
            m_userInput = x_userInput;
            // m_startTime is the zero point for every log timestamp.
            m_startTime = DateTime.UtcNow;
            m_logQueue = new ConcurrentQueue<String>();
            // The trailing newline leaves a timestamp pending, so the next appended text starts on
            // a stamped line.
            AppendLogString(String.Format("Log created on {0}\n", m_startTime));
        }

        //------------------------------------------------------------------------

        protected void init(Func<bool> x_checkPendingCancel)
        {
            // Each guarded call invokes this before doing any work; its bool result is not used by
            // this class.
            m_checkPendingCancel = x_checkPendingCancel;
        }

        //------------------------------------------------------------------------

        public void AppendLogString(String str)
        {
            if (!String.IsNullOrEmpty(str))
            {
                // add timestamp since start of the current script
                // in format:  ">> 0000000333  >> " where 333 are the millisecs
                const String kSepStart = "\n>> ";
                const String kSepEnd = " >> ";

                // A timestamp owed by an earlier trailing newline is written now, stamped with the
                // time this text arrives rather than when the newline was logged.
                if (m_addTimestamp)
                {
                    TimeSpan timeSinceStart = DateTime.UtcNow - m_startTime;
                    m_logQueue.Enqueue(kSepStart + ((long)timeSinceStart.TotalMilliseconds).ToString("d8") + kSepEnd);
                }

                m_addTimestamp = false;

                str = str.Replace("\r", "");   // \r will only cause garbage

                if (str.Contains("\n"))
                {
                    // A trailing newline is held back as a pending timestamp, so the log never
                    // ends with an empty stamped line.
                    if (str.EndsWith("\n"))
                    {
                        m_addTimestamp = true;
                        str = str.Substring(0, str.Length - 1);
                    }

                    TimeSpan timeSinceStart = DateTime.UtcNow - m_startTime;
                    // Example: "a\nb\n" at 1500 ms after start enqueues "a\n>> 00001500 >> b" and
                    // leaves a stamp pending for the next call.
                    str = str.Replace("\n", kSepStart + ((long)timeSinceStart.TotalMilliseconds).ToString("d8") + kSepEnd);
                }

                m_logQueue.Enqueue(str);
            }
        }

        //------------------------------------------------------------------------

        public String FlushLog()
        {
            StringBuilder sb = new StringBuilder();

            // Drains whatever is queued; text enqueued from another thread during the loop lands
            // either in this result or in the next flush.
            while (m_logQueue.TryDequeue(out String s))
            {
                sb.Append(s);
            }

            return sb.ToString();
        }

        //------------------------------------------------------------------------

        [VisibleFromScript]
        [VisibleFromScriptRunOnSocket]
        public String LogFileName
        {
            get
            {
                return m_logFileName;
            }
            set
            {
                // Null, empty or whitespace input clears the name.
                if (!String.IsNullOrWhiteSpace(value))
                {
                    // An existing directory gets "log" as the base file name.
                    if (Directory.Exists(value))
                    {
                        value = Path.Combine(value, "log");
                    }

                    String ext = Path.GetExtension(value);
                    if (String.IsNullOrEmpty(ext))
                    {
                        ext = ".txt";
                    }

                    // The local date and time are appended, so each assignment gives a new name:
                    // an existing C:\logs becomes C:\logs\log_<date>_<time>.txt, with spaces
                    // turned into underscores and characters invalid in file names, such as ':',
                    // replaced by '-'.
                    String fileName = Path.GetFileNameWithoutExtension(value) + "_" + DateTime.Now.ToString().Replace(' ', '_');

                    String dir = Path.GetDirectoryName(value);
                    foreach (char invchr in Path.GetInvalidPathChars())
                        dir = dir.Replace(invchr, '-');
                    foreach (char invchr in Path.GetInvalidFileNameChars())
                        fileName = fileName.Replace(invchr, '-');

                    value = Path.Combine(dir, fileName) + ext;
                }
                else
                {
                    value = null;
                }

                // The getter returns this derived name, not the value that was assigned.
                m_logFileName = value;
            }
        }

        //------------------------------------------------------------------------

        /// <summary>
        /// Calls an action/function in another thread asynchronously
        /// and waits for the result of the invoked action/function
        /// </summary>
        /// <param name="x_actionToInvoke"></param>
        /// <param name="x_allowAsync"></param>
        public void ThreadCall(Action x_actionToInvoke, Boolean x_allowAsync = false)
        {
            if (m_checkPendingCancel == null)
                throw new NullReferenceException("CheckPendingCancel action is required by UFE_GenericSynchronization");

            Exception l_ex = null;
            // Only the synchronous mode creates the event. With x_allowAsync, the method returns
            // right after starting the thread, and an exception from the action is captured but
            // not rethrown.
            System.Threading.ManualResetEvent l_resetEv = (x_allowAsync ? null : new System.Threading.ManualResetEvent(false));
            m_checkPendingCancel();

            var l_thread = new System.Threading.Thread
            (() =>
            {
                try
                {
                    x_actionToInvoke();
                }
                catch (Exception e)
                {
                    l_ex = e;
                }
                finally
                {
                    if (l_resetEv != null) l_resetEv.Set();

                }
            }
            )
            { Priority = System.Threading.ThreadPriority.Normal, Name = "GenericSyncThreadCall" };

            l_thread.Start();

            // wait for thread to finish
            if (!x_allowAsync)
            {
                l_resetEv.WaitOne();

                if (l_ex != null)
                {
                    // The original exception stays reachable as InnerException of the wrapper.
                    throw new Exception("ThreadCall Exception : " + l_ex.Message, l_ex);
                }
            }

            return;
        }

        //------------------------------------------------------------------------

        [VisibleFromScript]
        [VisibleFromScriptRunOnSocket]
        public void GuiCall(Action x_actionToInvoke)
        {
            if (m_checkPendingCancel == null)
                throw new NullReferenceException("CheckPendingCancel action is required by UFE_GenericSynchronization");

            m_checkPendingCancel();

            m_mainThread.RunOnMainThread(x_actionToInvoke, false);
            // An exception that UserInput recorded is raised here on the calling thread, after the
            // main-thread call has returned.
            ThrowPreviouslyRaisedException();
            return;
        }

        //------------------------------------------------------------------------

        [VisibleFromScript]
        [VisibleFromScriptRunOnSocket]
        public TResult GuiCall<TResult>(Func<TResult> x_functionToInvoke)
        {
            if (m_checkPendingCancel == null)
                throw new NullReferenceException("CheckPendingCancel action is required by UFE_GenericSynchronization");

            m_checkPendingCancel();

            TResult result = m_mainThread.RunOnMainThread(x_functionToInvoke);
            // Same order as the void overload: the result is fetched first, then any stored
            // exception is thrown in its place.
            ThrowPreviouslyRaisedException();
            return result;
        }

        //------------------------------------------------------------------------

        private void ThrowPreviouslyRaisedException()
        {
            // FlushPendingException hands back the stored exception or null; a non-null one is
            // wrapped in DelayedException.
            Exception ex = m_userInput.FlushPendingException();
            if (ex != null)
                throw new DelayedException(ex);
        }


        //------------------------------------------------------------------------

        private Func<bool> m_checkPendingCancel;
        private readonly MainThread m_mainThread;
        private readonly UserInput m_userInput;
        /// <summary>
        /// Shared by AppendLogString and FlushLog; the concurrent queue lets them run on different
        /// threads.
        /// </summary>
        private readonly ConcurrentQueue<String> m_logQueue;
        private readonly DateTime m_startTime;
        /// <summary>
        /// True when the last appended text ended with a newline, so the next text must begin with
        /// a timestamp.
        /// </summary>
        private bool m_addTimestamp;
        private String m_logFileName;
    }
}
