/*
 * Base of classes that log through log4net under their own type.
 */
namespace MobileWorkerUniIntegration.HelpClasses
{
    public class LoggerBase
    {
        private log4net.ILog _log;
        private log4net.ILog Log { get { return _log ?? (_log = log4net.LogManager.GetLogger(GetType())); } }

        protected void LogDebug(string message)
        {
            Log.Debug(message);
        }

        protected void LogError(string message)
        {
            Log.Error(message);
        }
    }
}
