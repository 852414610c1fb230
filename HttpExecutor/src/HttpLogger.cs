using NLog;
using Global.Http;


namespace HttpExecutor
{
    /// <summary>
    /// Для более привычной работы с HttpLogger в ZP
    /// </summary>
    public sealed class HttpLogger
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Each message is prefixed with the object id in square brackets, for example "[7] sent".
        /// </summary>
        public void Write(int objectId, string message) => logger.Info("[{0}] {1}", objectId, message);
    }
}
