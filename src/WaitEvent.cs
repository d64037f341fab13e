using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace FENLERIO
{
    /// <summary>
    /// 条件等待事件。The condition is the truth: Set only wakes a waiter to look at the condition
    /// again, so a Set left over from an earlier run cannot end a later wait.
    /// </summary>
    internal class WaitEvent
    {
        private readonly AutoResetEvent _event = new AutoResetEvent(false);

        public Func<bool> ConditionHandler { get; }

        /// <summary>
        /// False once an EnqueueWait has timed out, so ActivateWaitEvents drops the waiter.
        /// </summary>
        public bool IsEnabled { get; private set; } = true;

        public WaitEvent(Func<bool> condition)
        {
            ConditionHandler = condition;
        }

        public void Set()
        {
            _event.Set();
        }

        /// <summary>
        /// 等待条件成立，timeout为毫秒，-1为永久等待；超时返回false。
        /// </summary>
        public bool Wait(int timeout)
        {
            var watch = Stopwatch.StartNew();
            while (!ConditionHandler())
            {
                int left = timeout < 0 ? Timeout.Infinite : timeout - (int)watch.ElapsedMilliseconds;
                if (timeout >= 0 && left <= 0)
                {
                    return false;
                }
                _event.WaitOne(left);
            }
            // Passes the wake-up on, so another thread waiting on the same event sees it too.
            _event.Set();
            return true;
        }

        /// <summary>
        /// 条件不成立时加入等待队列，等待ActivateWaitEvents的Set或超时。
        /// </summary>
        public bool EnqueueWait(Queue<WaitEvent> queue, int timeout)
        {
            lock (queue)
            {
                if (ConditionHandler())
                {
                    return true;
                }
                queue.Enqueue(this);
            }
            if (_event.WaitOne(timeout))
            {
                return true;
            }
            IsEnabled = false;
            return false;
        }
    }
}
