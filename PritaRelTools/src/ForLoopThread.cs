/*
 * Runs a fixed set of functions, each on its own background thread. Run starts every enabled one
 * at once and blocks until each of them has returned. Each thread waits on its own AutoResetEvent,
 * stores its function's result in its slot of a shared array and signals a CountdownEvent. Start
 * must be called before Run, because Run waits for signals that only started threads give. Enable
 * changes which slots later Run calls start.
 */
using System;
using System.Threading;

namespace PritaRel.Tools
{
    /// <summary>
    /// While Indexed multithread compute loop (x_functions.Length of them)
    /// x_functions are lambda call operations with or without parameter,
    /// which the return value is then stored in Run output
    /// </summary>
    public class ForLoopThread<T>
    {
        private Thread[] m_threads;
        private Func<T>[] m_functions;
        private T[] m_returns;

        private int m_iterations;

        private AutoResetEvent[] m_startEv;
        private CountdownEvent m_endEv;

        private bool[] m_enabled;
        private int m_nbEnabled;

        public ForLoopThread(Func<T>[] x_functions, bool x_infinite,
            ThreadPriority x_priority = ThreadPriority.BelowNormal)
        {
            m_functions = x_functions;
            m_iterations = x_functions.Length;

            m_startEv = new AutoResetEvent[m_iterations];
            m_threads = new Thread[m_iterations];
            m_returns = new T[m_iterations];

            m_enabled = new bool[m_iterations];
            m_nbEnabled = 0;

            m_endEv = new CountdownEvent(m_iterations);

            for (int i = 0; i < m_iterations; ++i)
            {
                // A copy per iteration, since the lambda would otherwise capture the single loop
                // variable i and every thread would see its final value.
                int index = i;
                m_nbEnabled++;
                m_enabled[i] = true;
                m_startEv[i] = new AutoResetEvent(false);

                m_threads[i] = new Thread(() =>
                {
                    // With x_infinite false the thread handles one start signal and then ends, so
                    // it serves a single Run.
                    do
                    {
                        m_startEv[index].WaitOne();
                        m_returns[index] = m_functions[index].Invoke();
                        m_endEv.Signal();
                    } while (x_infinite);
                });
                
                m_threads[i].Priority = x_priority;
                // Background threads do not keep the process alive while they wait for a start
                // signal.
                m_threads[i].IsBackground = true;
                m_threads[i].Name = string.Format("FLT{0}_{1}", i, x_functions[i].ToString());
            }
        }

        public void Start()
        {
            for (int i = 0; i < m_iterations; ++i)
            {
                m_threads[i].Start();
            }
        }

        public void Enable(int x_index, bool x_enable = true)
        {
            if (m_enabled[x_index] && !x_enable)
            {
                m_nbEnabled--;
            }
            else if (!m_enabled[x_index] && x_enable)
            {
                m_nbEnabled++;
            }

            m_enabled[x_index] = x_enable;
        }

        public T[] Run()
        {
            // The countdown is set to the number enabled at this moment, matching the threads
            // about to be started; with none enabled the event is already set and Wait returns at
            // once.
            m_endEv.Reset(m_nbEnabled);

            for (int i = 0; i < m_iterations; ++i)
            {
                if (m_enabled[i])
                {
                    m_startEv[i].Set();
                }
            }
            m_endEv.Wait();

            // Returns the same array on every call; slots of disabled functions keep their last
            // result or default(T).
            return m_returns;
        }
    }
}
