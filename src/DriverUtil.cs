/*
 * Turns a nonzero driver return code into a JYDriverException that carries the same code. Its
 * message is the localized "DriverError" label, filled with the API name and the code. Zero means
 * success, and both methods then return without doing anything.
 */
namespace FENLERIO
{
    static class DriverUtil
    {
        /// <summary>
        ///用于捕捉硬件驱动返回的错误，通过异常传递给上一层。
        /// </summary>
        /// <param name="apiName">调用的驱动API名</param>
        /// <param name="errorCode">错误代码</param>
        public static void CheckApiResult(string apiName, int errorCode)
        {
            if (errorCode != 0)
            {
                throw new JYDriverException(errorCode, I18n.GetLabelValue("DriverError", apiName, errorCode.ToString()));
            }
        }

        /// <summary>
        ///用于捕捉硬件驱动返回的错误，通过异常传递给上一层。
        /// </summary>
        /// <param name="apiName">调用的驱动API名</param>
        /// <param name="errorCode">错误代码</param>
        /// <param name="logLevel">打印日志级别</param>
        public static void CheckApiResultAndPrintLog(string apiName, int errorCode, JYLogLevel logLevel)
        {
            if (errorCode != 0)
            {
                // The English log line goes out before the throw, so the failure is recorded at
                // the caller's chosen level even if the exception is caught and dropped.
                JYLog.Print(logLevel, string.Format("{0} execution failed. ErrorCode:{1}", apiName, errorCode.ToString()));
                throw new JYDriverException(errorCode, I18n.GetLabelValue("DriverError", apiName, errorCode.ToString()));
            }
        }
    }
}
