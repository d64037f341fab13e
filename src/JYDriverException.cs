using System;

namespace FENLERIO
{
    /// <summary>
    /// 驱动异常。ErrorCode holds either a JYDriverExceptionPublic value or a negative code returned
    /// by the native driver.
    /// </summary>
    public class JYDriverException : Exception
    {
        /// <summary>
        /// 错误代码
        /// </summary>
        public int ErrorCode { get; }

        public JYDriverException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public JYDriverException(int errorCode) : this(errorCode, string.Format("Driver error {0}.", errorCode))
        {
        }

        /// <summary>
        /// The args, when given, fill the message's {0}, {1} placeholders.
        /// </summary>
        public JYDriverException(JYDriverExceptionPublic errorCode, string message, params object[] args)
            : this((int)errorCode, args.Length > 0 ? string.Format(message, args) : message)
        {
        }

        /// <summary>
        /// Wraps an exception from a worker thread; the code is the inner driver exception's, else
        /// InterError.
        /// </summary>
        public JYDriverException(string message, Exception inner) : base(message, inner)
        {
            ErrorCode = (inner as JYDriverException)?.ErrorCode ?? (int)JYDriverExceptionPublic.InterError;
        }
    }
}
