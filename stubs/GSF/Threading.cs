// Stand-in for the GSF library (not served by any registry): only the members that the adapter,
// the example host and the tests call, written from those callers.
using System;
using System.Threading;

namespace GSF.Threading
{
    /// <summary>
    /// Execution mode of an asynchronous operation.
    /// </summary>
    public enum AsynchronousExecutionMode
    {
        /// <summary>
        /// No asynchronous work is under way.
        /// </summary>
        Idle
    }

    /// <summary>
    /// Runs an action on a background thread, one run at a time; a request made while it runs
    /// makes it run once more afterwards.
    /// </summary>
    public class MixedSynchronizedOperation
    {
        private readonly Action m_action;
        private readonly Action<Exception> m_exceptionAction;
        private readonly object m_lock = new object();
        private bool m_running;
        private bool m_pending;

        /// <summary>
        /// Creates a new <see cref="MixedSynchronizedOperation"/>.
        /// </summary>
        public MixedSynchronizedOperation(Action action, Action<Exception> exceptionAction)
        {
            m_action = action;
            m_exceptionAction = exceptionAction;
        }

        /// <summary>
        /// Gets the flag that tells if another run has been requested while the action runs.
        /// </summary>
        public bool IsPending
        {
            get
            {
                lock (m_lock)
                    return m_pending;
            }
        }

        /// <summary>
        /// Gets or sets the execution mode of the operation.
        /// </summary>
        public AsynchronousExecutionMode AsynchronousExecutionMode { get; set; }

        /// <summary>
        /// Runs the action on a background thread, or once more after the current run.
        /// </summary>
        public void RunOnceAsync()
        {
            lock (m_lock)
            {
                if (m_running)
                {
                    m_pending = true;
                    return;
                }

                m_running = true;
            }

            ThreadPool.QueueUserWorkItem(_ => Run());
        }

        private void Run()
        {
            while (true)
            {
                try
                {
                    m_action();
                }
                catch (Exception ex)
                {
                    m_exceptionAction?.Invoke(ex);
                }

                lock (m_lock)
                {
                    m_running = m_pending;
                    m_pending = false;

                    if (!m_running)
                        return;
                }
            }
        }
    }
}
