/*
 * Extends the logging interfaces: it adds error logging that appends exception details, and it
 * creates loggers named after a type.
 */
using System;

namespace CommunityInstaller
{
    static class LoggerExtensions
    {
        public static void LogError(this ILog log, string message, Exception ex)
        {
            var exceptionText = "";
            // An aggregate contributes only its inner exceptions, each formatted in turn, so the
            // wrapper's own message and stack are left out.
            if (ex is AggregateException aggregate)
            {
                foreach (var exception in aggregate.InnerExceptions)
                {
                    exceptionText += Format(exception);
                }
            }
            else
            {
                exceptionText = Format(ex);
            } 
            log.LogError(message + exceptionText);
        }

        private static string Format(Exception ex)
        {
            return $"{Environment.NewLine}" +
                $"Exception type: {ex.GetType()}, " +
                $"Exception message: {ex.Message}, " +
                $"StackTrace:{Environment.NewLine}" +
                $"{ex.StackTrace}";
        }

        public static ILog GetLog<T>(this ILogManager manager)
        {
            // Uses the simple type name, so types with the same name in different namespaces share
            // a logger.
            return manager.GetLogger(typeof(T).Name);
        }
    }
}
