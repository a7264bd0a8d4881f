/*
 * Lets code on any thread run work on a designated main thread through a caller-supplied invoker
 * delegate, or on a new thread, and optionally wait for it. The main thread is the one that
 * constructs the object, so construction must happen there. Synchronous calls block on a
 * ManualResetEvent, which the wrapper sets when the work ends. Any exception raised by the work is
 * then rethrown, wrapped, on the calling thread.
 */
using System;
using System.Threading;

namespace PritaRel.Tools
{
    public class MainThread
    {
        private Action<Action> m_mainThreadInvoker;
        private int m_mainThreadId;

        public MainThread(Action<Action> x_mainThreadInvoker)
        {
            if (x_mainThreadInvoker == null)
            {
                throw new NullReferenceException("The action 'x_mainThreadInvoker' in MainThread SetupMainThreadInvoker is null");
            }

            if (m_mainThreadInvoker != null)
            {
                throw new InvalidOperationException("SetupMainThreadInvoker should be called only once and for all");
            }

            m_mainThreadInvoker = x_mainThreadInvoker;

            // This ID alone identifies the main thread later, so an instance built on a worker
            // thread would treat that worker as main.
            m_mainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        public bool IsMainThread
        {
            get
            {
                return m_mainThreadId == Thread.CurrentThread.ManagedThreadId;
            }
        }

        public void RunOnMainThread(Action x_action, bool x_allowAsync = false)
        {
            // On the main thread the action runs directly; posting it and waiting would block the
            // very thread that has to run it.
            if (IsMainThread)
            {
                x_action();
                return;
            }
            Exception execEx = null;

            // No event in async mode: the caller returns right after posting, and an exception
            // from x_action is caught in the wrapper and not passed back.
            ManualResetEvent resetEv = x_allowAsync ? null : new ManualResetEvent(false);

            m_mainThreadInvoker(() =>
            {
                try
                {
                    x_action();
                }
                catch (Exception ex)
                {
                    // Caught and carried back, since an exception thrown inside the invoked
                    // delegate would surface on the main thread rather than the caller's.
                    execEx = ex;
                }
                finally
                {
                    resetEv?.Set();
                }
            });

            if (!x_allowAsync)
            {
                resetEv.WaitOne();

                if (execEx != null)
                {
                    throw new MainThreadException(execEx);
                }
            }
        }

        public T RunOnMainThread<T>(Func<T> x_func)
        {
            if (IsMainThread)
            {
                return x_func();
            }

            Exception execEx = null;
            T returnValue = default(T);

            ManualResetEvent resetEv = new ManualResetEvent(false);

            m_mainThreadInvoker(() =>
            {
                try
                {
                    // returnValue is written on the main thread and read by the caller only after
                    // WaitOne returns, so the caller sees the result of x_func.
                    returnValue = x_func();
                }
                catch (Exception ex)
                {
                    execEx = ex;
                }
                finally
                {
                    resetEv.Set();
                }
            });

            resetEv.WaitOne();

            if (execEx != null)
            {
                throw new MainThreadException(execEx);
            }

            return returnValue;
        }

        /// <summary>
        /// Always starts a new thread, even when not async; in sync mode the caller waits for it
        /// and gets its exception wrapped, with its message copied.
        /// </summary>
        public void ThreadCall(Action x_actionToInvoke, bool x_allowAsync = false, ThreadPriority x_priority = ThreadPriority.Normal)
        {
            Exception threadCallException = null;

            ManualResetEvent resetEv = x_allowAsync ? null : new ManualResetEvent(false);

            new Thread(() =>
            {
                try
                {
                    x_actionToInvoke();
                }
                catch (Exception ex)
                {
                    threadCallException = ex;
                }
                finally
                {
                    resetEv?.Set();
                }

            }) { Priority = x_priority, Name = "GenericSyncThreadCall" }.Start();

            if (!x_allowAsync)
            {
                resetEv.WaitOne();

                if (threadCallException != null)
                {
                    throw new Exception($"ThreadCall Exception : { threadCallException.Message }", threadCallException);
                }
            }
        }
    }
}
