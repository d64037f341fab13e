/*
 * Queues exceptions raised on worker threads so a caller thread can rethrow them later. Appends
 * and clears lock the list. ReportThreadExceptions takes the first entry and empties the list
 * inside the lock, then throws outside it, so later entries are dropped and a second call with
 * nothing new returns quietly.
 */
using System.Collections.Generic;

namespace FENLERIO
{
    /// <summary>
    /// 收集工作线程中的异常，在下一次公共调用时抛给调用者线程。
    /// </summary>
    internal class JYDriverThreadExceptionManager
    {
        private readonly List<JYDriverException> _exceptions = new List<JYDriverException>();

        public void AppendThreadException(JYDriverException exception)
        {
            lock (_exceptions)
            {
                _exceptions.Add(exception);
            }
        }

        public void ClearThreadExceptions()
        {
            lock (_exceptions)
            {
                _exceptions.Clear();
            }
        }

        /// <summary>
        /// Throws the oldest pending exception and clears the list, so each error is reported once.
        /// </summary>
        public void ReportThreadExceptions()
        {
            JYDriverException oldest;
            lock (_exceptions)
            {
                if (_exceptions.Count == 0)
                {
                    return;
                }
                oldest = _exceptions[0];
                _exceptions.Clear();
            }
            throw oldest;
        }
    }
}
